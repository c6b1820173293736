namespace DravaZo.Outbound
{
    public static class OutboundProcessor
    {
        /// <summary>
        /// Reverse path of a message without sender (bounce).
        /// </summary>
        public const string UnknownSender = "<>";
    }
}
