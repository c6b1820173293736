/*
 * Holds one IP access rule as a control mode plus a list of address strings; the list starts empty
 * rather than null, and neither setter validates what is assigned.
 */
namespace DravaZo.Inbound
{
    public class AcceptedIPAddresses
    {
        private IPAddressControl _control;
        private string[] _ipAddressList = new string[0];

        public AcceptedIPAddresses()
        {
        }

        public IPAddressControl Control
        {
            get { return _control; }
            set { _control = value; }
        }

        public string[] IPAddressList
        {
            get { return _ipAddressList; }
            set { _ipAddressList = value; }
        }
    }
}
