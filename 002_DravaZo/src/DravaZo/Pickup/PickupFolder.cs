/*
 * Settings for one pickup folder, read from and written to the JSON configuration by
 * PickupController. The public constructor and setters let Json.NET fill it, and properties
 * missing from the JSON keep the field defaults below.
 */
namespace DravaZo.Pickup {
    public class PickupFolder {
        public string Path {
            get { return m_path; }
            set { m_path = value; }
        }

        public bool IsEnabled {
            get { return m_isEnabled; }
            set { m_isEnabled = value; }
        }

        public int MaxHeaderSize {
            get { return m_maxHeaderSize; }
            set {
                m_maxHeaderSize = value;
            }
        }

        public int MaxRecipientsPerMessage {
            get { return m_maxRecipientsPerMessage; }
            set {
                m_maxRecipientsPerMessage = value;
            }
        }

        public int MaxMessagesPerMinute {
            get { return m_maxMessagesPerMinute; }
            set {
                m_maxMessagesPerMinute = value;
            }
        }

        public string HeloDomain {
            get { return m_heloDomain; }
            set {
                m_heloDomain = value;
            }
        }

        public PickupFolder() { }

        /// <summary>
        /// Empty by default; CheckFolder rejects an empty path, so every configured entry needs
        /// one.
        /// </summary>
        private string m_path = string.Empty;

        /// <summary>
        /// New and loaded folders are watched unless this is set to false.
        /// </summary>
        private bool m_isEnabled = true;

        private int m_maxHeaderSize = 64;

        private int m_maxRecipientsPerMessage = 200;

        private int m_maxMessagesPerMinute = 100;

        private string m_heloDomain = string.Empty;
    }
}
