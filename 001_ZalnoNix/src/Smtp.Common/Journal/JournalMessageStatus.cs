/*
 * Tracks the delivery state of one journal entry: the current MessageStatus, time stamps for
 * categorizing, delivery, failure, last and next attempt and update, the send connector and
 * address space or rule used, remote server details and reply, an attempt count and a throttle
 * flag. All strings start empty and every time stamp starts at one shared fixed DateTime, so a new
 * object reads as not yet processed.
 */
using System;

namespace DravaZo.Log{
    public class JournalMessageStatus{
        /// <summary>
        /// Has no initializer, so it starts at the enum's zero value.
        /// </summary>
        private MessageStatus status;
        /// <summary>
        /// Each time stamp is built with the six-argument DateTime constructor, which leaves Kind
        /// as Unspecified. Code that must tell an unset time apart has to compare against this
        /// exact value.
        /// </summary>
        private DateTime categorizedTime = new DateTime(1970, 1, 1, 0, 0, 0);
        private DateTime deliveredTime = new DateTime(1970, 1, 1, 0, 0, 0);
        private DateTime failedTime = new DateTime(1970, 1, 1, 0, 0, 0);
        private string sendConnector = string.Empty;
        private string addressSpaceOrRule = string.Empty;
        private string remoteServer = string.Empty;
        private string remoteServerIP = string.Empty;
        private string serverResponse = string.Empty;
        /// <summary>
        /// A long counter starting at 0, with no upper bound set here.
        /// </summary>
        private long deliveryAttempts;
        private DateTime lastAttemptTime = new DateTime(1970, 1, 1, 0, 0, 0);
        private DateTime nextAttemptTime = new DateTime(1970, 1, 1, 0, 0, 0);
        /// <summary>
        /// Starts false; nothing in this class sets it.
        /// </summary>
        private bool isThrottled;
        private DateTime updateTime = new DateTime(1970, 1, 1, 0, 0, 0);
        public MessageStatus Status { get { return status; } set { status = value; } }
        public DateTime CategorizedTime { get { return categorizedTime; } set { categorizedTime = value; } }
        public DateTime DeliveredTime { get { return deliveredTime; } set { deliveredTime = value; } }
        public DateTime FailedTime { get { return failedTime; } set { failedTime = value; } }
        public string SendConnector { get { return sendConnector; } set { sendConnector = value; } }
        public string AddressSpaceOrRule { get { return addressSpaceOrRule; } set { addressSpaceOrRule = value; } }
        public string RemoteServer { get { return remoteServer; } set { remoteServer = value; } }
        public string RemoteServerIP { get { return remoteServerIP; } set { remoteServerIP = value; } }
        public string ServerResponse { get { return serverResponse; } set { serverResponse = value; } }
        public long DeliveryAttempts { get { return deliveryAttempts; } set { deliveryAttempts = value; } }
        public DateTime LastAttemptTime { get { return lastAttemptTime; } set { lastAttemptTime = value; } }
        public DateTime NextAttemptTime { get { return nextAttemptTime; } set { nextAttemptTime = value; } }
        public bool IsThrottled { get { return isThrottled; } set { isThrottled = value; } }
        public DateTime UpdateTime { get { return updateTime; } set { updateTime = value; } }
    }
}
