/*
 * Plain settings holder for a proxy: server, port, protocol and credentials, each property reading
 * or writing its field with no checks. OutboundServer keeps one in its Proxy property.
 */
namespace DravaZo.Outbound
{
    public class ProxyServer
    {
        private string _server;
        private int _port;
        private ProxyProtocol _protocol;
        private string _user;
        private string _password;

        public string Server { get { return _server; } set { _server = value; } }
        public int Port { get { return _port; } set { _port = value; } }
        public ProxyProtocol Protocol { get { return _protocol; } set { _protocol = value; } }
        public string User { get { return _user; } set { _user = value; } }
        public string Password { get { return _password; } set { _password = value; } }
    }
}
