namespace DravaZo.Pickup
{
    using System;

    /// <summary>
    ///     Represents a pickup folder.
    /// </summary>
    public class PickupFolder
    {
        private string m_Path = string.Empty;

        private bool m_IsEnabled = true;

        private int m_MaxHeaderSize = 64;

        private int m_MaxRecipientsPerMessage = 200;

        private int m_MaxMessagesPerMinute = 100;

        private string m_HeloDomain = string.Empty;

        /// <summary>
        ///     Gets or sets the path.
        /// </summary>
        /// <value>The path.</value>
        public string Path
        {
            get { return m_Path; }
            set
            {
                if (!string.IsNullOrEmpty(m_Path))
                {
                    throw new ArgumentException("创建完成的设备路径不可改变");
                }

                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("路径不可为空");
                }

                m_Path = value;
            }
        }

        /// <summary>
        ///     Gets or sets a value indicating whether this instance is enabled.
        /// </summary>
        /// <value>
        ///     <see langword="true"/> if this instance is enabled; otherwise, <see langword="false"/>.
        /// </value>
        public bool IsEnabled
        {
            get { return m_IsEnabled; }
            set { m_IsEnabled = value; }
        }

        /// <summary>
        ///     Gets or sets the max size of the header.
        /// </summary>
        /// <value>The maximum size of the header.</value>
        public int MaxHeaderSize
        {
            get { return m_MaxHeaderSize; }
            set { m_MaxHeaderSize = value; }
        }

        /// <summary>
        ///     Gets or sets the max recipients per message.
        /// </summary>
        /// <value>The maximum recipients per message.</value>
        public int MaxRecipientsPerMessage
        {
            get { return m_MaxRecipientsPerMessage; }
            set { m_MaxRecipientsPerMessage = value; }
        }

        /// <summary>
        ///     Gets or sets the max messages per minute.
        /// </summary>
        /// <value>The maximum messages per minute.</value>
        public int MaxMessagesPerMinute
        {
            get { return m_MaxMessagesPerMinute; }
            set { m_MaxMessagesPerMinute = value; }
        }

        /// <summary>
        ///     Gets or sets the helo domain.
        /// </summary>
        /// <value>The helo domain.</value>
        public string HeloDomain
        {
            get { return m_HeloDomain; }
            set { m_HeloDomain = value; }
        }
    }
}
