namespace DravaZo.Outbound
{
    /// <summary>
    /// Default delivery configuration for new local send connector.
    /// </summary>
    public class OutboundDeliveryConfig
    {
        /// <summary>
        /// Gets or sets default DSN types requested for new local send connector.
        /// </summary>
        public DravaZo.Mime.DsnTypeRequested DefaultReports {
            get { return this.defaultReports; }
            set { this.defaultReports = value; }
        }

        /// <summary>
        /// Gets or sets default DSN format requested for new local send connector.
        /// </summary>
        public DravaZo.Mime.DsnFormatRequested DefaultDsnFormat {
            get { return this.defaultDsnFormat; }
            set { this.defaultDsnFormat = value; }
        }

        /// <summary>
        /// Gets or sets postmaster e-mail address for new local send connector.
        /// </summary>
        public string PostMaster {
            get { return this.postMaster; }
            set { this.postMaster = value; }
        }

        /// <summary>
        /// Gets or sets message expiration interval in minutes for new local send connector.
        /// </summary>
        public int ExpirationMinutes {
            get { return this.expirationMinutes; }
            set { this.expirationMinutes = value; }
        }

        /// <summary>
        /// Gets or sets default delay notification interval for new local send connector.
        /// </summary>
        public int DelayNotificationMinutes {
            get { return this.delayNotificationMinutes; }
            set { this.delayNotificationMinutes = value; }
        }

        /// <summary>
        /// Gets or sets default retry interval for new local send connector.
        /// </summary>
        public int[] RetryIntervalMinutes {
            get { return this.retryIntervalMinutes; }
            set { this.retryIntervalMinutes = value; }
        }

        private DravaZo.Mime.DsnTypeRequested defaultReports = DravaZo.Mime.DsnTypeRequested.Failure | DravaZo
            .Mime.DsnTypeRequested.Delay;

        private DravaZo.Mime.DsnFormatRequested defaultDsnFormat = DravaZo.Mime.DsnFormatRequested.Headers;
        private string postMaster = "administrator@localhost";
        private int expirationMinutes = 1440;
        private int delayNotificationMinutes = 120;
        private int[] retryIntervalMinutes = new int[] { 15, 30, 60, 240 };
    }
}
