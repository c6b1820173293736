/*
 * Groups listener-wide limits as plain integers with defaults; this class fixes no units and
 * enforces no ranges.
 */
namespace DravaZo.Inbound{
    public class InboundLimit{
        /// <summary>
        /// The per-address cap of 10 sits below the overall cap of 1200, but nothing here keeps
        /// that order if either is changed.
        /// </summary>
        private int maxConnection = 1200;
        private int maxConnectionPerIPAddress = 10;
        /// <summary>
        /// Both message rates have no initializer, so they start at 0. What 0 means is left to the
        /// code that reads them.
        /// </summary>
        private int messageRate;
        private int messageRatePerIPAddress;
        /// <summary>
        /// The three size limits are unitless ints: 36 for a whole message, 32 for one header and
        /// 256 for all headers together.
        /// </summary>
        private int maxMessageSize = 36;
        private int maxSingleHeaderSize = 32;
        private int maxHeaderSize = 256;
        /// <summary>
        /// Per-message recipients default to 200 and messages per connection to 100.
        /// </summary>
        private int maxRecipientsPerMessage = 200;
        private int maxMessagesPerConnection = 100;
        public int MaxConnection { get { return maxConnection; } set { maxConnection = value; } }
        public int MaxConnectionPerIPAddress { get { return maxConnectionPerIPAddress; } set { maxConnectionPerIPAddress = value; } }
        public int MessageRate { get { return messageRate; } set { messageRate = value; } }
        public int MessageRatePerIPAddress { get { return messageRatePerIPAddress; } set { messageRatePerIPAddress = value; } }
        public int MaxMessageSize { get { return maxMessageSize; } set { maxMessageSize = value; } }
        public int MaxSingleHeaderSize { get { return maxSingleHeaderSize; } set { maxSingleHeaderSize = value; } }
        public int MaxHeaderSize { get { return maxHeaderSize; } set { maxHeaderSize = value; } }
        public int MaxRecipientsPerMessage { get { return maxRecipientsPerMessage; } set { maxRecipientsPerMessage = value; } }
        public int MaxMessagesPerConnection { get { return maxMessagesPerConnection; } set { maxMessagesPerConnection = value; } }
    }
}
