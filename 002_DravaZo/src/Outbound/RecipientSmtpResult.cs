/*
 * Pairs one envelope recipient with the SMTP response received for it and whether the remote
 * server supported DSN. After construction only the response can be replaced; the recipient and
 * the DSN flag stay fixed.
 */
using DravaZo.Mime;

namespace DravaZo.Outbound
{
    public class RecipientSmtpResult
    {
        private SmtpResponse _response;
        private readonly EnvelopeRecipient _recipient;
        private readonly bool _serverSupportDsn;

        public SmtpResponse Response { get { return _response; } set { _response = value; } }
        public EnvelopeRecipient Recipient { get { return _recipient; } }
        public bool IsServerSupportDsn { get { return _serverSupportDsn; } }

        public RecipientSmtpResult(EnvelopeRecipient recipient, SmtpResponse response, bool isRemoteServerSupportDsn)
        {
            _recipient = recipient;
            Response = response;
            _serverSupportDsn = isRemoteServerSupportDsn;
        }
    }
}
