/// <summary>
/// The DKIM-Signature header field (RFC 6376), written without a trailing CRLF.
/// </summary>
internal class DkimSignatureHeader
{
    private string signedHeaders;

    public string Domain { get; set; }

    public string Selector { get; set; }

    public string Algorithm { get; set; }

    public string Canonicalization { get; set; }

    public string BodyHash { get; set; }

    /// <summary>
    /// h= list; the config's comma-separated form is written colon-separated.
    /// </summary>
    public string SignedHeaders
    {
        get { return signedHeaders; }
        set { signedHeaders = value.Replace(',', ':').Replace(" ", ""); }
    }

    public string SignatureValue { get; set; }

    public override string ToString()
    {
        return string.Format("DKIM-Signature: v=1; a={0}; c={1}; d={2}; s={3}; h={4}; bh={5}; b={6}",
            Algorithm, Canonicalization, Domain, Selector, SignedHeaders, BodyHash, SignatureValue);
    }
}
