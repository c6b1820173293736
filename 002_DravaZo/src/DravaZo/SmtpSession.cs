using System;
using System.Text;
using System.Threading.Tasks;
using DravaZo.Extension;
using DravaZo.Inbound;
using DravaZo.Mime;

/// <summary>
/// The members InboundConnector calls on an inbound session, its dialog log and its DATA path outside test mode.
/// </summary>
internal partial class SmtpSession
{
    private SmtpSessionLogger dialog = new SmtpSessionLogger(0);

    public Task Start()
    {
        return RunSessionAsync();
    }

    public string GetDialog()
    {
        lock (dialog)
        {
            return Encoding.UTF8.GetString(dialog.Result);
        }
    }

    public void AbortByIp(string[] arguments)
    {
        if (connection.RemoteEndPoint.Address.ToString() == arguments[0])
        {
            connection.Close();
        }
    }

    public void Abort()
    {
        connection.Close();
    }

    private void LogDialog(string text, bool sent)
    {
        lock (dialog)
        {
            if (sent)
            {
                dialog.LogSend(text);
            }
            else
            {
                dialog.LogReceive(text);
            }
        }
    }

    private async Task<bool> StoreMessageBodyAsync()
    {
        BufferedWriter writer = new BufferedWriter(mailItem.CreateWriteStream(), true);
        try
        {
            writer.WriteSegment((ByteBuffer)BuildReceivedHeader());
            ByteBuffer line;
            while (!IsEndOfData(line = await connection.ReadLineAsync()))
            {
                receivedBytes += line.Length;
                if (line.Length > 0 && line[0] == '.')
                {
                    line = line.Skip(1);
                }
                if (!ByteBuffer.EndsWithCrLf(line))
                {
                    line = line.TrimEnd(ByteBuffer.CrLf);
                    line += (ByteBuffer)"\r\n";
                }
                writer.WriteSegment(line);
            }
            writer.FlushBuffer();
        }
        finally
        {
            writer.CloseStream();
        }

        mailItem.LocalEndPoint = connection.LocalEndPoint;
        mailItem.Authenticator = authenticated ? authenticatedUser : "ip:" + connection.RemoteEndPoint.Address;
        bool stored = receivedBytes <= config.Limit.MaxMessageSize * 1048576L;
        if (!stored)
        {
            DeleteMessageFile();
            await SendResponseAsync("552 5.3.4 Message size exceeds fixed maximum message size\r\n");
        }
        else
        {
            try
            {
                JournalService.JournalMessage(mailItem);
            }
            catch (Exception ex)
            {
                stored = false;
                ThreadLogManager.CurrentSession.LogError(ex);
                ThreadLogManager.RemoveThreadSession();
                DeleteMessageFile();
            }
            await SendResponseAsync(stored ? "250 2.6.0 Queued mail for delivery\r\n" : "451 4.3.0 Failed to store the message\r\n");
        }
        if (stored)
        {
            storedMessages++;
            connector.Statistic.OnMessageReceived(receivedBytes, mailItem.Recipients.Count);
            CommandOutbox.MessageReceived((int)Math.Max(1L, receivedBytes / 1024L));
        }
        ReleaseMessageHold(stored);

        mailItem = new MailItem();
        mailItem.OriginatingDomain = clientDomain;
        mailItem.OriginatingEndpoint = connection.RemoteEndPoint;
        return true;
    }

    private string BuildReceivedHeader()
    {
        return string.Format("Received: from {0} ([{1}])\r\n by {2} ([{3}]) with {4};\r\n {5}\r\n", clientDomain, connection.RemoteEndPoint.Address, heloDomain, connection.LocalEndPoint.Address, tlsEstablished ? "ESMTPS" : "ESMTP", DateTimeExtenstions.Rfc822UtcNow());
    }

    private bool connectionHeld;
    private int storedMessages;
    private bool messageHeld;
    private bool userHeld;

    private async Task<bool> AcceptConnectionAsync()
    {
        if (!IsAllowed(config.ConnectionIPAddress))
        {
            await SendResponseAsync("554 5.7.1 Connection refused\r\n");
            return false;
        }
        connectionHeld = connector.Gate.TryAcquireConnection(connection.RemoteEndPoint);
        if (!connectionHeld)
        {
            await SendResponseAsync("421 4.7.0 Too many connections, try again later\r\n");
        }
        return connectionHeld;
    }

    private bool IsAllowed(AcceptedIPAddresses addresses)
    {
        bool listed = new AddressFilter(addresses.IPAddressList).Matches(connection.RemoteEndPoint.Address.ToString());
        return addresses.Control == IPAddressControl.DenyAllExceptInList ? listed : !listed;
    }

    private bool CanRelayTo(RoutingAddress address)
    {
        return AcceptedDomainProvider.IsAcceptedRecipient(address.LocalPart, address.DomainPart) || authenticated || IsAllowed(config.RelayIPAddress);
    }

    private async Task<bool> RequireTlsAsync()
    {
        if (ServerHost.IsTestMode || !config.ConnectionRequireSsl || tlsEstablished)
        {
            return true;
        }
        await SendResponseAsync("530 5.7.0 Must issue a STARTTLS command first\r\n");
        return false;
    }

    private async Task<bool> AcquireMessageHoldAsync()
    {
        if (!await RequireTlsAsync()) return false;
        if (storedMessages >= config.Limit.MaxMessagesPerConnection)
        {
            await SendResponseAsync("421 4.7.0 Too many messages for this connection\r\n");
            connection.Close();
            return false;
        }
        string ip = connection.RemoteEndPoint.Address.ToString();
        if (!connector.Gate.TryAcquireMessage(ip))
        {
            await SendResponseAsync("450 4.7.0 Message rate limit exceeded, try again later\r\n");
            return false;
        }
        if (authenticated && !connector.Gate.TryBeginUserHold(authenticatedUser))
        {
            connector.Gate.CancelMessageHold(ip);
            await SendResponseAsync("450 4.7.0 User message rate limit exceeded, try again later\r\n");
            return false;
        }
        messageHeld = true;
        userHeld = authenticated;
        return true;
    }

    private void ReleaseMessageHold(bool stored)
    {
        if (!messageHeld)
        {
            return;
        }
        string ip = connection.RemoteEndPoint.Address.ToString();
        if (stored)
        {
            connector.Gate.CommitMessageHold(ip);
            if (userHeld) connector.Gate.CommitUserHold(authenticatedUser);
        }
        else
        {
            connector.Gate.CancelMessageHold(ip);
            if (userHeld) connector.Gate.CancelUserHold(authenticatedUser);
        }
        messageHeld = userHeld = false;
    }

    private void ResetAfterTls()
    {
        DeleteMessageFile();
        ReleaseMessageHold(false);
        helloReceived = false;
        authenticated = false;
        authenticatedUser = string.Empty;
        mailItem = new MailItem();
        mailItem.OriginatingEndpoint = connection.RemoteEndPoint;
    }
}
