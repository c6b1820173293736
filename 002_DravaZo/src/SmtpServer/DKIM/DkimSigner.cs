using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DravaZo.Dkim;
using DravaZo.Mime;

/// <summary>
/// RFC 6376 body hash (bh=) and signing input (canonicalized h= headers plus the DKIM-Signature header with empty b=).
/// </summary>
internal static class DkimSigner
{
    public static async Task<string> ComputeBodyHashAsync(LineReader reader, bool isSignPartOfMessage, DkimHashAlgorithm hashAlgorithm, DkimCanonMethod canonMethod)
    {
        bool relaxed = canonMethod != DkimCanonMethod.Simple;
        BodyHasher hasher = BodyHasher.Create(hashAlgorithm == DkimHashAlgorithm.Sha256);
        int emptyLines = 0;
        bool hasBody = false;
        ByteBuffer line;

        while ((line = await reader.ReadLineAsync()) != null)
        {
            string text = line.Decode(Encoding.Latin1).TrimEnd('\n').TrimEnd('\r');
            if (relaxed)
                text = Regex.Replace(text, "[ \t]+", " ").TrimEnd(' ');

            if (text.Length == 0)
            {
                emptyLines++;//trailing empty lines are not hashed
                continue;
            }

            for (; emptyLines > 0; emptyLines--)
                Write(hasher, "\r\n");
            Write(hasher, text + "\r\n");
            hasBody = true;
        }

        if (!hasBody && !relaxed)
            Write(hasher, "\r\n");

        hasher.Finish();
        return Convert.ToBase64String(hasher.Hash);
    }

    public static ByteBuffer BuildSignature(DkimSignatureHeader signature, HeaderCollection headers)
    {
        bool relaxed = !signature.Canonicalization.StartsWith("simple");
        List<string> fields = new List<string>();

        foreach (string l in headers.ToBuffer(false).Decode(Encoding.Latin1).Split('\n'))
        {
            string text = l.TrimEnd('\r');
            if (text.Length == 0)
                break;
            if ((text[0] == ' ' || text[0] == '\t') && fields.Count > 0)
                fields[fields.Count - 1] += "\r\n" + text;
            else
                fields.Add(text);
        }

        StringBuilder sb = new StringBuilder();
        foreach (string name in signature.SignedHeaders.Split(':'))
        {
            //several instances of a name are signed from the bottom up
            int index = fields.FindLastIndex(f => f != null && f.IndexOf(':') > 0 && string.Compare(f.Substring(0, f.IndexOf(':')).TrimEnd(' ', '\t'), name, true) == 0);
            if (index == -1)
                continue;
            sb.Append(Canonicalize(fields[index], relaxed)).Append("\r\n");
            fields[index] = null;
        }
        sb.Append(Canonicalize(signature.ToString(), relaxed));

        return new ByteBuffer(Encoding.Latin1.GetBytes(sb.ToString()));
    }

    private static string Canonicalize(string field, bool relaxed)
    {
        if (!relaxed)
            return field;

        int colon = field.IndexOf(':');
        string value = Regex.Replace(field.Substring(colon + 1).Replace("\r\n", ""), "[ \t]+", " ").Trim(' ');
        return field.Substring(0, colon).TrimEnd(' ', '\t').ToLowerInvariant() + ":" + value;
    }

    private static void Write(BodyHasher hasher, string text)
    {
        byte[] data = Encoding.Latin1.GetBytes(text);
        hasher.Write(data, 0, data.Length);
    }
}
