/*
 * Holds one user's mail settings and sending state: credentials, an enabled flag, a send-as list,
 * size and count limits, a sent-message tally, timestamps and two rate counters. Every member is a
 * plain read/write property except User, which can be assigned only once and never to an empty
 * value. Nothing in this class enforces the limits or keeps the tally and the timestamps in step.
 */
using System;

namespace DravaZo.User
{
    public class UserConfig
    {
        private string _user = string.Empty;
        private string _pwd = string.Empty;
        private bool _isEnabled = true;
        /// <summary>
        /// The default list has two entries and is used until SendAs is replaced.
        /// </summary>
        private string[] _sendAs = new string[] { "None", "*" };

        /// <summary>
        /// All limits below start at zero, and this class gives zero no special meaning and never
        /// compares any limit against the tally.
        /// </summary>
        private long _maxMessageSize = 0;
        private long _maxHeaderSize = 0;
        private long _maxRecipientsPerMessage = 0;
        private long _maxMessagesPerConnection = 0;
        private long _maxConnections = 0;
        private long _maxMessagesPerMinute = 0;
        private long _maxMessagesPerDay = 0;

        private long _messageSent = 0;

        /// <summary>
        /// The first and last sent times read as DateTime.MinValue until something sets them.
        /// </summary>
        private DateTime _firstMesagetime = DateTime.MinValue;
        private DateTime _latestMesagetime = DateTime.MinValue;
        /// <summary>
        /// The created, modified and logon times are stamped in UTC once, when the object is built,
        /// and change only through their setters.
        /// </summary>
        private DateTime _createTime = DateTime.UtcNow;
        private DateTime _modifyTime = DateTime.UtcNow;
        private DateTime _logintime = DateTime.UtcNow;

        /// <summary>
        /// Both counters start null and nothing in this class creates them, so MinuteRate and
        /// DailyRate return null until one is assigned.
        /// </summary>
        private DravaZo.Throttling.RateCounter _minuteCounter = null;
        private DravaZo.Throttling.RateCounter _dailyCounter = null;

        #region Properties

        public string User
        {
            get { return _user; }
            set
            {
                // This check runs first, so once a name is stored any later assignment throws,
                // even of the same name; for example, setting "a" and then "b" throws on "b".
                if (!string.IsNullOrEmpty(_user))
                {
                    throw new ArgumentException("User could not be changed.");
                }
                // Rejects null and empty values; because _user starts empty, the first non-empty
                // assignment is the only one that succeeds.
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("The username could not be empty or none.");
                }
                _user = value;
            }
        }
        public string Password
        {
            get { return _pwd; }
            set { _pwd = value; }
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; }
        }

        public string[] SendAs
        {
            // Returns the stored array itself, so changes made to its elements are seen through
            // this object.
            get { return _sendAs; }
            set { _sendAs = value; }
        }

        /// <summary>
        /// The maximum message size, unit: Byte.
        /// </summary>
        public long MaxMessageSize
        {
            get { return _maxMessageSize; }
            set { _maxMessageSize = value; }
        }

        /// <summary>
        /// The maximum message header size, unit: Byte.
        /// </summary>
        public long MaxHeaderSize
        {
            get { return _maxHeaderSize; }
            set { _maxHeaderSize = value; }
        }

        /// <summary>
        /// The maximum recipients for each email.
        /// </summary>
        public long MaxRecipientsPerMessage
        {
            get { return _maxRecipientsPerMessage; }
            set { _maxRecipientsPerMessage = value; }
        }


        public long MaxMessagesPerConnection
        {
            get { return _maxMessagesPerConnection; }
            set { _maxMessagesPerConnection = value; }
        }

        public long MaxConnections
        {
            get { return _maxConnections; }
            set { _maxConnections = value; }
        }

        public long MaxMessagesPerMinute
        {
            get { return _maxMessagesPerMinute; }
            set { _maxMessagesPerMinute = value; }
        }

        public long MaxMessagesPerDay
        {
            get { return _maxMessagesPerDay; }
            set { _maxMessagesPerDay = value; }
        }

        /// <summary>
        /// A plain counter: setting it leaves FirstMessageSent and LastMessageSent unchanged.
        /// </summary>
        public long MessageSent
        {
            get { return _messageSent; }
            set { _messageSent = value; }
        }

        public DateTime FirstMessageSent
        {
            get { return _firstMesagetime; }
            set { _firstMesagetime = value; }
        }
        public DateTime LastMessageSent
        {
            get { return _latestMesagetime; }
            set { _latestMesagetime = value; }
        }

        public DateTime CreatedTime
        {
            get { return _createTime; }
            set { _createTime = value; }
        }

        public DateTime LastModified
        {
            get { return _modifyTime; }
            set { _modifyTime = value; }
        }
        public DateTime LastLogon
        {
            get { return _logintime; }
            set { _logintime = value; }
        }

        public DravaZo.Throttling.RateCounter MinuteRate
        {
            get { return _minuteCounter; }
            set { _minuteCounter = value; }
        }
        public DravaZo.Throttling.RateCounter DailyRate
        {
            get { return _dailyCounter; }
            set { _dailyCounter = value; }
        }

        #endregion
    }
}
