using System;
using System.IO;
using System.Linq;
using System.Net;

namespace DravaZo.Mime
{
    /// <summary>A queued message: its envelope (table MailItems) and its MIME file Queue/LocalId.eml.</summary>
    class MailItem
    {
        public long MailId { get; set; }
        public string LocalId { get; set; } = Guid.NewGuid().ToString("N");
        public EnvelopeRecipientCollection Recipients { get; set; } = new EnvelopeRecipientCollection();
        public RoutingAddress ReturnPath { get; set; } = RoutingAddress.Empty;
        public RoutingAddress Sender { get; set; } = RoutingAddress.Empty;
        public string EnvelopeId { get; set; }
        public DsnFormatRequested DsnFormat { get; set; }
        public DeliveryPriority Priority { get; set; } = DeliveryPriority.Normal;
        public IPEndPoint OriginatingEndpoint { get; set; } = new IPEndPoint(IPAddress.Any, 0);
        public IPEndPoint LocalEndPoint { get; set; } = new IPEndPoint(IPAddress.Any, 0);
        public string OriginatingDomain { get; set; }
        public string Authenticator { get; set; }
        public long UndeliveredRecipients { get; set; }
        public long Size { get; set; }
        public DateTime ReceivedTime { get; set; }
        public string MessageId { get; set; }
        public string Subject { get; set; }
        public string Header1 { get; set; }
        public string Header2 { get; set; }
        public string Header3 { get; set; }
        public string DkimSignature { get; set; }
        public HeaderCollection Headers { get; set; }
        public object Tag { get; set; }

        public string FirstRecipientDomain
        {
            get { return Recipients[0].Address.DomainPart; }
        }

        public DateTime NextDeliveryTime
        {
            get { return Recipients.Select(r => r.NextAttemptTime).DefaultIfEmpty().Min(); }
        }

        /// <summary>A copy of this envelope for the given recipients; it shares the message file.</summary>
        public MailItem Fork(EnvelopeRecipientCollection recipients)
        {
            MailItem item = (MailItem)MemberwiseClone();
            item.Recipients = recipients;
            return item;
        }

        public MailItem Fork(EnvelopeRecipient recipient)
        {
            return Fork(new EnvelopeRecipientCollection { recipient });
        }

        public EnvelopeRecipientCollection SkipAbortedRecipients()
        {
            EnvelopeRecipientCollection aborted = new EnvelopeRecipientCollection(Recipients.Where(r => r.DeliveryStatus == RecipientDeliveryStatus.Aborted));
            Recipients.RemoveAll(r => r.DeliveryStatus == RecipientDeliveryStatus.Aborted);
            return aborted;
        }

        public string GetLocalFilePath()
        {
            return Path.Combine(AppPaths.QueueFolder, LocalId + ".eml");
        }

        public Stream CreateWriteStream()
        {
            return new FileStream(GetLocalFilePath(), FileMode.Create, FileAccess.Write, FileShare.None);
        }

        public Stream GetMimeReadStream()
        {
            return new PositionTrackingReadStream(new FileStream(GetLocalFilePath(), FileMode.Open, FileAccess.Read, FileShare.Read), true);
        }

        /// <summary>Reads the header block of the message file into Headers and takes Size from the file.</summary>
        public void LoadHeaders()
        {
            using (Stream stream = GetMimeReadStream())
            {
                Size = stream.Length;
                HeaderCollection headers;
                DkimSigner2.ReadHeaders(new LineReader(stream), out headers);
                Headers = headers;
            }
        }

        /// <summary>The unfolded, trimmed value of the first header with this name, or "" when absent.</summary>
        public string ParseHeader(string name)
        {
            ByteBuffer value = Headers.GetValue((ByteBuffer)name);
            return value == null ? string.Empty : value.ToString();
        }

        public string ToXSender()
        {
            return ReturnPath == RoutingAddress.NullReversePath ? "X-Sender: <>" : string.Format("X-Sender: <{0}>", ReturnPath.ToString());
        }
    }
}
