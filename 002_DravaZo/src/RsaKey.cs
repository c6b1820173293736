using System.Security.Cryptography;

/// <summary>
/// Holds RSA integers as unsigned big-endian byte arrays, the layout RSAParameters uses.
/// HasPrivateKey is set true only by GenerateKey and the private-key parsers.
/// </summary>
internal class RsaKey
{
    byte[] modulus;
    byte[] exponent;
    byte[] privateExponent;
    byte[] prime1;
    byte[] prime2;
    byte[] exponent1;
    byte[] exponent2;
    byte[] coefficient;
    bool hasPrivateKey;
    public byte[] Modulus
    {
        get { return modulus; }
        set { modulus = value; }
    }

    public byte[] Exponent
    {
        get { return exponent; }
        set { exponent = value; }
    }

    public byte[] PrivateExponent
    {
        get { return privateExponent; }
        set { privateExponent = value; }
    }

    public byte[] Prime1
    {
        get { return prime1; }
        set { prime1 = value; }
    }

    public byte[] Prime2
    {
        get { return prime2; }
        set { prime2 = value; }
    }

    public byte[] Exponent1
    {
        get { return exponent1; }
        set { exponent1 = value; }
    }

    public byte[] Exponent2
    {
        get { return exponent2; }
        set { exponent2 = value; }
    }

    public byte[] Coefficient
    {
        get { return coefficient; }
        set { coefficient = value; }
    }

    public bool HasPrivateKey
    {
        get { return hasPrivateKey; }
        set { hasPrivateKey = value; }
    }

    /// <param name="size">Key Size.</param>
    public static RsaKey GenerateKey(int size)
    {
        // size is in bits. Passing true to ExportParameters includes the private parameters.
        using var csp = new RSACryptoServiceProvider(size);
        var p = csp.ExportParameters(true);

        return new RsaKey
        {
            Modulus = p.Modulus,
            Exponent = p.Exponent,
            PrivateExponent = p.D,
            Prime1 = p.P,
            Prime2 = p.Q,
            Exponent1 = p.DP,
            Exponent2 = p.DQ,
            Coefficient = p.InverseQ,
            HasPrivateKey = true
        };
    }
}
