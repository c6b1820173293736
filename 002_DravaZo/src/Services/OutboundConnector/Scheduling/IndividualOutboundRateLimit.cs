/*
 * Holds one named set of outbound sending limits as plain get/set properties over fields with
 * defaults; nothing here checks or enforces the values.
 */
namespace DravaZo.Outbound
{
    

    public class IndividualOutboundRateLimit
    {
        string  _identity = string.Empty;
        int     _smtpMaxMessagesPerConnection = 20;
        int     _maxOutboundConnections = 20;
        /// <summary>
        /// Both rate limits have no initializer, so they start at 0 until a caller sets them, while
        /// the two counts above start at 20.
        /// </summary>
        int     _maxConnectionRatePerMinute;
        int     _messageRateLimit;

        public string Identity { get => _identity; set => _identity = value; }
        public int SmtpMaxMessagesPerConnection { get => _smtpMaxMessagesPerConnection; set => _smtpMaxMessagesPerConnection = value; }
        public int MaxOutboundConnections { get => _maxOutboundConnections; set => _maxOutboundConnections = value; }
        public int MaxConnectionRatePerMinute { get => _maxConnectionRatePerMinute; set => _maxConnectionRatePerMinute = value; }
        public int MessageRateLimit { get => _messageRateLimit; set => _messageRateLimit = value; }
    }

}
