using System;
using System.Text;

/// <summary>
/// Base64 helper over System.Convert, working on byte ranges.
/// </summary>
internal static class Base64Encoder
{
    /// <summary>
    /// Decodes base64 text (line breaks and blanks allowed).
    /// </summary>
    public static byte[] Decode(byte[] data, int offset, int count)
    {
        return Convert.FromBase64String(Encoding.ASCII.GetString(data, offset, count));
    }

    /// <summary>
    /// Encodes data; with lineBreaks a CRLF follows every lineLength characters.
    /// </summary>
    public static ByteBuffer Encode(byte[] data, int offset, int count, bool lineBreaks, int lineLength)
    {
        string text = Convert.ToBase64String(data, offset, count);
        if (lineBreaks)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i += lineLength)
            {
                sb.Append(text, i, Math.Min(lineLength, text.Length - i)).Append("\r\n");
            }
            text = sb.ToString();
        }
        return new ByteBuffer(text, Encoding.ASCII);
    }
}
