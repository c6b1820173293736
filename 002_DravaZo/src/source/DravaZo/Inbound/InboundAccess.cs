namespace DravaZo.Inbound {
    /// <summary>
    /// Access Authentication mask
    /// </summary>
    public enum InboundAccess {
        /// <summary>
        /// Anonymous
        /// </summary>
        Anonymous = 1,

        // flag enum
        /// <summary>
        /// BasicAuth
        /// </summary>
        BasicAuth = 2,

        /// <summary>
        /// BasicAuth with StartTls
        /// </summary>
        BasicAuthRequireTLS = 4,
    }
}
