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

        /// <summary>
        /// Relay for anonymous clients after authentication
        /// </summary>
        RelayToAnonymousAuth = 8,

        /// <summary>
        /// Relay for external anonymous clients over TLS
        /// </summary>
        ExternalRelayToAnonymousTls = 16,

        /// <summary>
        /// Anonymous and basic authentication
        /// </summary>
        Standard = Anonymous | BasicAuth,
    }
}
