/*
 * Records one message as received: envelope sender and recipient, header From, notify value,
 * message id, HELO domain, source IP, authenticator, subject, three spare header slots and size.
 * Every string starts empty rather than null, so reading an unset field gives a blank value
 * instead of a null reference.
 */
using System;

namespace DravaZo.Log{
    public class JournalMessage{
        /// <summary>
        /// MailId and RecipientId are separate keys, so several objects can share a MailId and
        /// differ by recipient.
        /// </summary>
        private long mailId;
        private long recipientId;
        private string sender = string.Empty;
        private string headerFrom = string.Empty;
        private string recipient = string.Empty;
        private string notify = string.Empty;
        private string messageId = string.Empty;
        private string heloDomain = string.Empty;
        private string sourceIP = string.Empty;
        private string authenticator = string.Empty;
        private string subject = string.Empty;
        /// <summary>
        /// Three generic header slots; which headers go into them is decided by the code that fills
        /// this object.
        /// </summary>
        private string header1 = string.Empty;
        private string header2 = string.Empty;
        private string header3 = string.Empty;
        /// <summary>
        /// Size starts at 0 and has no unit fixed here.
        /// </summary>
        private long size;
        /// <summary>
        /// The default is DateTime.MinValue, while JournalMessageStatus uses a different fixed
        /// DateTime. Code that tests for an unset time must compare against each class's own
        /// default.
        /// </summary>
        private DateTime receivedTime = DateTime.MinValue;
        public long MailId { get { return mailId; } set { mailId = value; } }
        public long RecipientId { get { return recipientId; } set { recipientId = value; } }
        public string Sender { get { return sender; } set { sender = value; } }
        public string HeaderFrom { get { return headerFrom; } set { headerFrom = value; } }
        public string Recipient { get { return recipient; } set { recipient = value; } }
        public string Notify { get { return notify; } set { notify = value; } }
        public string MessageId { get { return messageId; } set { messageId = value; } }
        public string HeloDomain { get { return heloDomain; } set { heloDomain = value; } }
        public string SourceIP { get { return sourceIP; } set { sourceIP = value; } }
        public string Authenticator { get { return authenticator; } set { authenticator = value; } }
        public string Subject { get { return subject; } set { subject = value; } }
        public string Header1 { get { return header1; } set { header1 = value; } }
        public string Header2 { get { return header2; } set { header2 = value; } }
        public string Header3 { get { return header3; } set { header3 = value; } }
        public long Size { get { return size; } set { size = value; } }
        public DateTime ReceivedTime { get { return receivedTime; } set { receivedTime = value; } }
    }
}
