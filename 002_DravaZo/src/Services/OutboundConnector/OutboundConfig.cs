namespace DravaZo.Outbound
{
    using System;
    using DravaZo.Mime;
    using DravaZo.Tcp;
    using Newtonsoft.Json;

    /// <summary>
    /// Config for outbound delivery.
    /// Any complex object should be a class and should implement ICloneable, because
    /// they may be changed in transfer steps. So we need a "copy" copy of Config object
    /// any time the config needs being updated. Each new connection uses a new
    /// copy of config object.
    /// </summary>
    public class OutboundConfig : ICloneable
    {
        private string      _id;
        private string      _name;
        private bool        _isPaused;

        /// <summary>
        /// One mail item is send to one domain. Because custom connector allows multiple domains, so
        /// it is possible that if multiple domains share the same next hop, all of them are possible to
        /// use the same outbound connector. Here it's an array of domain.
        /// </summary>
        private string[]    _addressSpace;
        /// <summary>
        /// Field initializers act as defaults, also for a deserialized or cloned config whose JSON
        /// omits the property.
        /// </summary>
        private int         _cost = 1;
        private OutboundServer _server = new OutboundServer();
        TlsOption _tls = TlsOption.LookupDomain;
        /// <summary>
        /// Empty by default. With no entries, outbound sessions get an empty LocalAddress.
        /// </summary>
        private string[]    _bindAddress = new string[] { };
        private OutboundDeliveryConfig _deliveryConfig = new OutboundDeliveryConfig();
        private OutboundRateLimit _rate = new OutboundRateLimit();
        private IndividualOutboundRateLimit[] _domainRateLimit = new IndividualOutboundRateLimit[] { };
        private IndividualOutboundRateLimit[] _serverRateLimit = new IndividualOutboundRateLimit[] { };

        public string Id { get => _id; set => _id = value; }
        public string Name { get => _name; set => _name = value; }
        public bool IsPaused { get => _isPaused; set => _isPaused = value; }

        /// <summary>
        /// The domains for which this connector is used.
        /// </summary>
        public string[] AddressSpace { get => _addressSpace; set => _addressSpace = value; }

        /// <summary>
        /// Specify the relative cost of using this route when more than one Send connector can be used to send
        /// to a domain. The lowest cost route is the preferred route.
        /// </summary>
        public int Cost { get => _cost; set => _cost = value; }

        /// <summary>
        /// Options for next hop.
        /// </summary>
        public DravaZo.Outbound.OutboundServer Server { get => _server; set => _server = value; }

        public TlsOption Tls { get => _tls; set => _tls = value; }

        /// <summary>
        /// Bind IP. Must be IPv4 or IPv6 address values and must not include a port value.
        /// </summary>
        public string[] BindAddress { get => _bindAddress; set => _bindAddress = value; }

        /// <summary>
        /// delivery enforcement.
        /// </summary>
        public OutboundDeliveryConfig DeliveryConfig { get => _deliveryConfig; set => _deliveryConfig = value; }

        public OutboundRateLimit Rate { get => _rate; set => _rate = value; }
        public IndividualOutboundRateLimit[] DomainRateLimit { get => _domainRateLimit; set => _domainRateLimit = value; }
        public IndividualOutboundRateLimit[] ServerRateLimit { get => _serverRateLimit; set => _serverRateLimit = value; }

        public object Clone()
        {
            // Deep copy through a JSON round trip: only what Newtonsoft serializes survives.
            // Server, DeliveryConfig, the arrays and the other nested objects come back as new
            // instances, so changes to the copy never reach this config.
            return JsonConvert.DeserializeObject<OutboundConfig>(JsonConvert.SerializeObject(this));
        }
    }
}
