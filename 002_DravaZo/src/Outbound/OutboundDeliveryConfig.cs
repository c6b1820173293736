/*
 * Holds outbound settings as plain mutable objects: a connector's running, paused and status state
 * with its config, and delivery defaults for DSN reports, the postmaster name, expiry, delay
 * notice and retry spacing, none of which a property checks.
 */
using DravaZo.Mime;

namespace DravaZo.Outbound {
    /// <summary>
    /// Outbound connector status
    /// </summary>
    public class OutboundConnectorStatus {
        private bool isRunning;
        private bool isPaused;
        private OutboundConfig config;
        private string status;

        public bool IsRunning {
            get { return isRunning; }
            set { isRunning = value; }
        }
        public bool IsPaused {
            get { return isPaused; }
            set { isPaused = value; }
        }
        public OutboundConfig Config {
            get { return config; }
            set { config = value; }
        }
        public string Status {
            get { return status; }
            set { status = value; }
        }
    }
    /// <summary>
    /// Outbound delivery configuration
    /// </summary>
    public class OutboundDeliveryConfig {
        /// <summary>
        /// Defaults combine the Failure and Delay flags with bitwise OR, so both kinds of report
        /// are requested unless the value is replaced.
        /// </summary>
        private DsnTypeRequested defaultReports = DsnTypeRequested.Failure | DsnTypeRequested.Delay;
        private DsnFormatRequested defaultDsnFormat = DsnFormatRequested.Headers;
        private string postMaster = "PostMaster";
        /// <summary>
        /// 1440 minutes is 24 hours, while the delay notification default of 120 minutes is two
        /// hours.
        /// </summary>
        private int expirationMinutes = 1440;
        private int delayNotificationMinutes = 120;
        /// <summary>
        /// Four intervals by default, growing from 15 minutes to 240 minutes, which is 4 hours.
        /// </summary>
        private int[] retryIntervalMinutes = new int[] { 15, 30, 60, 240 };

        public DsnTypeRequested DefaultReports {
            get { return defaultReports; }
            set { defaultReports = value; }
        }
        public DsnFormatRequested DefaultDsnFormat {
            get { return defaultDsnFormat; }
            set { defaultDsnFormat = value; }
        }
        public string PostMaster {
            get { return postMaster; }
            set { postMaster = value; }
        }

        public int ExpirationMinutes {
            get { return expirationMinutes; }
            set { expirationMinutes = value; }
        }
        public int DelayNotificationMinutes {
            get { return delayNotificationMinutes; }
            set { delayNotificationMinutes = value; }
        }
        /// <summary>
        /// Retry intervals in Minutes
        /// </summary>
        public int[] RetryIntervalMinutes {
            // The getter and setter pass the array itself rather than a copy, so changing an
            // element through either one alters this configuration, and a null set is stored as
            // is.
            get { return retryIntervalMinutes; }
            set { retryIntervalMinutes = value; }
        }
    }
}
