/*
 * Plain data holders for a message journal: JournalConfig carries journaling settings, JournalItem
 * pairs a JournalMessage with a JournalMessageStatus under an id and an update time, and
 * JournalFilter turns search criteria into a SQL WHERE fragment. ToFilter is the only method with
 * behaviour; every property is a plain read/write wrapper around a field with a default. ToFilter
 * writes only named placeholders for the text criteria, so whoever runs the resulting query must
 * bind @Sender, @Recipient and @MessageId on the same command.
 */
using DravaZo.Extension;

namespace DravaZo.Log
{
    public class JournalConfig
    {
        private bool useLocalTime = true;
        public bool UseLocalTime { get { return useLocalTime; } set { useLocalTime = value; } }
        private bool enableMessageDroppedJournal = true;
        public bool EnableMessageDroppedJournal { get { return enableMessageDroppedJournal; } set { enableMessageDroppedJournal = value; } }
        private bool enableMessageSentJournal = true;
        public bool EnableMessageSentJournal { get { return enableMessageSentJournal; } set { enableMessageSentJournal = value; } }
        private bool enableMessageFailedJournal = true;
        public bool EnableMessageFailedJournal { get { return enableMessageFailedJournal; } set { enableMessageFailedJournal = value; } }
        /// <summary>
        /// Subject journaling starts off, unlike the three event switches above, which all start
        /// enabled.
        /// </summary>
        private bool enableSubjectInJournal = false;
        public bool EnableSubjectInJournal { get { return enableSubjectInJournal; } set { enableSubjectInJournal = value; } }
        /// <summary>
        /// Only a default; nothing in this class checks the value, so zero or negative numbers are
        /// stored as given.
        /// </summary>
        private int maxFieldValueLength = 512;
        public int MaxFieldValueLength { get { return maxFieldValueLength; } set { maxFieldValueLength = value; } }
        private int expirationHours = 72;
        public int ExpirationHours { get { return expirationHours; } set { expirationHours = value; } }
        /// <summary>
        /// The three extra header names start as empty strings rather than null, matching the
        /// Header1 to Header3 fields on JournalMessage.
        /// </summary>
        private string header1 = string.Empty;
        public string Header1 { get { return header1; } set { header1 = value; } }
        private string header2 = string.Empty;
        public string Header2 { get { return header2; } set { header2 = value; } }
        private string header3 = string.Empty;
        public string Header3 { get { return header3; } set { header3 = value; } }
    }

    /// <summary>
    /// In its default state (All, empty strings, zero Start and Count) ToFilter returns an empty
    /// string.
    /// </summary>
    public class JournalFilter
    {
        private JournalType requestedType = JournalType.All;
        public JournalType RequestedType {get{return requestedType;}set{requestedType = value;}}
        private string sender = string.Empty;
        public string Sender { get { return sender; } set { sender = value; } }
        private string recipient = string.Empty;
        public string Recipient { get { return recipient; } set { recipient = value; } }
        private string messageId = string.Empty;
        public string MessageId { get { return messageId; } set { messageId = value; } }
        private string orderBy = string.Empty;
        public string OrderBy { get { return orderBy;} set{orderBy = value;} }
        private int start = 0;
        public int Start { get { return start; } set { start = value; } }
        private int count = 0;
        public int Count { get { return count; } set { count = value; } }


        public string ToFilter()
        {
            var list = new System.Collections.Generic.List<string>();
            if( !string.IsNullOrEmpty( Sender ) )
            {
                // A value without '@' counts as a partial address and is matched with LIKE, while
                // a full address or the null sender "<>" needs an exact match; any LIKE wildcards
                // must come from the bound value, since none are added here.
                if( Sender.IndexOf( '@' ) == -1 && string.Compare( Sender, "<>" ) != 0 )
                    list.Add( string.Format( "Sender LIKE @Sender" ) );
                else
                    list.Add( string.Format( "Sender=@Sender" ) );
            }
            if( !string.IsNullOrEmpty( Recipient ) )
            {
                if( Recipient.IndexOf( '@' ) == -1 && string.Compare( Recipient, "<>" ) != 0 )
                    list.Add( string.Format( "Recipient LIKE @Recipient" ) );
                else
                    list.Add( string.Format( "Recipient=@Recipient" ) );
            }
            if( !string.IsNullOrEmpty( MessageId ) )
                list.Add( string.Format( "MessageId=@MessageId" ) );
            // The status number is written inline rather than as a parameter and is the enum's
            // integer value minus one, so a member whose value is 3 yields "Status=2".
            if( RequestedType != JournalType.All )
                list.Add( string.Format( "Status={0}", (int)RequestedType - 1 ) );
            if( list.Count == 0 )
                return string.Empty;
            var sb = new System.Text.StringBuilder();
            sb.Append( " WHERE " );
            // The separator goes only between items, so a single condition has no trailing AND.
            for( int i = 0; i < list.Count; i++ )
            {
                sb.Append( list[i] );
                if( i < list.Count - 1 )
                    sb.Append( " AND " );
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Updated starts at DateTime.MinValue and Message and Status start null, so code reading an
    /// item must handle one that was never filled.
    /// </summary>
    public class JournalItem
    {
        private long id = 0;
        public long Id { get { return id; } set { id = value; } }
        private System.DateTime updated = System.DateTime.MinValue;
        public System.DateTime Updated { get { return updated; } set { updated = value; } }
        private JournalMessage message = null;
        public JournalMessage Message { get { return message; } set { message = value; } }
        private JournalMessageStatus status = null;
        public JournalMessageStatus Status { get { return status; } set { status = value; } }
    }

    public class JournalMessage
    {
        private long mailId = 0;
        public long MailId { get { return mailId; } set { mailId = value; } }
        private long recipientId = 0;
        public long RecipientId { get { return recipientId; } set { recipientId = value; } }
        private string sender = string.Empty;
        public string Sender { get { return sender; } set { sender = value; } }
        private string headerFrom = string.Empty;
        public string HeaderFrom { get { return headerFrom; } set { headerFrom = value; } }
        private string recipient = string.Empty;
        public string Recipient { get { return recipient; } set { recipient = value; } }
        private string notify = string.Empty;
        public string Notify { get { return notify; } set { notify = value; } }
        private string messageId = string.Empty;
        public string MessageId { get { return messageId; } set { messageId = value; } }
        private string heloDomain = string.Empty;
        public string HeloDomain { get { return heloDomain; } set { heloDomain = value; } }
        private string sourceIP = string.Empty;
        public string SourceIP { get { return sourceIP; } set { sourceIP = value; } }
        private string authenticator = string.Empty;
        public string Authenticator { get { return authenticator; } set { authenticator = value; } }
        private string subject = string.Empty;
        public string Subject { get { return subject; } set { subject = value; } }
        private string header1 = string.Empty;
        public string Header1 { get { return header1; } set { header1 = value; } }
        private string header2 = string.Empty;
        public string Header2 { get { return header2; } set { header2 = value; } }
        private string header3 = string.Empty;
        public string Header3 { get { return header3; } set { header3 = value; } }
        private long size = 0;
        public long Size { get { return size; } set { size = value; } }
        private System.DateTime receivedTime = System.DateTime.MinValue;
        public System.DateTime ReceivedTime { get { return receivedTime; } set { receivedTime = value; } }
    }

    /// <summary>
    /// Every timestamp here defaults to 1970-01-01 with unspecified DateTimeKind rather than
    /// DateTime.MinValue as in JournalItem, so an unset time reads as that date; Status has no
    /// initializer and starts at the enum's zero value.
    /// </summary>
    public class JournalMessageStatus
    {
        private MessageStatus status;
        public MessageStatus Status { get { return status; } set { status = value; } }
        private System.DateTime categorizedTime = new System.DateTime( 1970, 01, 01 );
        public System.DateTime CategorizedTime {get{return categorizedTime;}set{categorizedTime= value;}}
        private System.DateTime deliveredTime = new System.DateTime( 1970, 01, 01 );
        public System.DateTime DeliveredTime {get{return deliveredTime;}set{deliveredTime = value;}}
        private System.DateTime failedTime = new System.DateTime( 1970, 01, 01 );
        public System.DateTime FailedTime {get{return failedTime;}set{failedTime = value;}}
        private string sendConnector = string.Empty;
        public string SendConnector {get{return sendConnector;}set{sendConnector = value;}}
        private string addressSpaceOrRule = string.Empty;
        public string AddressSpaceOrRule {get{return addressSpaceOrRule;}set{addressSpaceOrRule = value;}}
        private string remoteServer = string.Empty;
        public string RemoteServer {get{return remoteServer;}set{remoteServer = value;}}
        private string remoteServerIP = string.Empty;
        public string RemoteServerIP {get{return remoteServerIP;}set{remoteServerIP = value;}}
        private string serverResponse = string.Empty;
        public string ServerResponse {get{return serverResponse;}set{serverResponse = value;}}
        /// <summary>
        /// Starts at zero, so a status with no attempt recorded still carries the epoch
        /// LastAttemptTime and NextAttemptTime defaults below.
        /// </summary>
        private long deliveryAttempts = 0;
        public long DeliveryAttempts {get{return deliveryAttempts;}set{deliveryAttempts = value;}}
        private System.DateTime lastAttemptTime = new System.DateTime( 1970, 01, 01 );
        public System.DateTime LastAttemptTime {get{return lastAttemptTime;}set{lastAttemptTime = value;}}
        private System.DateTime nextAttemptTime = new System.DateTime( 1970, 01, 01 );
        public System.DateTime NextAttemptTime {get{return nextAttemptTime;}set{nextAttemptTime = value;}}
        private bool isThrottled = false;
        public bool IsThrottled {get{return isThrottled;}set{isThrottled = value;}}
        private System.DateTime updateTime = new System.DateTime( 1970, 01, 01 );
        public System.DateTime UpdateTime { get { return updateTime; } set { updateTime = value; } }    
    }
}
