namespace DravaZo.Outbound {
    /// <summary>
    /// Values follow declaration order, so AuthAuto is 0 and the default; reordering changes every
    /// number.
    /// </summary>
    public enum SmtpAuthType {
        /// <summary>
        /// Server will select the auth method.
        /// </summary>
        AuthAuto,

        AuthLogin,

        AuthPlain,

        /// <summary>
        /// Challenge-response Authentication Mechanism (MD5)
        /// </summary>
        AuthCRAM5,

        AuthNTLM,

        AuthMSN,

        /// <summary>
        /// OAuth 2.0
        /// </summary>
        XOAUTH2,
    }
}
