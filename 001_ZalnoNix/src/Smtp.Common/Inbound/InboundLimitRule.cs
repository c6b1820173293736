/*
 * Holds limits for one identity: a connection cap of 20 and a message rate limit left at 0.
 * Identity starts empty, not null.
 */
namespace DravaZo.Inbound{
    public class InboundLimitRule{
        private string identity = string.Empty;
        private int maxConnection = 20;
        private int messageRateLimit;
        public string Identity { get { return identity; } set { identity = value; } }
        public int MaxConnection { get { return maxConnection; } set { maxConnection = value; } }
        public int MessageRateLimit { get { return messageRateLimit; } set { messageRateLimit = value; } }
    }
}
