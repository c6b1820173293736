namespace DravaZo.Outbound
{
    /// <summary>
    /// The definition of status of outbound.
    /// </summary>
    public class OutboundConnectorStatus
    {
        /// <summary>
        /// Gets or sets a value indicating whether the outbound is running.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                return _isRunning;
            }
            set
            {
                _isRunning = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the outbound is paused.
        /// </summary>
        public bool IsPaused
        {
            get
            {
                return _isPaused;
            }
            set
            {
                _isPaused = value;
            }
        }

        /// <summary>
        /// Gets or sets the configuration of the outbound that this status
        /// represents.
        /// </summary>
        public OutboundConfig Config
        {
            get
            {
                return _config;
            }
            set
            {
                _config = value;
            }
        }

        /// <summary>
        /// Gets or sets the status text.
        /// </summary>
        public string Status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
            }
        }

        private bool _isRunning;
        private bool _isPaused;
        private OutboundConfig _config;
        private string _status;
    }
}
