namespace DravaZo.Outbound
{
    /// <summary>
    /// The definition of rate limit definition
    /// </summary>
    public class OutboundRateLimit
    {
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
        /// Gets or sets the maximum connections in this server at a time.
        /// </summary>
        public int MaxPerServerOutboundConnections
        {
            get
            {
                return _maxPerServerOutboundConnections;
            }
            set
            {
                _maxPerServerOutboundConnections = value;
            }
        }

        /// <summary>
        /// Gets or sets the maximum connections that can be made to the same domain
        /// at a time from this connector.
        /// </summary>
        public int MaxPerDomainOutboundConnections
        {
            get
            {
                return _maxPerDomainOutboundConnections;
            }
            set
            {
                _maxPerDomainOutboundConnections = value;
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
        /// Gets or sets the limit the number of new outbound connections the system can make on the server every minute.
        /// </summary>
        public int MaxPerServerConnectionRatePerMinute
        {
            get
            {
                return _maxPerServerConnectionRatePerMinute;
            }
            set
            {
                _maxPerServerConnectionRatePerMinute = value;
            }
        }

        /// <summary>
        /// Gets or sets the limit the number of new outbound connections the system can make on the connector for any one domain every minute.
        /// </summary>
        public int MaxPerDomainConnectionRatePerMinute
        {
            get
            {
                return _maxPerDomainConnectionRatePerMinute;
            }
            set
            {
                _maxPerDomainConnectionRatePerMinute = value;
            }
        }

        /// <summary>
        /// Gets or sets the limit the cnumber of messages outbound connections the system can process on the connector every minute.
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

        /// <summary>
        /// Gets or sets the limit the cnumber of messages outbound connections the system can process on this connector to any one domain every minute.
        /// </summary>
        public int MaxPerDomainMessageRate
        {
            get
            {
                return _maxPerDomainMessageRate;
            }
            set
            {
                _maxPerDomainMessageRate = value;
            }
        }

        /// <summary>
        /// Gets or sets the limit the cnumber of messages outbound connections the system can process on this connector to all the outbound servers every minute.
        /// </summary>
        public int MaxPerServerMessageRate
        {
            get
            {
                return _maxPerServerMessageRate;
            }
            set
            {
                _maxPerServerMessageRate = value;
            }
        }

        private int _maxOutboundConnections = 1200;
        private int _maxPerServerOutboundConnections = 10;
        private int _maxPerDomainOutboundConnections = 10;
        private int _maxMessagesPerConnection = 20;
        private int _maxConnectionRatePerMinute;
        private int _maxPerServerConnectionRatePerMinute;
        private int _maxPerDomainConnectionRatePerMinute;
        private int _messageRateLimit;
        private int _maxPerDomainMessageRate;
        private int _maxPerServerMessageRate;
    }
}
