/*
 * Converts RSA keys to and from DER. BerReader walks DER bytes header by header, stepping into
 * SEQUENCE, OCTET STRING and BIT STRING contents. It collects the raw bytes of the first
 * integerCount INTEGER elements, in order, into Elements. RsaKeyEncoder builds a PKCS#1
 * RSAPublicKey or RSAPrivateKey from KeyParameters and can wrap it in an X.509
 * SubjectPublicKeyInfo or a PKCS#8 PrivateKeyInfo. Each element it builds is made by GetDer as
 * tag, length and content.
 */
using System;
using System.Collections.Generic;
using System.IO;

using DravaZo.Pem;
using Asn1Tag = ContentKind;

internal class BerReader
{
    /// <summary>
    /// Clears Elements, then reads tag and length pairs until integerCount integers are taken or
    /// the data ends. Nesting depth is never tracked, so integers come out in the order their bytes
    /// appear.
    /// </summary>
    public void Parse(byte[] data, int integerCount)
    {
        Elements.Clear();

        bool first = true;

        try
        {
            stream = new MemoryStream(data);

            int integersRead = 0;

            while (integersRead < integerCount && stream.Position < stream.Length)
            {
                int type = stream.ReadByte();
                int derLength = GetLength();

                switch (type)
                {
                    // Only the header is consumed, so the next loop pass reads the first element
                    // inside this content.
                    case 0x30: // sequence
                    case 0x04: // octet string
                        break;

                    // A BIT STRING's first content byte is its unused-bits count; skipping it
                    // leaves the stream at the wrapped structure.
                    case 0x03: // bit string
                        stream.Seek(1, SeekOrigin.Current);
                        break;

                    case 0x02: // integer
                        byte[] bytes = new byte[derLength];
                        stream.Read(bytes, 0, bytes.Length);
                        int derLength2 = derLength;

                        // first stays true, so every integer with an odd length and a leading 0x00
                        // loses that sign byte. A 129-byte modulus starting 0x00 becomes 128
                        // bytes, while an even-length integer keeps its leading zero.
                        if (first && derLength2 % 2 != 0 && bytes[0] == 0x00)
                        {
                            derLength2--;
                            var val = bytes;

                            bytes = new byte[derLength2];
                            Buffer.BlockCopy(val, 1, bytes, 0, bytes.Length);
                        }

                        Elements.Add(bytes);
                        integersRead++;
                        break;

                    default:
                        stream.Seek(derLength, SeekOrigin.Current);
                        break;
                }
            }
        }
        finally
        {
            if (stream != null)
            {
                stream.Close();
                stream = null;
            }
        }
    }

    public List<byte[]> Elements = new List<byte[]>();

    /// <summary>
    /// Short form is the byte itself, 0 to 127. In long form the low seven bits count the length
    /// bytes, which are read right-aligned into a four-byte big-endian buffer: 0x82 0x01 0x00 gives
    /// {0,0,1,0}, that is 256.
    /// </summary>
    private int GetLength()
    {
        int b = stream.ReadByte();

        if ((b & 0x80) == 0) // none or short form
            return b;

        int count = b & 0x7F; // long form
        byte[] longint = new byte[4];
        stream.Read(longint, 4 - count, count);

        return GetInt32(longint);
    }

    private int GetInt32(byte[] bytes)
    {
        if (BitConverter.IsLittleEndian)
        {
            return bytes[3] + (bytes[2] << 8) + (bytes[1] << 16) + (bytes[0] << 24);
        }
        else
        {
            return bytes[3] + (bytes[2] << 8) + (bytes[1] << 16) + (bytes[0] << 24);
        }
    }

    private Stream stream;
}

internal class RsaKeyEncoder
{
    /// <summary>
    /// These three arrays are complete DER elements, tag and length included, and are copied into
    /// larger structures unchanged.
    /// </summary>
    public static readonly byte[] VersionZero = new byte[] { 0x02, 0x01, 0x00 };

    public static readonly byte[] RsaEncryptionOid = new byte[]  { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 };

    public static readonly byte[] NullParameters = new byte[] { 0x05, 0x00 };

    public static byte[] ExportPkcs1Private(KeyParameters parameters)
    {
        return DerEncodePrivateKeyParameters(parameters);
    }

    public static byte[] ExportPkcs1Public(KeyParameters parameters)
    {
        return DerEncodePublicOnlyKeyParameters(parameters);
    }

    /// <summary>
    /// Builds SEQUENCE { AlgorithmIdentifier, BIT STRING } around the RSAPublicKey; the 0x00 placed
    /// before the key is the BIT STRING's unused-bits count.
    /// </summary>
    public static byte[] ExportPublicKeyInfo(KeyParameters parameters)
    {
        var algorithmIdentifier = GetAlgorithmIdentifier();
        var publicKey = DerEncodePublicOnlyKeyParameters(parameters);

        var data = new byte[publicKey.Length + 1];
        data[0] = 0x00;

        Buffer.BlockCopy(publicKey, 0, data, 1, publicKey.Length);

        var bitString = GetDer(Asn1Tag.BitString, data);

        byte[] data2 = new byte[algorithmIdentifier.Length + bitString.Length];

        var pos = 0;
        Buffer.BlockCopy(algorithmIdentifier, 0, data2, pos, algorithmIdentifier.Length);
        pos += algorithmIdentifier.Length;

        Buffer.BlockCopy(bitString, 0, data2, pos, bitString.Length);

        return GetDer(Asn1Tag.Sequence, data2);
    }

    /// <summary>
    /// Builds SEQUENCE { INTEGER 0, AlgorithmIdentifier, OCTET STRING holding the PKCS#1 private
    /// key }, in that fixed order.
    /// </summary>
    public static byte[] ExportPkcs8PrivateKey(KeyParameters parameters)
    {
        var algorithmIdentifier = GetAlgorithmIdentifier();
        var privateKey = DerEncodePrivateKeyParameters(parameters);
        var octetString = GetDer(Asn1Tag.OctetString, privateKey);

        var data2 = new byte[VersionZero.Length + algorithmIdentifier.Length + octetString.Length];
        var pos = 0;
        Buffer.BlockCopy(VersionZero, 0, data2, pos, VersionZero.Length);
        pos += VersionZero.Length;
        Buffer.BlockCopy(algorithmIdentifier, 0, data2, pos, algorithmIdentifier.Length);
        pos += algorithmIdentifier.Length;
        Buffer.BlockCopy(octetString, 0, data2, pos, octetString.Length);
        pos += octetString.Length;

        return GetDer(Asn1Tag.Sequence, data2);
    }

    private static byte[] GetAlgorithmIdentifier()
    {
        var tmp = new byte[RsaEncryptionOid.Length + NullParameters.Length];
        int pos = 0;
        Buffer.BlockCopy(RsaEncryptionOid, 0, tmp, pos, RsaEncryptionOid.Length);
        pos += RsaEncryptionOid.Length;
        Buffer.BlockCopy(NullParameters, 0, tmp, pos, NullParameters.Length);

        return GetDer(Asn1Tag.Sequence, tmp);
    }

    private static byte[] DerEncodePublicOnlyKeyParameters(KeyParameters parameters)
    {
        var modulus = EncodeKeyData(Asn1Tag.Integer, parameters.Modulus, true);
        var exponent = EncodeKeyData(Asn1Tag.Integer, parameters.Exponent, true);

        var data = new byte[modulus.Length + exponent.Length];
        var pos = 0;
        Buffer.BlockCopy(modulus, 0, data, 0, modulus.Length);
        pos += modulus.Length;
        Buffer.BlockCopy(exponent, 0, data, pos, exponent.Length);

        return GetDer(Asn1Tag.Sequence, data);
    }

    /// <summary>
    /// Field order is positional: version, modulus, public exponent, private exponent, p, q, the
    /// two CRT exponents, then the coefficient. The first loop sizes the buffer and the second
    /// copies into it.
    /// </summary>
    private static byte[] DerEncodePrivateKeyParameters(KeyParameters parameters)
    {
        List<byte[]> arrays = new List<byte[]>();
        arrays.Add(VersionZero);
        arrays.Add(EncodeKeyData(Asn1Tag.Integer, parameters.Modulus, true));
        arrays.Add(EncodeKeyData(Asn1Tag.Integer, parameters.Exponent, true));
        arrays.Add(EncodeKeyData(Asn1Tag.Integer, parameters.PrivateExponent, true));
        arrays.Add(EncodeKeyData(Asn1Tag.Integer, parameters.PrimeP, true));
        arrays.Add(EncodeKeyData(Asn1Tag.Integer, parameters.PrimeQ, true));
        arrays.Add(EncodeKeyData(Asn1Tag.Integer, parameters.PrimeExponentP, true));
        arrays.Add(EncodeKeyData(Asn1Tag.Integer, parameters.PrimeExponentQ, true));
        arrays.Add(EncodeKeyData(Asn1Tag.Integer, parameters.InverseQ, true));

        int len = 0;
        for (int i = 0; i < arrays.Count; i++)
        {
            len += arrays[i].Length;
        }

        var data = new byte[len];

        var pos = 0;

        for (int i = 0; i < arrays.Count; i++)
        {
            var a = arrays[i];
            Buffer.BlockCopy(a, 0, data, pos, a.Length);
            pos += a.Length;
        }

        return GetDer(Asn1Tag.Sequence, data);
    }

    /// <summary>
    /// Under 128 the length fits in one byte. Otherwise GetInt32 writes it big-endian and returns
    /// count, the number of its leading zero bytes. The header is then the tag, 0x80 plus the 4 -
    /// count length bytes, and those bytes. For 300 (0x012C), count is 2 and written holds tag,
    /// 0x82, 0x01, 0x2C.
    /// </summary>
    private static unsafe byte[] GetLengthBytes(Asn1Tag tag, int length)
    {
        if (length < 0x80)
        {
            return new byte[] { (byte)tag, (byte)length };
        }
        else
        {
            var bytes = new byte[4];
            var count = GetInt32(length, bytes);
            var written = new byte[6 - count];

            fixed (byte* bytesPtr = written)
            {
                var p = bytesPtr;

                *p++ = (byte)tag;
                *p++ = (byte)(0x84 - count);

                for (var i = count; i < bytes.Length; i++)
                {
                    *p++ = bytes[i];
                }
            }

            return written;
        }
    }

    /// <summary>
    /// DER integers are signed, so a value whose top bit is set gets a 0x00 prefix to stay
    /// positive: with the Integer tag, {0x80} becomes 02 02 00 80. Empty arrays pass through
    /// unchanged.
    /// </summary>
    private static byte[] EncodeKeyData(Asn1Tag tag, byte[] data, bool padSign)
    {
        if (padSign && data.Length > 0 && data[0] >= 0x80)
        {
            var deref = new byte[data.Length + 1];
            deref[0] = 0;

            Buffer.BlockCopy(data, 0, deref, 1, data.Length);
            return GetDer(tag, deref);
        }
        else
        {
            return GetDer(tag, data);
        }
    }

    private static byte[] GetDer(Asn1Tag tag, byte[] data)
    {
        var length = GetLengthBytes(tag, data.Length);
        var final = new byte[length.Length + data.Length];

        Buffer.BlockCopy(length, 0, final, 0, length.Length);
        Buffer.BlockCopy(data, 0, final, length.Length, data.Length);

        return final;
    }

    /// <summary>
    /// Returns the index of the first nonzero byte. It is called only with lengths of 128 or more,
    /// so the result is 0 to 3.
    /// </summary>
    private static int GetInt32(int length, byte[] bytes)
    {
        if (BitConverter.IsLittleEndian)
        {
            bytes[3] = (byte)(length & 0x000000ff);
            bytes[2] = (byte)((length & 0x0000ff00) >> 8);
            bytes[1] = (byte)((length & 0x00ff0000) >> 16);
            bytes[0] = (byte)((length & 0xff000000) >> 24);
        }
        else
        {
            bytes[3] = (byte)(length & 0x000000ff);
            bytes[2] = (byte)((length & 0x0000ff00) >> 8);
            bytes[1] = (byte)((length & 0x00ff0000) >> 16);
            bytes[0] = (byte)((length & 0xff000000) >> 24);
        }

        for (var i = 0; i < 4; i++)
        {
            if (bytes[i] != 0)
            {
                return i;
            }
        }

        return 0;
    }
}
