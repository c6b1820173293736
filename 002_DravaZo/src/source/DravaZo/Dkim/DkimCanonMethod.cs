namespace DravaZo.Dkim {
    /// <summary>
    /// Dkim canonicalization method
    /// </summary>
    public enum DkimCanonMethod {
        Nofws,

        Simple,
    }
}
