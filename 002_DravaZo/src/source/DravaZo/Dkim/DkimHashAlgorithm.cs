namespace DravaZo.Dkim {
    /// <summary>
    /// Dkim hash method
    /// </summary>
    public enum DkimHashAlgorithm {
        Sha1,

        Sha256,
    }
}
