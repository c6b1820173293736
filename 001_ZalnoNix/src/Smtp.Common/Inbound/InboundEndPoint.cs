/*
 * Holds an address and a port, with no checks on either value.
 */
namespace DravaZo.Inbound{
    public class InboundEndPoint{
        private string address;
        private int port;
        public string Address { get { return address; } set { address = value; } }
        public int Port { get { return port; } set { port = value; } }
        public override string ToString(){
            return string.Format("{0}:{1}", Address, Port);
        }
    }
}
