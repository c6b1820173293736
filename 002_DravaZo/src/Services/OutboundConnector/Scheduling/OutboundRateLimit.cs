/*
 * Holds outbound sending limits at three scopes (overall, per server and per domain) as plain
 * get/set properties over fields. Instances carry no logic: callers read and assign the values
 * directly. No property checks ranges, so zero or negative values are stored as given.
 */
namespace DravaZo.Outbound
{
    public class OutboundRateLimit        
    {
        /// <summary>
        /// The overall connection cap defaults to 1200, while the per-server and per-domain caps
        /// each default to 10 and messages per connection to 20.
        /// </summary>
        int     _maxOutboundConnections = 1200;
        int     _maxPerServerOutboundConnections = 10;
        int     _maxPerDomainOutboundConnections = 10;
        int     _smtpMaxMessagesPerConnection = 20;
        /// <summary>
        /// None of the six rate fields from here on has an initializer, so each starts at 0 until
        /// it is set.
        /// </summary>
        int     _maxConnectionRatePerMinute;
        int     _maxPerServerConnectionRatePerMinute;
        int     _maxPerDomainConnectionRatePerMinute;
        int     _MessageRateLimit;
        int     _maxPerDomainMessageRate;
        int     _maxPerServerMessageRate;

        public int MaxOutboundConnections { get => _maxOutboundConnections; set => _maxOutboundConnections = value; }
        public int MaxPerServerOutboundConnections { get => _maxPerServerOutboundConnections; set => _maxPerServerOutboundConnections = value; }
        public int MaxPerDomainOutboundConnections { get => _maxPerDomainOutboundConnections; set => _maxPerDomainOutboundConnections = value; }
        public int SmtpMaxMessagesPerConnection { get => _smtpMaxMessagesPerConnection; set => _smtpMaxMessagesPerConnection = value; }
        public int MaxConnectionRatePerMinute { get => _maxConnectionRatePerMinute; set => _maxConnectionRatePerMinute = value; }
        public int MaxPerServerConnectionRatePerMinute { get => _maxPerServerConnectionRatePerMinute; set => _maxPerServerConnectionRatePerMinute = value; }
        public int MaxPerDomainConnectionRatePerMinute { get => _maxPerDomainConnectionRatePerMinute; set => _maxPerDomainConnectionRatePerMinute = value; }
        public int MessageRateLimit { get => _MessageRateLimit; set => _MessageRateLimit = value; }
        public int MaxPerDomainMessageRate { get => _maxPerDomainMessageRate; set => _maxPerDomainMessageRate = value; }
        public int MaxPerServerMessageRate { get => _maxPerServerMessageRate; set => _maxPerServerMessageRate = value; }
    }
}
