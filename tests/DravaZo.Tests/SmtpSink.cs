using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// A receiving SMTP server on 127.0.0.1 for delivery tests: records each message it accepts.
/// </summary>
sealed class SmtpSink : IDisposable
{
    public sealed class Message
    {
        public string From;
        public List<string> To = new List<string>();
        public string Data;
        public bool Tls;
        public string User;
    }

    private readonly TcpListener _listener;

    public int Port { get; }
    public ConcurrentQueue<Message> Messages { get; } = new ConcurrentQueue<Message>();

    /// <summary>Reply to RCPT TO by recipient address.</summary>
    public Func<string, string> RcptReply { get; set; } = address => "250 OK";

    /// <summary>When set, STARTTLS is offered with this certificate.</summary>
    public X509Certificate2 Certificate { get; set; }

    /// <summary>With a certificate: TLS from the first byte (implicit TLS) instead of STARTTLS.</summary>
    public bool ImplicitTls { get; set; }

    /// <summary>When set, AUTH LOGIN/PLAIN is offered and required for MAIL.</summary>
    public string User { get; set; }
    public string Password { get; set; }

    public SmtpSink(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        Task.Run(AcceptLoop);
    }

    /// <summary>
    /// A self-signed certificate for localhost.
    /// </summary>
    public static X509Certificate2 CreateCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
    }

    private async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    private void Serve(TcpClient client)
    {
        using (client)
        {
            try { Converse(client.GetStream()); }
            catch (IOException) { }
        }
    }

    private void Converse(Stream stream)
    {
        bool tls = false;
        if (ImplicitTls)
            stream = Secure(stream, out tls);
        var reader = new StreamReader(stream, Encoding.ASCII);
        string user = null;
        Message current = null;
        Write(stream, "220 sink.test ESMTP");
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            string verb = line.Split(' ')[0].ToUpperInvariant();
            switch (verb)
            {
                case "EHLO":
                case "HELO":
                    var ehlo = new StringBuilder("250-sink.test\r\n");
                    if (Certificate != null && !tls) ehlo.Append("250-STARTTLS\r\n");
                    if (User != null) ehlo.Append("250-AUTH LOGIN PLAIN\r\n");
                    ehlo.Append("250 8BITMIME");
                    Write(stream, ehlo.ToString());
                    break;
                case "STARTTLS":
                    Write(stream, "220 ready");
                    stream = Secure(stream, out tls);
                    reader = new StreamReader(stream, Encoding.ASCII);
                    break;
                case "AUTH":
                    string[] parts = line.Split(' ');
                    string name, password;
                    if (parts[1].ToUpperInvariant() == "PLAIN")
                    {
                        string plain = parts.Length > 2 ? parts[2] : Ask(stream, reader, "334 ");
                        string[] fields = Encoding.UTF8.GetString(Convert.FromBase64String(plain)).Split('\0');
                        name = fields[1];
                        password = fields[2];
                    }
                    else
                    {
                        name = Encoding.UTF8.GetString(Convert.FromBase64String(Ask(stream, reader, "334 VXNlcm5hbWU6")));
                        password = Encoding.UTF8.GetString(Convert.FromBase64String(Ask(stream, reader, "334 UGFzc3dvcmQ6")));
                    }
                    if (name == User && password == Password)
                    {
                        user = name;
                        Write(stream, "235 2.7.0 Authentication successful");
                    }
                    else
                    {
                        Write(stream, "535 5.7.8 Authentication credentials invalid");
                    }
                    break;
                case "MAIL":
                    if (User != null && user == null)
                    {
                        Write(stream, "530 5.7.0 Authentication required");
                        break;
                    }
                    current = new Message { From = Address(line), Tls = tls, User = user };
                    Write(stream, "250 OK");
                    break;
                case "RCPT":
                    string reply = RcptReply(Address(line));
                    if (reply.StartsWith("2")) current.To.Add(Address(line));
                    Write(stream, reply);
                    break;
                case "DATA":
                    Write(stream, "354 go ahead");
                    var data = new StringBuilder();
                    while ((line = reader.ReadLine()) != null && line != ".")
                        data.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
                    if (line == null)
                        return;
                    current.Data = data.ToString();
                    Messages.Enqueue(current);
                    Write(stream, "250 OK queued");
                    break;
                case "QUIT":
                    Write(stream, "221 bye");
                    return;
                default:
                    Write(stream, "250 OK");
                    break;
            }
        }
    }

    private Stream Secure(Stream stream, out bool tls)
    {
        var ssl = new SslStream(stream, false);
        ssl.AuthenticateAsServer(Certificate);
        tls = true;
        return ssl;
    }

    private static string Ask(Stream stream, StreamReader reader, string prompt)
    {
        Write(stream, prompt);
        return reader.ReadLine();
    }

    private static string Address(string line)
    {
        int start = line.IndexOf('<');
        int end = line.IndexOf('>', start + 1);
        return line.Substring(start + 1, end - start - 1);
    }

    private static void Write(Stream stream, string text)
    {
        byte[] data = Encoding.ASCII.GetBytes(text + "\r\n");
        stream.Write(data, 0, data.Length);
        stream.Flush();
    }

    public void Dispose() => _listener.Stop();
}
