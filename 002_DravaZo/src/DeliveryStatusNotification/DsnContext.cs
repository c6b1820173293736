/*
 * Holds the inputs for one delivery status notification: the original message, the SMTP result for
 * a single recipient, the sender address used for the report's From header, and the requested
 * report format and notify type. The fields start as an empty sender, the Headers format and the
 * Never notify type until a caller sets them.
 */
using DravaZo.Mime;
using DravaZo.Outbound;

internal class DsnContext
{
    private MailItem originalMessage;

    private RecipientSmtpResult recipientResult;

    /// <summary>
    /// DsnReportBuilder runs this through MimeAddress.Parse to build the From header, so it should
    /// hold a parseable mail address.
    /// </summary>
    private string senderAddress = string.Empty;

    /// <summary>
    /// The report builder also treats the enum's zero value as Headers, so the original message is
    /// embedded as headers only unless a different value is set here.
    /// </summary>
    private DsnFormatRequested format = DsnFormatRequested.Headers;

    private DsnTypeRequested notifyType = DsnTypeRequested.Never;

    public MailItem OriginalMessage
    {
        get
        {
            return this.originalMessage;
        }
        set
        {
            this.originalMessage = value;
        }
    }

    public string SenderAddress
    {
        get
        {
            return this.senderAddress;
        }
        set
        {
            this.senderAddress = value;
        }
    }

    public RecipientSmtpResult RecipientResult
    {
        get
        {
            return this.recipientResult;
        }
        set
        {
            this.recipientResult = value;
        }
    }

    public DsnFormatRequested Format
    {
        get
        {
            return this.format;
        }
        set
        {
            this.format = value;
        }
    }

    public DsnTypeRequested NotifyType
    {
        get
        {
            return this.notifyType;
        }
        set
        {
            this.notifyType = value;
        }
    }

    public DsnContext()
    {
    }
}
