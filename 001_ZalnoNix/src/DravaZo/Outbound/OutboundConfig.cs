using DravaZo.Tcp;
using System;

namespace DravaZo.Outbound
{
    /// <summary>
    /// The definition of an outbound spooler.
    /// </summary>
    public class OutboundConfig : ICloneable
    {
        /// <summary>
        /// Gets or sets the unique identifier of the spooler.
        /// </summary>
        public string Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of the spooler.
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the queue is paused.
        /// </summary>
        public bool IsPaused
        {
            get
            {
                return _isPaused;
            }
            set
            {
                _isPaused = value;
            }
        }

        /// <summary>
        /// Gets or sets the address space for outbound delivery.
        /// </summary>
        public string[] AddressSpace
        {
            get
            {
                return _addressSpace;
            }
            set
            {
                _addressSpace = value;
            }
        }

        /// <summary>
        /// Gets or sets a cost for the outbound.
        /// </summary>
        public int Cost
        {
            get
            {
                return _routingCost;
            }
            set
            {
                _routingCost = value;
            }
        }

        /// <summary>
        /// Gets or sets the outbound server information of the spooler.
        /// </summary>
        public OutboundServer Server
        {
            get
            {
                return _server;
            }
            set
            {
                _server = value;
            }
        }

        /// <summary>
        /// Gets or sets the supported TLS configuration.
        /// </summary>
        public TlsOption Tls
        {
            get
            {
                return _tls;
            }
            set
            {
                _tls = value;
            }
        }

        /// <summary>
        /// Gets or sets the local interface to be used.
        /// </summary>
        public string[] BindAddress
        {
            get
            {
                return _bindAddress;
            }
            set
            {
                _bindAddress = value;
            }
        }

        /// <summary>
        /// Gets or sets to the delivery configuration.
        /// </summary>
        public OutboundDeliveryConfig DeliveryConfig
        {
            get
            {
                return _deliveryConfig;
            }
            set
            {
                _deliveryConfig = value;
            }
        }

        /// <summary>
        /// Gets or sets the rate limiting configuration.
        /// </summary>
        public OutboundRateLimit Rate
        {
            get
            {
                return _rate;
            }
            set
            {
                _rate = value;
            }
        }

        public IndividualOutboundRateLimit[] DomainRateLimit
        {
            get
            {
                return _domainRateLimit;
            }
            set
            {
                _domainRateLimit = value;
            }
        }

        public IndividualOutboundRateLimit[] ServerRateLimit
        {
            get
            {
                return _serverRateLimit;
            }
            set
            {
                _serverRateLimit = value;
            }
        }

        private string _id;
        private string _name;
        private bool _isPaused;
        private string[] _addressSpace;
        private int _routingCost = 1;
        private OutboundServer _server = new OutboundServer();
        private TlsOption _tls = (TlsOption)7;
        private string[] _bindAddress = new string[0];
        private OutboundDeliveryConfig _deliveryConfig = new OutboundDeliveryConfig();
        private OutboundRateLimit _rate = new OutboundRateLimit();
        private IndividualOutboundRateLimit[] _domainRateLimit = new IndividualOutboundRateLimit[0];
        private IndividualOutboundRateLimit[] _serverRateLimit = new IndividualOutboundRateLimit[0];

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
