namespace DravaZo.Log {
    /// <summary>
    /// Log level
    /// </summary>
    public enum LogLevel {
        /// <summary>
        /// 只记录错误
        /// </summary>
        OnlyError = 0,

        /// <summary>
        /// 记录一般日志
        /// </summary>
        Normal = 1,

        /// <summary>
        /// 记录所有日志
        /// </summary>
        Full = 2,

        /// <summary>
        /// 记录所有日志
        /// </summary>
        FullDebug = 3,

        NONE = OnlyError
    }
}
