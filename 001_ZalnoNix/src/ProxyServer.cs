namespace DravaZo.Outbound
{
    /// <summary>
    /// Specifies send connector proxy.
    /// </summary>
    public class ProxyServer
    {
        /// <summary>
        /// Gets or sets proxy server.
        /// </summary>
        public string Server {
            get { return this.server; }
            set { this.server = value; }
        }

        /// <summary>
        /// Gets or sets proxy server port.
        /// </summary>
        public int Port {
            get { return this.port; }
            set { this.port = value; }
        }

        /// <summary>
        /// Gets or sets proxy server protocol.
        /// </summary>
        public ProxyProtocol Protocol {
            get { return this.protocol; }
            set { this.protocol = value; }
        }

        /// <summary>
        /// Gets or sets proxy server user name.
        /// </summary>
        public string User {
            get { return this.user; }
            set { this.user = value; }
        }

        /// <summary>
        /// Gets or sets proxy server password.
        /// </summary>
        public string Password {
            get { return this.password; }
            set { this.password = value; }
        }

        private string server;
        private int port;
        private ProxyProtocol protocol;
        private string user;
        private string password;
    }
}
