/*
 * Runs one inbound SMTP conversation over an accepted socket, from optional implicit TLS through
 * banner, command loop and teardown. RunSessionAsync drives ProcessCommandsAsync, which reads one
 * line, parses it and dispatches to a handler; a true result keeps the loop going and false ends
 * the session. The handlers share the session fields: helloReceived gates MAIL FROM, a non-empty
 * return path gates RCPT TO, and at least one recipient gates DATA. The current MailItem gathers
 * the envelope and is replaced after each finished message or RSET, keeping the client domain and
 * endpoint. Every reply passes through SendResponseAsync, which also logs it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using DravaZo.Extension;
using DravaZo.Inbound;
using DravaZo.Mime;

internal partial class SmtpSession
{
    private bool isImplicitTls;

    public bool IsImplicitTls
    {
        get { return isImplicitTls; }
        private set { isImplicitTls = value; }
    }

    private string certificateThumbprint = string.Empty;
    /// <summary>
    /// Set either by implicit TLS at session start or by a successful STARTTLS; once set, STARTTLS
    /// is refused and no longer listed in the EHLO reply.
    /// </summary>
    private bool tlsEstablished;
    private TcpConnection connection;

    private bool helloReceived = false;

    private string clientDomain = string.Empty;
    private string authenticatedUser = string.Empty;

    private bool authenticated = false;

    private string heloDomain = string.Empty;

    private MailItem mailItem = null;

    private InboundConnector connector;
    private InboundConfig config;

    /// <summary>
    /// Absolute start of the session; ProcessCommandsAsync measures config.ConnectionTimeout
    /// seconds from here, not from the last activity.
    /// </summary>
    private DateTime sessionStart = DateTime.UtcNow;

    /// <summary>
    /// Counts raw line bytes of the current DATA body, including the terminator line; reset at each
    /// DATA.
    /// </summary>
    private long receivedBytes = 0;

    public SmtpSession(Socket socket, bool implicitTls, InboundConnector inboundConnector)
    {
        connector = inboundConnector;
        config = inboundConnector.Config;

        // With no configured certificate the thumbprint stays empty, so the registry lookups in
        // StartImplicitTlsAsync and HandleStartTlsAsync get an empty key.
        certificateThumbprint = config.Certificate?.Thumbprint ?? string.Empty;

        // The configured HELO domain is used in the banner and greetings; if it is null, the host
        // name is used instead.
        heloDomain = config.HeloDomain ?? ServerHost.HostName;

        this.IsImplicitTls = implicitTls;

        connection = TcpConnection.Create(socket, config.ConnectionInactivityTimeout);
    }

    private void OnSessionEnded()
    {
    }

    public async Task RunSessionAsync()
    {
        try
        {
            try
            {
                ColorConsole.WriteSuccess(string.Format("Connection from {0} was accepted on {1}", new object[]
                {
                    connection.RemoteEndPoint.ToString(),
                    connection.LocalEndPoint.ToString()
                }));
                mailItem = new MailItem();
                mailItem.OriginatingEndpoint = connection.RemoteEndPoint;
                CommandOutbox.ConnectionOpened();
                connector.Statistic.OnConnected(connection.RemoteEndPoint);

                // The implicit TLS handshake must finish before the banner, because the client
                // expects TLS from its first byte; if it throws, the catch below logs the error
                // and the finally still tears the session down.
                await StartImplicitTlsAsync();
                if (!await AcceptConnectionAsync()) return;
                await SendBannerAsync();

                while (await ProcessCommandsAsync()) ;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed here, so the method completes normally and
                // the caller never sees the failure.
                ThreadLogManager.CurrentSession.LogError(ex);
                ThreadLogManager.RemoveThreadSession();
            }
        }
        finally
        {
            ColorConsole.WriteWarning(string.Format("Connection from {0} was closed on {1}", new object[]
            {
                connection.RemoteEndPoint.ToString(),
                connection.LocalEndPoint.ToString()
            }));
            // Passing false releases any hold still open without counting it as delivered.
            // CloseConnection also deletes a leftover message file.
            ReleaseMessageHold(false);
            CloseConnection();
            OnSessionEnded();
            CommandOutbox.ConnectionClosed();
            connector.Statistic.OnDisconnected(connection.RemoteEndPoint);
            // The gate release runs only when connectionHeld is set.
            if (connectionHeld) connector.Gate.ReleaseConnection(connection.RemoteEndPoint);
        }
    }

    private void CloseConnection()
    {
        connection?.Close();

        DeleteMessageFile();
    }

    private void DeleteMessageFile()
    {
        if (mailItem != null)
        {
            string path = mailItem.GetLocalFilePath();

            // The file may not exist if no body was stored, so existence is checked before
            // deleting.
            if (File.Exists(path)) File.Delete(path);
        }
    }

    private async Task StartImplicitTlsAsync()
    {
        if (IsImplicitTls)
        {
            X509Certificate certificate = CertificateRegistry.GetCertificate(this.certificateThumbprint);

            // Unlike STARTTLS, which answers 530 and keeps the session, a missing certificate here
            // throws and ends the session.
            if (certificate == null) throw new Exception("Ssl certificate not found!");

            await connection.StartTlsServerWithDefaultTimeoutAsync(certificate, config.Tls);

            this.tlsEstablished = true;
        }
    }

    private async Task<bool> ProcessCommandsAsync()
    {
        string line = await ReadCommandLineAsync();

        CommandParser command;

        // An unparsable line gets 500 and the loop keeps reading; such lines also skip the
        // session-time check below.
        if (!CommandParser.TryParse(line, out command))
        {
            await SendResponseAsync("500 5.3.3 Unrecognized command\r\n");
            return true;
        }

        // Example: with ConnectionTimeout 600, the first recognized command after ten minutes gets
        // 421 and the session ends, whatever the command was.
        if (DateTime.UtcNow > sessionStart.AddSeconds(config.ConnectionTimeout))
        {
            await SendResponseAsync("421 4.5.3 Connection time exceeded the limit\r\n");
            return false;
        }

        switch (command.Kind)
        {
            case ItemKind.Kind02:
                await HandleHeloAsync(command.Argument);
                break;
            case ItemKind.Kind01:
                await HandleEhloAsync(command.Argument);
                break;
            case ItemKind.Kind03:
                await HandleStartTlsAsync();
                break;
            case ItemKind.Kind04:
                if (!await HandleAuthLoginAsync())
                    return false;
                break;
            case ItemKind.Kind05:
                await HandleMailFromAsync(command.Argument);
                break;
            case ItemKind.Kind06:
                await HandleRcptToAsync(command.Argument);
                break;
            case ItemKind.Kind08:
                await HandleResetAsync();
                break;
            case ItemKind.Kind07:
                if (!await HandleDataAsync())
                    return false;
                break;
            // Every kind without its own case, quit included, gets the 221 reply and ends the
            // session.
            default:
                await HandleQuitAsync();
                return false;
        }
        return true;
    }

    private async Task<bool> HandleAuthLoginAsync()
    {
        // Without TLS the request is refused by RequireTlsAsync and the session continues.
        if (!await RequireTlsAsync()) return true;
        await SendResponseAsync("334 VXNlcm5hbWU6\r\n");

        string encodedUser = await ReadCommandLineAsync();

        encodedUser = encodedUser.Trim();

        // An empty user or password line ends the whole session, while wrong credentials below
        // return true and allow another attempt.
        if (string.IsNullOrEmpty(encodedUser))
        {
            await SendResponseAsync("535 5.7.3 User required\r\n");
            return false;
        }

        // Input that is not valid base64 throws here, which reaches the catch in RunSessionAsync
        // and ends the session.
        string user = Encoding.UTF8.GetString(Convert.FromBase64String(encodedUser));

        await SendResponseAsync("334 UGFzc3dvcmQ6\r\n");

        string encodedPassword = await ReadCommandLineAsync();

        encodedPassword = encodedPassword.Trim();

        if (string.IsNullOrEmpty(encodedPassword))
        {
            await SendResponseAsync("535 5.7.3 Password required\r\n");
            return false;
        }

        string password = Encoding.UTF8.GetString(Convert.FromBase64String(encodedPassword));

        // In test mode any non-empty credentials are accepted without a lookup.
        if (!ServerHost.IsTestMode && !UserProvider.ValidateLogin(user, password))
        {
            await SendResponseAsync("535 5.7.8 Authentication credentials invalid\r\n");
            return true;
        }

        authenticated = true;
        authenticatedUser = user;

        await SendResponseAsync("235 2.7.0 Authentication successful\r\n");

        return authenticated;
    }

    private async Task<bool> HandleDataAsync()
    {
        // DATA needs at least one accepted recipient; otherwise it answers 503 and the session
        // continues.
        if (mailItem.Recipients.Count == 0)
        {
            await SendResponseAsync("503 5.5.2 Need Rcpt command\r\n");
            return true;
        }
        await SendResponseAsync("354 Start mail input; end with <CRLF>.<CRLF>\r\n");
        receivedBytes = 0L;
        // The body reader's result decides whether the session continues after the message.
        return await ReadMessageBodyAsync();
    }

    private async Task HandleMailFromAsync(string argument)
    {
        if (!helloReceived)
        {
            await SendResponseAsync("503 5.5.2 Send hello first\r\n");
            return;
        }

        // Only one sender per transaction; RSET or a finished message replaces mailItem and clears
        // it.
        if (mailItem.ReturnPath != RoutingAddress.Empty)
        {
            await SendResponseAsync("503 5.5.2 Sender already specified\r\n");
            return;
        }

        RoutingAddress returnPath;

        string envelopeId;

        DsnFormatRequested format;

        if (!AddressParser.TryParseMailFrom(argument.Trim(), out returnPath, out envelopeId, out format))
        {
            await SendResponseAsync("501 5.5.4 Invalid address or additional parameters\r\n");
            return;
        }
        // The hold must be taken before the envelope fields are set; if it fails, the sender is
        // not recorded and no 250 is sent here.
        if (!await AcquireMessageHoldAsync()) return;
        mailItem.ReturnPath = returnPath;
        mailItem.DsnFormat = format;
        mailItem.EnvelopeId = envelopeId;
        await SendResponseAsync("250 2.1.0 Sender ok\r\n");
    }

    private async Task HandleStartTlsAsync()
    {
        if (tlsEstablished)
        {
            await SendResponseAsync("503 5.5.2 SSL connection has been established\r\n");
            return;
        }

        X509Certificate certificate = CertificateRegistry.GetCertificate(certificateThumbprint);

        if (certificate == null)
        {
            await SendResponseAsync("530 5.7.0 Failed to load SSL certificate\r\n");
            return;
        }

        // The 220 reply is sent in clear text before the handshake starts, since the client waits
        // for it before starting TLS.
        await SendResponseAsync("220 2.0.0 Begin TLS negotiation\r\n");

        await connection.StartTlsServerWithDefaultTimeoutAsync(certificate, config.Tls);

        tlsEstablished = true;
        // ResetAfterTls runs only after a successful handshake.
        ResetAfterTls();
    }

    private async Task HandleHeloAsync(string argument)
    {
        this.helloReceived = true;
        // A missing or whitespace-only argument leaves the client domain empty; the command is
        // still accepted.
        this.clientDomain = ((!string.IsNullOrWhiteSpace(argument)) ? argument.Trim() : string.Empty);
        mailItem.OriginatingDomain = this.clientDomain;
        await SendResponseAsync(string.Format("250 {0} Hello [{1}]\r\n", heloDomain, connection.RemoteEndPoint.Address.ToString()));
    }

    private async Task HandleEhloAsync(string argument)
    {
        helloReceived = true;
        clientDomain = ((!string.IsNullOrWhiteSpace(argument)) ? argument.Trim() : string.Empty);
        mailItem.OriginatingDomain = this.clientDomain;
        await SendResponseAsync(this.BuildEhloResponse());
    }

    private string BuildEhloResponse()
    {
        StringBuilder sb = new StringBuilder();
        // Lines starting with "250-" continue a multi-line reply; the final "250 SMTPUTF8" line,
        // with a space, ends it.
        sb.Append(string.Format("250-{0} Hello [{1}]\r\n", heloDomain, connection.RemoteEndPoint.Address.ToString()));
        sb.Append("250-DSN\r\n");
        // MaxMessageSize is in megabytes and is advertised in bytes, e.g. 10 becomes 10485760.
        sb.Append(string.Format("250-SIZE {0}\r\n", config.Limit.MaxMessageSize * 1048576L));

        // STARTTLS is offered only on a plain connection that has a certificate locator
        // configured.
        if (!this.tlsEstablished && config.HasCertificateLocator())
        {
            sb.Append("250-STARTTLS\r\n");
        }
        sb.Append("250-AUTH LOGIN\r\n250-AUTH=LOGIN\r\n");
        sb.Append("250 SMTPUTF8\r\n");
        return sb.ToString();
    }

    private async Task<bool> ReadMessageBodyAsync()
    {
        if (!ServerHost.IsTestMode)
        {
            // Outside test mode the body is handled entirely by StoreMessageBodyAsync.
            return await StoreMessageBodyAsync();
        }

        ByteBuffer line;
        do
        {
            line = await connection.ReadLineAsync();

            receivedBytes += line.Length;
        }
        while (!IsEndOfData(line));

        StringBuilder sb = new StringBuilder();

        sb.Append(string.Format("Email from {0} to ", mailItem.ReturnPath.ToString()));

        for (int i = 0; i < mailItem.Recipients.Count; i++)
        {
            var recipient = mailItem.Recipients[i];
            sb.Append(recipient.Address.ToString());

            if (i < mailItem.Recipients.Count - 1) 
            {
                sb.Append(", ");
            }
                
        }

        // A test-mode return path containing "reject" gets a 550 reply, and the false result ends
        // the session.
        var rejected = mailItem.ReturnPath.ToString().IndexOf("reject") != -1;
        if (rejected)
        {
            sb.Append(" was rejected in test mode");
            await SendResponseAsync("550 5.7.1 reject email for test\r\n");
        }
        else
        {
            sb.Append(" was queued in test mode");
            await SendResponseAsync("250 2.2.0 Queued email for test\r\n");
        }
        // Example: 500 bytes gives 0 and is raised to 1; 3000 bytes gives 2, since integer
        // division truncates.
        long kilobytes = receivedBytes / 1024L;
        if (kilobytes == 0L)
        {
            kilobytes = 1L;
        }
        ColorConsole.WriteSuccess(sb.ToString());
        CommandOutbox.MessageReceived((int)kilobytes);
        ReleaseMessageHold(!rejected);

        // A fresh MailItem starts the next transaction; the domain and endpoint are copied over so
        // a new HELO is not needed.
        mailItem = new MailItem();
        mailItem.OriginatingDomain = clientDomain;
        mailItem.OriginatingEndpoint = connection.RemoteEndPoint;
        return !rejected;
    }

    private bool IsEndOfData(ByteBuffer buffer)
    {
        // True only for a line holding just a dot, ended by CRLF or by a bare LF.
        return (buffer.Length == 3 && buffer[0] == 46 && buffer[1] == 13 && buffer[2] == 10) || (buffer.Length == 2 && buffer[0] == 46 && buffer[1] == 10);
    }

    private async Task HandleResetAsync()
    {
        // RSET discards any stored body file and the hold; helloReceived and authentication stay
        // as they are.
        DeleteMessageFile();
        ReleaseMessageHold(false);
        mailItem = new MailItem();
        mailItem.OriginatingDomain = clientDomain;
        mailItem.OriginatingEndpoint = connection.RemoteEndPoint;
        await SendResponseAsync("250 2.0.0 Resetting\r\n");
    }

    private async Task HandleRcptToAsync(string argument)
    {
        if (mailItem.ReturnPath == RoutingAddress.Empty)
        {
            await SendResponseAsync("503 5.5.2 Need Mail From: first\r\n");

        }
        else
        {
            EnvelopeRecipient recipient;
            if (!AddressParser.TryParseRcptTo(argument.Trim(), out recipient))
            {
                await SendResponseAsync("501 5.5.4 Invalid address or additional parameters\r\n");
            }
            else if (!ServerHost.IsTestMode && !CanRelayTo(recipient.Address))
            {
                await SendResponseAsync("550 5.7.1 Unable to relay\r\n");
            }
            else if (!ServerHost.IsTestMode && mailItem.Recipients.Count >= config.Limit.MaxRecipientsPerMessage)
            {
                await SendResponseAsync("452 4.5.3 Too many recipients\r\n");
            }
            else
            {
                mailItem.Recipients.Add(recipient);

                await SendResponseAsync("250 2.1.5 Recipient ok\r\n");
            }
        }
    }

    private async Task<string> ReadCommandLineAsync()
    {
        string text = (await connection.ReadLineAsync()).ToString();
        // Every received command line is logged as client input, including the base64 AUTH
        // replies.
        LogDialog(text, false);

        return text;
    }

    private async Task HandleQuitAsync()
    {
        await SendResponseAsync("221 2.0.0 good-bye\r\n");
    }

    private async Task SendBannerAsync()
    {
        string text = config.Banner;
        // The banner template's placeholders are filled in before sending; a banner without a
        // trailing CRLF gets one from SendResponseAsync.
        text = text.Replace("<ServerName>", heloDomain);
        text = text.Replace("<Rfc822UtcDateTime>", DateTimeExtenstions.Rfc822UtcNow());
        text = text.Replace("<Version>", ServerHost.Version);

        await SendResponseAsync(text);
    }

    private async Task SendResponseAsync(string response)
    {
        // Adds CRLF only when it is missing, so replies already ending in CRLF are sent unchanged.
        string text = (!response.EndsWith("\r\n")) ? string.Format("{0}\r\n", response) : response;
        LogDialog(text, true);

        await connection.WriteStringAsync(text);
    }

}
