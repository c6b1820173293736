/*
 * Holds the settings for reaching one outbound SMTP destination: either a fixed host and port or
 * DNS MX lookup, optional external DNS, a local address, authentication, SSL option, proxy,
 * connection reuse and timeout. Each property only reads or writes its backing field, and the
 * defaults come from the field initialisers. Clone copies the whole set.
 */
using System;

namespace DravaZo.Outbound
{
    public class OutboundServer : ICloneable
    {
        private string _heloDomain = string.Empty;
        private string _server = string.Empty;
        private bool _useDnsMx = true;
        private bool _useExternalDns = false;
        private string _externalDns = string.Empty;
        private int _port = 25;
        private string _localAddress = string.Empty;
        private bool _requireAuth = false;
        private string _user = string.Empty;
        private string _password = string.Empty;
        private bool _reuseConnection = true;
        private SslOptionType _sslOption;
        private bool _useProxy = false;
        private ProxyServer _proxy = new ProxyServer();
        private Int32 _timeoutInSeconds = 60;

        /// <summary>
        /// Public marker string for a server that could not be resolved; nothing in this class
        /// assigns it.
        /// </summary>
        public static readonly string NotResolvedServer = "Server.Not.Resolved";

        public string HeloDomain { get { return _heloDomain; } set { _heloDomain = value; } }
        public string Server { get { return _server; } set { _server = value; } }
        public bool UseDnsMx { get { return _useDnsMx; } set { _useDnsMx = value; } }
        public bool UseExternalDns { get { return _useExternalDns; } set { _useExternalDns = value; } }
        public string ExternalDns { get { return _externalDns; } set { _externalDns = value; } }
        public int Port { get { return _port; } set { _port = value; } }
        public string LocalAddress { get { return _localAddress; } set { _localAddress = value; } }
        public bool RequireAuth { get { return _requireAuth; } set { _requireAuth = value; } }
        public string User { get { return _user; } set { _user = value; } }
        public string Password { get { return _password; } set { _password = value; } }
        public bool ReuseConnection { get { return _reuseConnection; } set { _reuseConnection = value; } }
        public SslOptionType SslOption { get { return _sslOption; } set { _sslOption = value; } }
        public bool UseProxy { get { return _useProxy; } set { _useProxy = value; } }
        public ProxyServer Proxy { get { return _proxy; } set { _proxy = value; } }
        public int TimeoutInSeconds { get { return _timeoutInSeconds; } set { _timeoutInSeconds = value; } }

        public object Clone()
        {
            // MemberwiseClone makes a shallow copy, so the clone shares the same ProxyServer
            // object. Changing the proxy's fields through one instance shows in the other, while
            // assigning a new Proxy to one does not.
            return MemberwiseClone();
        }
    }
}
