/*
 * Holds logging settings for the server and for inbound traffic, plus a per-file size limit and a
 * retention period in days, and can copy itself through ICloneable.
 */
using System;

namespace DravaZo.Log
{
    public class LogConfig : ICloneable
    {
        private LogLevel serverLevel = LogLevel.Normal;

        public LogLevel ServerLevel
        {
            get { return serverLevel; }
            set { serverLevel = value; }
        }

        /// <summary>
        /// No initializer, so this starts at default(LogLevel), unlike ServerLevel.
        /// </summary>
        private LogLevel inboundLevel;

        public LogLevel InboundLevel
        {
            get { return inboundLevel; }
            set { inboundLevel = value; }
        }

        private int maxSizePerLogFile = 2;

        public int MaxSizePerLogFile
        {
            get { return maxSizePerLogFile; }
            set { maxSizePerLogFile = value; }
        }

        private int expirationDays = 7;

        public int ExpirationDays
        {
            get { return expirationDays; }
            set { expirationDays = value; }
        }

        public LogConfig()
        {
        }

        /// <summary>
        /// MemberwiseClone copies each field into a new instance, so setting a property on the copy
        /// leaves the original unchanged.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
