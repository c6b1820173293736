namespace DravaZo.Outbound {
    /// <summary>
    /// Implicit values run 0 to 3 in declaration order, so Auto is the default; reordering shifts
    /// each member's number.
    /// </summary>
    public enum SslOptionType {
        /// <summary>
        ///  Server will use TLS if available, auto connection port selected.
        /// </summary>
        Auto,

        /// <summary>
        ///  Server will use explicit TLS. Explicit TLS uses normal connection port which it will connect and then will negotiate TLS by issuing STARTTLS command. 
        /// </summary>
        Tls,

        /// <summary>
        ///  Server will use implicit SSL. Implicit SSL uses separate port just for SSL communication.
        /// </summary>
        ImplicitSsl,

        /// <summary>
        /// TLS is not available.
        /// </summary>
        Plain
    }
}
