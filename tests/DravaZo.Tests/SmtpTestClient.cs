using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// A plain SMTP client over a real socket on 127.0.0.1: sends lines, reads (multi-line) replies.
/// </summary>
sealed class SmtpTestClient : IDisposable
{
    private readonly TcpClient _tcp;
    private Stream _stream;
    private StreamReader _reader;

    public string Banner { get; }

    public SmtpTestClient(int port, bool implicitTls = false)
    {
        _tcp = new TcpClient("127.0.0.1", port);
        _stream = _tcp.GetStream();
        if (implicitTls)
            Secure();
        _reader = new StreamReader(_stream, Encoding.ASCII);
        Banner = ReadReply();
    }

    public string Send(string line)
    {
        byte[] data = Encoding.ASCII.GetBytes(line + "\r\n");
        _stream.Write(data, 0, data.Length);
        _stream.Flush();
        return ReadReply();
    }

    public string ReadReply()
    {
        var reply = new StringBuilder();
        string line;
        do
        {
            line = _reader.ReadLine();
            if (line == null)
                return reply.Length == 0 ? null : reply.ToString();
            reply.AppendLine(line);
        }
        while (line.Length > 3 && line[3] == '-');
        return reply.ToString();
    }

    /// <summary>
    /// STARTTLS, then TLS with any server certificate.
    /// </summary>
    public string StartTls()
    {
        string reply = Send("STARTTLS");
        if (reply.StartsWith("220"))
        {
            Secure();
            _reader = new StreamReader(_stream, Encoding.ASCII);
        }
        return reply;
    }

    /// <summary>
    /// EHLO, MAIL, RCPT..., DATA with the message; returns the reply to the final dot.
    /// </summary>
    public string SendMail(string from, string[] to, string message)
    {
        Send("EHLO client.test");
        Send("MAIL FROM:<" + from + ">");
        foreach (string rcpt in to)
            Send("RCPT TO:<" + rcpt + ">");
        Send("DATA");
        return Send(message.TrimEnd('\r', '\n') + "\r\n.");
    }

    public static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    private void Secure()
    {
        var ssl = new SslStream(_stream, false, (s, c, ch, e) => true);
        ssl.AuthenticateAsClient("localhost");
        _stream = ssl;
    }

    public void Dispose() => _tcp.Dispose();
}
