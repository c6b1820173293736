namespace DravaZo.Outbound
{
    /// <summary>
    /// The definition of rate limit definition
    /// </summary>
    public class IndividualOutboundRateLimit
    {
        /// <summary>
        /// Gets or sets the domain name or IP address that this rate limit applies to.
        /// </summary>
        public string Identity
        {
            get
            {
                return _identity;
            }
            set
            {
                _identity = value;
            }
        }

        /// <summary>
        /// Gets or sets the maximum number of messages to send in a single SMTP session
        /// before disconnecting and reconnecting.
        /// </summary>
        public int SmtpMaxMessagesPerConnection
        {
            get
            {
                return _maxMessagesPerConnection;
            }
            set
            {
                _maxMessagesPerConnection = value;
            }
        }

        /// <summary>
        /// Gets or sets the limit the nubmer of maximum outbound connections on
        /// this configuration.
        /// </summary>
        public int MaxOutboundConnections
        {
            get
            {
                return _maxOutboundConnections;
            }
            set
            {
                _maxOutboundConnections = value;
            }
        }

        /// <summary>
        /// Gets or sets the limit the number of new outbound connections the system can make on the connector every minute.
        /// </summary>
        public int MaxConnectionRatePerMinute
        {
            get
            {
                return _maxConnectionRatePerMinute;
            }
            set
            {
                _maxConnectionRatePerMinute = value;
            }
        }

        /// <summary>
        /// Gets or sets the limit thecnumber of messages outbound connections the system can process on the connector every minute.
        /// </summary>
        public int MessageRateLimit
        {
            get
            {
                return _messageRateLimit;
            }
            set
            {
                _messageRateLimit = value;
            }
        }

        private string _identity = string.Empty;
        private int _maxMessagesPerConnection = 20;
        private int _maxOutboundConnections = 20;
        private int _maxConnectionRatePerMinute;
        private int _messageRateLimit;
    }
}
