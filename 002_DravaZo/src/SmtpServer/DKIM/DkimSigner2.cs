using System.IO;
using System.Security.Cryptography;
using System;
using System.Threading.Tasks;
using DravaZo.Dkim;
using DravaZo.Mime;

internal class DkimSigner2
{
    public static async Task SignMailItemAsync(DkimConfig config, MailItem mailItem)
    {
        Stream mimeStream = mailItem.GetMimeReadStream();

        try
        {

            LineReader reader = new LineReader(mimeStream);

            HeaderCollection headers = await ReadHeadersAsync(reader);

            HeaderField message_id = headers.GetField((ByteBuffer)"Message-ID"); //automatically added header like this: Message-ID: <123123123123123123123123123123123>.SMTPIN_ADDED_MISSING
            bool prepend_added_missing = false;
            if (message_id != null && message_id.ToString().EndsWith(".SMTPIN_ADDED_MISSING>"))
                prepend_added_missing = true;//"Message-ID" will be automatically added by smtpd if missing

            string body_hash = await DkimSigner.ComputeBodyHashAsync(reader, config.IsSignPartOfMessage, config.RsaHashAlgorithm, config.CanonAlgorithm);

            mimeStream.Close();

            var dkim_value = new DkimSignatureHeader
            {
                Domain = config.Domain,
                Selector = config.Selector,
                Algorithm = config.RsaHashAlgorithm == DkimHashAlgorithm.Sha1 ? "rsa-sha1" : "rsa-sha256",
                Canonicalization = config.CanonAlgorithm == DkimCanonMethod.Simple ? "simple/simple" : "relaxed/relaxed",
                BodyHash = body_hash,
                SignedHeaders = RemoveMessageIdHeader(config.SignedHeaders, prepend_added_missing)
            };

            ByteBuffer signing_input = DkimSigner.BuildSignature(dkim_value, headers);
            dkim_value.SignatureValue = SignData(config.RsaHashAlgorithm, config.PrivateKey, signing_input.Bytes, 0, signing_input.Length);

            mailItem.DkimSignature = dkim_value.ToString();

        }
        finally
        {
            if (mimeStream != null) mimeStream.Dispose();
        }

    }

    private static string RemoveMessageIdHeader(string signedHeaders, bool removeMessageId)
    {
        if (!removeMessageId)
            return signedHeaders;

        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        string[] parts = signedHeaders.Split(":, ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        bool has_message_id = false;

        for (int i = 0; i < parts.Length; i++)
        {
            string p = parts[i];
            if (string.Compare(p, "Message-ID", true) == 0)
            {
                has_message_id = true;
                continue;
            }
            sb.Append(p);
            sb.Append(':');
        }

        if (!has_message_id)
            return signedHeaders;

        if (sb.Length > 0 && sb[sb.Length - 1] == ':')
            return sb.ToString(0, sb.Length - 1);
        return sb.ToString();
    }

    public static async Task SignTestFileAsync(DkimConfig config, string path)
    {

        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
        {

                LineReader reader = new LineReader(fs);

                HeaderCollection headers = await ReadHeadersAsync(reader);

                string body_hash = await DkimSigner.ComputeBodyHashAsync(reader, config.IsSignPartOfMessage, config.RsaHashAlgorithm, config.CanonAlgorithm);

                var dkim_value = new DkimSignatureHeader { Domain = config.Domain, Selector = config.Selector, Algorithm = config.RsaHashAlgorithm == DkimHashAlgorithm.Sha1 ? "rsa-sha1" : "rsa-sha256", Canonicalization = config.CanonAlgorithm == DkimCanonMethod.Simple ? "simple/simple" : "relaxed/relaxed", BodyHash = body_hash, SignedHeaders = config.SignedHeaders };

                ByteBuffer signing_input = DkimSigner.BuildSignature(dkim_value, headers);

                Console.WriteLine(signing_input);

                dkim_value.SignatureValue = SignData(config.RsaHashAlgorithm, config.PrivateKey, signing_input.Bytes, 0, signing_input.Length);

                Console.WriteLine(dkim_value.ToString());


        }

    }


    private static RSAParameters ParsePrivateKey(string privateKey)
    {
        RsaKey key = RsaKeyFormat.ParsePem(privateKey);

        return new RSAParameters
        {
            Modulus = key.Modulus,
            Exponent = key.Exponent,
            D = key.PrivateExponent,
            P = key.Prime1,
            Q = key.Prime2,
            DP = key.Exponent1,
            DQ = key.Exponent2,
            InverseQ = key.Coefficient,
        };
    }

    private static string SignData(DkimHashAlgorithm hashAlgorithm, string privateKey, byte[] data, int offset, int count)
    {
        using RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
        using HashAlgorithm hash = hashAlgorithm == DkimHashAlgorithm.Sha256 ? SHA256.Create() : SHA1.Create();
        rsa.ImportParameters(ParsePrivateKey(privateKey));
        return Convert.ToBase64String(rsa.SignData(data, offset, count, hash));
    }

    private static async Task<HeaderCollection> ReadHeadersAsync(LineReader reader)
    {
        HeaderCollection headers = new HeaderCollection();
        ByteBuffer line = null;
        HeaderParser parser = new HeaderParser();

        while ((line = await reader.ReadLineAsync()) != null)
        {
            if (ByteBuffer.IsLineBreak(line))
                break;
            else if (parser.Length > 0)//not first header
            {
                if (line[0] == 32 || line[0] == 9)//continuation header
                {
                    parser.Write(line);
                    continue;
                }
            }

            if (parser.Length > 0)//not first header
            {
                headers.Add(new HeaderField(parser.ToByteString()));
                parser.Reset();
            }

            parser.Write(line);
        }

        if (parser.Length > 0)//last header, is same mimeheader ending as before, not dependent if there are more data in stream or not.
            headers.Add(new HeaderField(parser.ToByteString()));

        return headers;
    }

    internal static bool ReadHeaders(LineReader reader, out HeaderCollection headers)
    {
        headers = new HeaderCollection();

        HeaderParser parser = new HeaderParser();

        ByteBuffer line;

        while ((line = reader.ReadLine()) != null)
        {
            if (ByteBuffer.IsLineBreak(line))
                break;
            else if (parser.Length > 0)//not first header
            {
                if (line[0] == 32 || line[0] == 9)//continuation header
                {
                    parser.Write(line);
                    continue;
                }
            }

            if (parser.Length > 0)//not first header
            {
                headers.Add(new HeaderField(parser.ToByteString()));
                parser.Reset();
            }

            parser.Write(line);
        }

        if (parser.Length > 0)//last header, is same mimeheader ending as before, not dependent if there are more data in stream or not.
            headers.Add(new HeaderField(parser.ToByteString()));

        return true;
    }
}

internal class BodyHasher
{
    HashAlgorithm m_hash;

    private const int BufferSize = 8192;

    byte[] m_inBuffer = new byte[BufferSize];
    private int m_inBufferFree = BufferSize;

    private int m_inBufferCount = 0;

    private byte[] m_hashVal;

    bool m_useSHA256 = true;

    /// <SUMMARY>
    /// Private constructor
    /// </SUMMARY>
    private BodyHasher(bool sha256 = true)
    {
        m_useSHA256 = sha256;

        if (sha256)
            m_hash = SHA256.Create();
        else
            m_hash = SHA1.Create();
    }

    public static BodyHasher Create(bool sha256 = true)
    {
        return new BodyHasher(sha256);
    }

    public int Write(byte[] data, int offset, int count)
    {
        if (data == null || count == 0)
            return 0;

        if (m_inBufferFree >= count)
        {
            Buffer.BlockCopy(data, offset, m_inBuffer, m_inBufferCount, count);

            m_inBufferCount += count;
            m_inBufferFree -= count;

            return count;
        }

        if (m_inBufferCount > 0)
        {
            byte last_byte = m_inBuffer[m_inBufferCount - 1];

            m_hash.TransformBlock(m_inBuffer, 0, m_inBufferCount - 1, null, 0);

            m_inBufferCount = 0;

            m_inBuffer[m_inBufferCount++] = last_byte;

            m_inBufferFree = m_inBuffer.Length - m_inBufferCount;
        }


        if (m_inBufferFree < count)
        {
            if (m_inBufferCount > 0)
            {
                m_hash.TransformBlock(m_inBuffer, 0, m_inBufferCount, null, 0);
                m_inBufferCount = 0;
                m_inBufferFree = m_inBuffer.Length - m_inBufferCount;
            }

            byte last_byte = data[offset + count - 1];

            m_hash.TransformBlock(data, offset, count - 1, null, 0);

            m_inBufferCount = 0;

            m_inBuffer[m_inBufferCount++] = last_byte;

            m_inBufferFree = m_inBuffer.Length - m_inBufferCount;

            return count;
        }

        Buffer.BlockCopy(data, offset, m_inBuffer, m_inBufferCount, count);

        m_inBufferCount += count;
        m_inBufferFree -= count;

        return count;
    }

    public void Finish()
    {
        m_hash.TransformFinalBlock(m_inBuffer, 0, m_inBufferCount);

        m_hashVal = m_hash.Hash;

        m_hash.Dispose();

        m_inBufferCount = 0;
        m_inBufferFree = m_inBuffer.Length;
    }

    public void FinishWith(byte[] data, int offset, int count)
    {
        if (data == null || count == 0)
        {
            Finish();
            return;
        }

        if (m_inBufferFree >= count)
        {
            Buffer.BlockCopy(data, offset, m_inBuffer, m_inBufferCount, count);

            m_inBufferCount += count;
            m_inBufferFree -= count;

            m_hash.TransformFinalBlock(m_inBuffer, 0, m_inBufferCount);
        }
        else
        {
            if (m_inBufferCount > 0)
                m_hash.TransformBlock(m_inBuffer, 0, m_inBufferCount, null, 0);

            m_hash.TransformFinalBlock(data, offset, count);
        }

        m_hashVal = m_hash.Hash;

        m_hash.Dispose();

        m_inBufferCount = 0;
        m_inBufferFree = m_inBuffer.Length;
    }

    public byte[] ComputeHash(byte[] data, int offset, int count)
    {
        if (m_useSHA256)
            return SHA256.Create().ComputeHash(data, offset, count);
        else
            return SHA1.Create().ComputeHash(data, offset, count);
    }

    public byte[] Hash
    {
        get
        {
            return m_hashVal;
        }
    }
}
