using System;
using System.Net;
using DravaZo.Outbound;

namespace DravaZo.Mime
{
    /// <summary>One envelope recipient of a mail item and its delivery state (table MailRecipients).</summary>
    public class EnvelopeRecipient
    {
        public long RecipientId { get; set; }
        public long MailId { get; set; }
        public RoutingAddress Address { get; set; }
        public string OriginalRecipient { get; set; }
        public DsnTypeRequested RequestedDsn { get; set; }
        public RecipientDeliveryStatus DeliveryStatus { get; set; }
        public long DeliveryAttempts { get; set; }
        public DateTime LastAttemptTime { get; set; }
        public DateTime NextAttemptTime { get; set; }
        public DateTime ReceivedTime { get; set; }
        public string RemoteServer { get; set; }
        public IPEndPoint RemoteServerEndPoint { get; set; }
        public string ServerResponse { get; set; }
        public string SendConnector { get; set; }
        public bool IsThrottled { get; set; }

        public RecipientSmtpResult ToSmtpResult()
        {
            return new RecipientSmtpResult(this, new SmtpResponse(ServerResponse, RemoteServer), false);
        }

        public string ToXReceiver()
        {
            return string.Format("X-Receiver: <{0}>", Address.ToString());
        }
    }
}
