namespace DravaZo.Mime {
    /// <summary>
    /// Represents the priority of this message.
    /// </summary>
    public enum DeliveryPriority {
        High,

        Normal,

        Low,

        None = 3
    }
}
