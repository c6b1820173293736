namespace DravaZo.Mime {
    /// <summary>
    /// Represents the mode of this stream.
    /// </summary>
    public enum EncoderStreamAccess : byte {
        Read,

        Write
    }
}
