namespace DravaZo.Log
{
    /// <summary>
    /// Represent journal config.
    /// </summary>
    public class JournalConfig
    {
        /// <summary>
        /// Gets or sets wether to use local time in journal files names.
        /// </summary>
        public bool UseLocalTime {
            get { return this.useLocalTime; }
            set { this.useLocalTime = value; }
        }

        /// <summary>
        /// Gets or sets whether to journal dropped messages.
        /// </summary>
        public bool EnableMessageDroppedJournal {
            get { return this.enableMessageDroppedJournal; }
            set { this.enableMessageDroppedJournal = value; }
        }

        /// <summary>
        /// Gets or sets whether to journal sent messages.
        /// </summary>
        public bool EnableMessageSentJournal {
            get { return this.enableMessageSentJournal; }
            set { this.enableMessageSentJournal = value; }
        }

        /// <summary>
        /// Gets or sets whether to journal failed messages.
        /// </summary>
        public bool EnableMessageFailedJournal {
            get { return this.enableMessageFailedJournal; }
            set { this.enableMessageFailedJournal = value; }
        }

        /// <summary>
        /// Gets or sets whether to include message subject in each journal record.
        /// </summary>
        public bool EnableSubjectInJournal {
            get { return this.enableSubjectInJournal; }
            set { this.enableSubjectInJournal = value; }
        }

        /// <summary>
        /// Gets or sets maximum field value length, exceeded text will be truncated.
        /// </summary>
        public int MaxFieldValueLength {
            get { return this.maxFieldValueLength; }
            set { this.maxFieldValueLength = value; }
        }

        /// <summary>
        /// Gets or sets merge expiration interval in hours.
        /// </summary>
        public int ExpirationHours {
            get { return this.expirationHours; }
            set { this.expirationHours = value; }
        }

        /// <summary>
        /// Gets or sets header 1.
        /// </summary>
        public string Header1 {
            get { return this.header1; }
            set { this.header1 = value; }
        }

        /// <summary>
        /// Gets or sets header 2.
        /// </summary>
        public string Header2 {
            get { return this.header2; }
            set { this.header2 = value; }
        }

        /// <summary>
        /// Gets or sets header 3.
        /// </summary>
        public string Header3 {
            get { return this.header3; }
            set { this.header3 = value; }
        }

        private bool useLocalTime = true;
        private bool enableMessageDroppedJournal = true;
        private bool enableMessageSentJournal = true;
        private bool enableMessageFailedJournal = true;
        private bool enableSubjectInJournal;
        private int maxFieldValueLength = 512;
        private int expirationHours = 72;
        private string header1 = string.Empty;
        private string header2 = string.Empty;
        private string header3 = string.Empty;
    }
}
