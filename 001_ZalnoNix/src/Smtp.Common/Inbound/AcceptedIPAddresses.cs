/*
 * Pairs an IP address list with an IPAddressControl value. The list starts as an empty array, not
 * null, until a caller assigns one.
 */
using Newtonsoft.Json;

namespace DravaZo.Inbound{
    public class AcceptedIPAddresses {
        private string[] ipAddressList = new string[0];
        private IPAddressControl control;

        public IPAddressControl Control { get { return control; } set { control = value; } }
        public string[] IPAddressList { get { return ipAddressList; } set { ipAddressList = value; } }
    }
}
