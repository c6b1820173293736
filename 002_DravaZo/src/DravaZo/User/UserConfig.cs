/*
 * Holds one user's account settings, sending limits, sent-message counters, timestamps and rate
 * counters. The user name can be set only once, and only to a non-empty value. Every other
 * property is freely settable, and the numeric limits start at zero.
 */
using DravaZo.Throttling;
using System;

namespace DravaZo.User
{
    public class UserConfig
    {
        private string user = string.Empty;

        public string User
        {
            get
            {
                return user;
            }
            set
            {
                // The check is against the stored field, so the first assignment succeeds and any
                // later one throws, even when the new value is the same.
                if (!string.IsNullOrEmpty(user))
                {
                    throw new ArgumentException("User name cannot be changed!");
                }

                // This runs after the write-once check, so assigning to an already-named user
                // reports "cannot be changed" before the value is looked at.
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("User name cannot be empty!");
                }

                user = value;
            }
        }

        public string Password { get; set; } = string.Empty;
        public bool IsEnabled { get; set; } = true;
        public string[] SendAs { get; set; } = new string[] { "_self", "*" };

        public long MaxMessageSize { get; set; }
        public long MaxHeaderSize { get; set; }
        public long MaxRecipientsPerMessage { get; set; }
        public long MaxMessagesPerConnection { get; set; }
        public long MaxConnections { get; set; }
        public long MaxMessagesPerMinute { get; set; }
        public long MaxMessagesPerDay { get; set; }
        public long MessageSent { get; set; }

        /// <summary>
        /// Both stay at DateTime.MinValue until some caller assigns them.
        /// </summary>
        public DateTime FirstMessageSent { get; set; } = DateTime.MinValue;
        public DateTime LastMessageSent { get; set; } = DateTime.MinValue;
        /// <summary>
        /// These three are taken in UTC when the object is constructed.
        /// </summary>
        public DateTime CreatedTime { get; set; } = DateTime.UtcNow;
        public DateTime LastModified { get; set; } = DateTime.UtcNow;
        public DateTime LastLogon { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// The rate counters are not created here and stay null until assigned.
        /// </summary>
        public RateCounter MinuteRate { get; set; }
        public RateCounter DailyRate { get; set; }
    }
}
