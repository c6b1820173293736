/*
 * Runs one outbound SMTP client conversation per message. SendToServerAsync picks a smart host or
 * resolves MX records, tries each server in turn until one connects, then runs greeting,
 * EHLO/HELO, optional TLS and authentication before MAIL FROM, RCPT TO, DATA and the
 * dot-terminated body. DeliverMailAsync sends a further message over a connection an earlier call
 * left open, starting with RSET. Failures inside either send call are caught and turned into
 * per-recipient results instead of being rethrown. The connector's rate limiter is acquired,
 * committed, cancelled or released in step with the connection, and each send writes to a fresh
 * in-memory log that is snapshotted into sessionLog when it ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Tasks;
using DravaZo;
using DravaZo.Log;
using DravaZo.Mime;
using DravaZo.Outbound;

internal class SmtpSession2
{
	private TcpConnection connection;

	private string relayDomain;

	private bool useDnsMx;

	private int sentCount;

	private OutboundServer server;

	private string command = string.Empty;

	/// <summary>
	/// Recipients the remote server rejected, or that were failed by an exception handler, keyed
	/// case-insensitively by address so one address gets at most one entry; a non-empty map also
	/// stops connection reuse.
	/// </summary>
	private Dictionary<string, RecipientSmtpResult> failedResults = new Dictionary<string, RecipientSmtpResult>(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Recipients accepted by RCPT TO, keyed the same way; their responses are replaced by the
	/// final DATA reply, and the exception handlers clear the map.
	/// </summary>
	private Dictionary<string, RecipientSmtpResult> sentResults = new Dictionary<string, RecipientSmtpResult>(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Snapshot of the finished send's log; while it is empty, GetSessionLog reads the live logger
	/// instead.
	/// </summary>
	private string sessionLog = string.Empty;

	private object logLock = new object();

	/// <summary>
	/// Host:port used as the origin of synthesized error responses; it keeps the unresolved
	/// placeholder until ConnectServersAsync picks a server.
	/// </summary>
	private string serverAddress = $"{OutboundServer.NotResolvedServer}:25";

	/// <summary>
	/// rateServer and rateDomain together are the key for every rate limiter call, so they must
	/// hold the same values when a hold is acquired and when it is released.
	/// </summary>
	private string rateServer = string.Empty;

	private string rateDomain = string.Empty;

	private object tag;

	private bool canReuseConnection;

	private bool isThrottled;

	private OutboundConnector connector;

	private SmtpSessionLogger logger;

	/// <summary>
	/// True whenever no committed connection is held in the rate limiter; it is false only between
	/// a successful connect and Disconnect, which keeps the release from happening twice.
	/// </summary>
	private bool connectionReleased = true;

	/// <summary>
	/// Set once the message hold is committed after DATA succeeds; if it is still false at the end
	/// of a send, the hold is cancelled.
	/// </summary>
	private bool messageCommitted;

	private bool supportsStartTls;

	private bool supportsPipelining;

	private bool supportsDsn;

	private bool supportsEnhancedStatusCodes;

	/// <summary>
	/// Stays at -1 unless EHLO advertises a SIZE above 4096.
	/// </summary>
	private int maxMessageSize = -1;

	private string authMechanisms = "";

	private Encoding encoding = Encoding.UTF8;

	/// <summary>
	/// True only while a TLS handshake is in progress; if the handshake throws, the flag stays
	/// true, which tells OpenConnectionAsync to fall back to plain TCP.
	/// </summary>
	private bool upgradingTls;

	public string RelayDomain
	{
		get
		{
			return relayDomain;
		}
		private set
		{
			relayDomain = value;
		}
	}

	public bool UseDnsMx
	{
		get
		{
			return useDnsMx;
		}
		private set
		{
			useDnsMx = value;
		}
	}

	/// <summary>
	/// When no server has been chosen, returns a placeholder naming the unresolved server, so
	/// CanReuse can still read ReuseConnection without a null check.
	/// </summary>
	public OutboundServer CurrentServer
	{
		get
		{
			if (server != null)
			{
				return server;
			}
			return new OutboundServer
			{
				Server = OutboundServer.NotResolvedServer
			};
		}
	}

	public RecipientSmtpResult[] FailedRecipientResults => failedResults.Values.ToArray();

	public object Tag
	{
		get
		{
			return tag;
		}
		set
		{
			tag = value;
		}
	}

	public RecipientSmtpResult[] RecipientResults => sentResults.Values.ToArray();

	public bool CanReuseConnection
	{
		get
		{
			return canReuseConnection;
		}
		private set
		{
			canReuseConnection = value;
		}
	}

	public bool IsThrottled
	{
		get
		{
			return isThrottled;
		}
		private set
		{
			isThrottled = value;
		}
	}

	public Encoding Encoding
	{
		get
		{
			return encoding;
		}
		set
		{
			encoding = value;
		}
	}

	public SmtpSession2(OutboundConnector outboundConnector)
	{
		connector = outboundConnector;
	}

	/// <summary>
	/// Disposes any logger left from an earlier call before creating a new one; WriteToFile is
	/// false, so the log exists only in memory until it is snapshotted.
	/// </summary>
	private void StartSessionLog()
	{
		lock (logLock)
		{
			if (logger != null)
			{
				LogSessionRegistry.DisposeSession(logger);
				logger = null;
			}
			logger = LogSessionRegistry.CreateSession("SmtpOutbound", LogLevel.OnlyError);
			logger.WriteToFile = false;
			sessionLog = string.Empty;
		}
	}

	/// <summary>
	/// After a send finishes, returns the snapshot; during a send, decodes the live logger buffer
	/// under the same lock that StartSessionLog and the dispose step take.
	/// </summary>
	public string GetSessionLog()
	{
		if (!string.IsNullOrEmpty(sessionLog))
		{
			return sessionLog;
		}
		lock (logLock)
		{
			if (logger != null)
			{
				return Encoding.UTF8.GetString(logger.Result);
			}
			return string.Empty;
		}
	}

	/// <summary>
	/// First send on a new session. For MX routing, rateServer starts as the unresolved
	/// placeholder, so a failed resolution releases the hold under that key; ConnectServersAsync
	/// later switches it to each real host. The try block covers resolution, connect and transfer,
	/// and HandleException records the results, so this method does not rethrow them.
	/// </summary>
	public async Task SendToServerAsync(OutboundServer outboundServer, MailItem mail)
	{
		RelayDomain = mail.FirstRecipientDomain;
		CanReuseConnection = false;
		messageCommitted = false;
		StartSessionLog();
		try
		{
			UseDnsMx = outboundServer.UseDnsMx;
			rateServer = (UseDnsMx ? OutboundServer.NotResolvedServer : outboundServer.Server);
			rateDomain = RelayDomain;
			if (!UseDnsMx)
			{
				logger.LogInfo($"Use smart host: {outboundServer.Server} to relay message to domain({RelayDomain}), total {mail.Recipients.Count} recipient(s) ...");
			}
			else
			{
				logger.LogInfo($"Use Dns MX lookup to relay message to domain({RelayDomain}), total {mail.Recipients.Count} recipient(s) ...");
			}
			// Delivery history is read from the first recipient only; Recipients is assumed to be
			// non-empty here and in DeliverMailAsync.
			if (mail.Recipients[0].DeliveryAttempts > 0)
			{
				logger.LogInfo($"Delivery attempts: {mail.Recipients[0].DeliveryAttempts}, last attempted on: {mail.Recipients[0].LastAttemptTime.ToString("s")}");
			}
			OutboundServer[] servers;
			if (UseDnsMx)
			{
				servers = await ResolveServersAsync(outboundServer, mail);
			}
			else
			{
				servers = new OutboundServer[1] { outboundServer };
			}
			await ConnectServersAsync(servers, mail);
			await SendMessageAsync(mail);
		}
		catch (Exception exception)
		{
			HandleException(exception, mail.Recipients);
		}
		// Any path that did not reach the DATA commit, such as zero accepted recipients, an
		// exception or throttling, gives the held message slot back.
		if (!messageCommitted)
		{
			connector.RateLimiter.CancelMessageHold(rateServer, rateDomain);
		}
		// Reuse is decided after results are final: an empty failure map, no throttling, fewer
		// than 19 sent and a server that allows reuse.
		CanReuseConnection = CanReuse();
		sessionLog = Encoding.UTF8.GetString(logger.Result);
		Console.WriteLine(Encoding.UTF8.GetString(logger.Result));
		lock (logLock)
		{
			LogSessionRegistry.DisposeSession(logger);
			logger = null;
		}
	}

	/// <summary>
	/// Follow-up send on the connection left open by SendToServerAsync, so server and connection
	/// must still be set. Its logging line dereferences both before the try block ends. RSET clears
	/// both result maps before the new envelope.
	/// </summary>
	public async Task DeliverMailAsync(MailItem mail)
	{
		CanReuseConnection = false;
		messageCommitted = false;
		StartSessionLog();
		try
		{
			logger.LogInfo($"Use existed connection: from {server.HeloDomain}([{connection.LocalEndPoint.ToString()}]) to {rateServer}([{connection.RemoteEndPoint.ToString()}]), domain({RelayDomain}), total {mail.Recipients.Count} recipient(s) ...");
			if (mail.Recipients[0].DeliveryAttempts > 0)
			{
				logger.LogInfo($"Delivery attempts: {mail.Recipients[0].DeliveryAttempts}, last attempted on: {mail.Recipients[0].LastAttemptTime.ToString("s")}");
			}
			await ResetAsync();
			await SendMessageAsync(mail);
		}
		catch (Exception exception)
		{
			HandleException(exception, mail.Recipients);
		}
		if (!messageCommitted)
		{
			connector.RateLimiter.CancelMessageHold(rateServer, rateDomain);
		}
		CanReuseConnection = CanReuse();
		sessionLog = Encoding.UTF8.GetString(logger.Result);
		Console.WriteLine(Encoding.UTF8.GetString(logger.Result));
		lock (logLock)
		{
			LogSessionRegistry.DisposeSession(logger);
			logger = null;
		}
	}

	/// <summary>
	/// Routes each exception type to a handler that builds SMTP-style reply text. A throttling
	/// refusal only sets IsThrottled and records no per-recipient result.
	/// </summary>
	private void HandleException(Exception exception, EnvelopeRecipientCollection recipients)
	{
		switch (exception)
		{
		case DnsQueryException dnsException:
			HandleDnsException(dnsException, recipients);
			break;
		case SmtpServerException smtpException:
			HandleSmtpException(smtpException, recipients);
			break;
		case SocketException socketException:
			HandleSocketException(socketException, recipients);
			break;
		case IOException ioException:
			HandleIOException(ioException, recipients);
			break;
		case ObjectDisposedException disposedException:
			HandleDisposedException(disposedException, recipients);
			break;
		case OutOfThrottlingException _:
			IsThrottled = true;
			break;
		default:
			HandleGeneralException(exception, recipients);
			break;
		}
	}

	/// <summary>
	/// 451 is a transient code, so these recipients can be retried. When the IO error wraps a
	/// socket error, the inner socket message is used as the reply text.
	/// </summary>
	private void HandleIOException(IOException exception, EnvelopeRecipientCollection recipients)
	{
		sentResults.Clear();
		// Example: an IOException wrapping a SocketException with the message "Connection reset"
		// becomes "451 4.4.316 Connection reset".
		string text = ((exception.InnerException != null && exception.InnerException is SocketException) ? $"451 4.4.316 {exception.InnerException.Message}" : $"451 4.4.316 {exception.Message}");
		logger.LogError(text);
		foreach (EnvelopeRecipient item in recipients)
		{
			if (!failedResults.ContainsKey(item.Address.ToString()))
			{
				SmtpResponse response = new SmtpResponse(text, serverAddress);
				failedResults.Add(item.Address.ToString(), new RecipientSmtpResult(item, response, supportsDsn));
			}
		}
	}

	/// <summary>
	/// A disposed connection is reported as a transient timeout with fixed text instead of the
	/// exception message.
	/// </summary>
	private void HandleDisposedException(ObjectDisposedException exception, EnvelopeRecipientCollection recipients)
	{
		sentResults.Clear();
		string text = "451 4.4.316 The connection attempt timed out, or the connected host has failed to respond";
		logger.LogError(text);
		foreach (EnvelopeRecipient item in recipients)
		{
			if (!failedResults.ContainsKey(item.Address.ToString()))
			{
				SmtpResponse response = new SmtpResponse(text, serverAddress);
				failedResults.Add(item.Address.ToString(), new RecipientSmtpResult(item, response, supportsDsn));
			}
		}
	}

	/// <summary>
	/// Unclassified errors are reported as permanent 550 failures, with the inner exception's
	/// message appended when it has one.
	/// </summary>
	private void HandleGeneralException(Exception exception, EnvelopeRecipientCollection recipients)
	{
		sentResults.Clear();
		string text = $"550 5.5.0 {exception.Message}";
		if (exception.InnerException != null && !string.IsNullOrEmpty(exception.InnerException.Message))
		{
			text = $"550 5.5.0 {exception.Message} {exception.InnerException.Message}";
		}
		logger.LogError(text);
		foreach (EnvelopeRecipient item in recipients)
		{
			if (!failedResults.ContainsKey(item.Address.ToString()))
			{
				SmtpResponse response = new SmtpResponse(text, serverAddress);
				failedResults.Add(item.Address.ToString(), new RecipientSmtpResult(item, response, supportsDsn));
			}
		}
	}

	/// <summary>
	/// Only HostNotFound is treated as permanent (550 5.1.10); every other socket error is
	/// transient (451).
	/// </summary>
	private void HandleSocketException(SocketException exception, EnvelopeRecipientCollection recipients)
	{
		sentResults.Clear();
		string text = ((exception.SocketErrorCode == SocketError.HostNotFound) ? $"550 5.1.10 {exception.Message}" : $"451 4.4.316 {exception.Message}");
		logger.LogError(text);
		foreach (EnvelopeRecipient item in recipients)
		{
			if (!failedResults.ContainsKey(item.Address.ToString()))
			{
				SmtpResponse response = new SmtpResponse(text, serverAddress);
				failedResults.Add(item.Address.ToString(), new RecipientSmtpResult(item, response, supportsDsn));
			}
		}
	}

	/// <summary>
	/// Uses the server's own reply as each recipient's result. Recipients already rejected at RCPT
	/// keep their own reply because existing keys are skipped.
	/// </summary>
	private void HandleSmtpException(SmtpServerException exception, EnvelopeRecipientCollection recipients)
	{
		sentResults.Clear();
		foreach (EnvelopeRecipient item in recipients)
		{
			if (!failedResults.ContainsKey(item.Address.ToString()))
			{
				failedResults.Add(item.Address.ToString(), new RecipientSmtpResult(item, exception.Response, supportsDsn));
			}
		}
		logger.LogError(exception.Message);
	}

	private void HandleDnsException(DnsQueryException exception, EnvelopeRecipientCollection recipients)
	{
		sentResults.Clear();
		// IsPermanent decides between a permanent bad-address reply and a transient resolution
		// failure.
		string text = (exception.IsPermanent ? $"550 5.1.10 Bad destination mailbox address - {exception.Message}" : $"451 4.4.316 Failed to resolve destination mailbox address - {exception.Message}");
		logger.LogError(text);
		foreach (EnvelopeRecipient item in recipients)
		{
			if (!failedResults.ContainsKey(item.Address.ToString()))
			{
				SmtpResponse response = new SmtpResponse(text, serverAddress);
				failedResults.Add(item.Address.ToString(), new RecipientSmtpResult(item, response, supportsDsn));
			}
		}
	}

	/// <summary>
	/// Tries servers in order and stops at the first that connects. Each attempt first releases any
	/// hold left by the previous attempt, then acquires a slot. A throttled server throws, and the
	/// general catch moves on to the next server. On success the pending session hold is released
	/// and the connection is counted instead.
	/// </summary>
	private async Task ConnectServersAsync(OutboundServer[] servers, MailItem mail)
	{
		for (int i = 0; i < servers.Length; i++)
		{
			connector.RateLimiter.ReleaseAll(rateServer, rateDomain);
			connectionReleased = true;
			upgradingTls = false;
			try
			{
				OutboundServer outboundServer = servers[i];
				serverAddress = $"{outboundServer.Server}:{outboundServer.Port}";
				logger.LogInfo($"Check throttling for {serverAddress} ...");
				rateServer = outboundServer.Server;
				if (!connector.RateLimiter.TryAcquire(rateServer, rateDomain, true))
				{
					logger.LogInfo("Connection is out of limit, go to next ...");
					throw new OutOfThrottlingException(rateServer, rateDomain);
				}
				logger.LogInfo($"Connect {serverAddress} ...");
				await OpenConnectionAsync(outboundServer);
				logger.LogInfo("Server connected, commit connection in Rate Manager");
				connectionReleased = false;
				connector.RateLimiter.ReleaseSession(rateServer, rateDomain);
				connector.Statistics.Connected(rateServer);
				TrafficStatistics.RecordConnectionOpened();
				break;
			}
			catch (SmtpServerException ex)
			{
				if (ex.IsPermanent || i == servers.Length - 1)
				{
					AbortConnection();
					throw;
				}
			}
			catch (Exception ex)
			{
				// Errors other than SMTP replies are logged and skipped; only the last server's
				// error reaches the caller, after its hold is released as failed.
				logger.LogError(ex.Message);
				if (i == servers.Length - 1)
				{
					AbortConnection();
					throw;
				}
			}
		}
	}

	private void AbortConnection()
	{
		connector.RateLimiter.ReleaseFailed(rateServer, rateDomain);
		connectionReleased = true;
	}

	/// <summary>
	/// Reconnects without TLS after a failed handshake and repeats greeting, EHLO/HELO and
	/// authentication. Any error returns false, so the caller rethrows the first failure instead of
	/// this one.
	/// </summary>
	private async Task<bool> TlsFallbackAsync(OutboundServer outboundServer)
	{
		try
		{
			logger.LogInfo("Failed to establish SSL/TLS connection, retry with plain TCP ...");
			CloseConnection();
			upgradingTls = false;
			server = outboundServer;
			connection = await ProxyConnector.ConnectAsync(outboundServer);
			await ReadGreetingAsync();
			await EhloOrHeloAsync();
			await AuthenticateAsync();
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// The SslOption branches: implicit TLS, or Auto on port 465, does the handshake before the
	/// greeting. Tls requires STARTTLS. Plain never encrypts. Auto on any other port uses STARTTLS
	/// only when advertised.
	/// </summary>
	private async Task OpenConnectionAsync(OutboundServer outboundServer)
	{
		CloseConnection();
		upgradingTls = false;
		server = outboundServer;
		connection = await ProxyConnector.ConnectAsync(outboundServer);
		if (server.SslOption == SslOptionType.ImplicitSsl || (server.SslOption == SslOptionType.Auto && server.Port == 465))
		{
			await UpgradeTlsAsync();
			await ReadGreetingAsync();
			await EhloOrHeloAsync();
			await AuthenticateAsync();
		}
		else
		{
			await ReadGreetingAsync();
			if (server.SslOption == SslOptionType.Tls)
			{
				await StartTlsAsync();
				await AuthenticateAsync();
			}
			else if (server.SslOption == SslOptionType.Plain)
			{
				await EhloOrHeloAsync();
				await AuthenticateAsync();
			}
			else
			{
				// The failure is captured outside the catch because an await inside the boolean
				// test needs it there. ExceptionDispatchInfo rethrows the failure with its
				// original stack trace.
				Exception failure = null;
				try
				{
					await NegotiateTlsAsync();
					await AuthenticateAsync();
				}
				catch (Exception ex)
				{
					failure = ex;
				}
				if (failure != null)
				{
					// Fallback is attempted only when the failure happened inside the TLS
					// handshake, which is when upgradingTls was left true.
					bool recovered = upgradingTls && await TlsFallbackAsync(outboundServer);
					if (!recovered)
					{
						ExceptionDispatchInfo.Capture(failure).Throw();
					}
				}
			}
		}
	}

	/// <summary>
	/// A rejected recipient is recorded and skipped instead of ending the transaction. If none is
	/// accepted, the session quits without DATA, and the caller cancels the hold because nothing
	/// was committed.
	/// </summary>
	private async Task SendMessageAsync(MailItem mail)
	{
		await MailFromAsync(mail);
		int accepted = 0;
		foreach (EnvelopeRecipient recipient in mail.Recipients)
		{
			if (await RcptToAsync(recipient))
			{
				accepted++;
			}
		}
		if (accepted == 0)
		{
			logger.LogInfo("No recipient sent, return");
			await QuitAsync();
			return;
		}
		await DataCommandAsync();
		await WriteMessageAsync(mail);
		logger.LogInfo("Commit message sent in Rate manager.");
		// The hold is committed only after the server acknowledged the message body with a 2xx
		// reply in WriteMessageAsync.
		connector.RateLimiter.CommitMessageHold(rateServer, rateDomain);
		messageCommitted = true;
		sentCount++;
		// Example: after the 19th message on one connection sentCount is 19, and 19 < 19 fails, so
		// the session sends QUIT.
		if (!CanReuse())
		{
			logger.LogInfo("Closing connection ...");
			await QuitAsync();
		}
	}

	private bool CanReuse()
	{
		return CurrentServer.ReuseConnection && sentCount < 19 && failedResults.Count == 0 && !IsThrottled;
	}

	/// <summary>
	/// Any 2xx greeting is accepted; other codes throw as SmtpServerException via the response.
	/// </summary>
	private async Task ReadGreetingAsync()
	{
		SmtpResponse response = new SmtpResponse(await ReadReplyAsync(), serverAddress);
		if (response.Code[0] != '2')
		{
			response.ThrowException();
		}
	}

	/// <summary>
	/// Each capability line looks like "250-SIZE 35882577" or "250 AUTH LOGIN PLAIN". The keyword
	/// starts after the first '-' or space. These flags are only ever set to true here, so a later
	/// EHLO adds to what an earlier one reported.
	/// </summary>
	private void ParseEhloReply(IEnumerable<string> lines)
	{
		foreach (string item in lines)
		{
			int separator = item.IndexOfAny("- ".ToCharArray());
			if (separator == -1)
			{
				continue;
			}
			string text = item.Substring(separator + 1).Trim();
			if (string.Compare(text, 0, "STARTTLS", 0, "STARTTLS".Length, ignoreCase: true) == 0)
			{
				supportsStartTls = true;
			}
			else if (string.Compare(text, 0, "PIPELINING", 0, "PIPELINING".Length, ignoreCase: true) == 0)
			{
				supportsPipelining = true;
			}
			else if (string.Compare(text, 0, "DSN", 0, "DSN".Length, ignoreCase: true) == 0)
			{
				supportsDsn = true;
			}
			else if (string.Compare(text, 0, "ENHANCEDSTATUSCODES", 0, "DSN".Length, ignoreCase: true) == 0)
			{
				supportsEnhancedStatusCodes = true;
			}
			else if (string.Compare(text, 0, "SIZE ", 0, "SIZE ".Length, ignoreCase: true) == 0)
			{
				// Example: "SIZE 35882577" sets maxMessageSize to 35882577, while "SIZE 0" or a
				// value that will not parse leaves it unchanged.
				if (int.TryParse(text.Substring("SIZE ".Length).Trim(), out var result) && result > 4096)
				{
					maxMessageSize = result;
				}
			}
			else if (string.Compare(text, 0, "AUTH ", 0, "AUTH ".Length, ignoreCase: true) == 0)
			{
				// Stored upper-cased as one space-separated string, for example "LOGIN PLAIN",
				// which SupportsAuth searches by substring.
				authMechanisms = text.Substring("AUTH ".Length).ToUpper();
			}
		}
	}

	private async Task<bool> EhloAsync(bool throwOnError)
	{
		// Falls back to the local host name when the server has no HELO domain configured.
		command = string.Format("EHLO {0}\r\n", string.IsNullOrEmpty(server.HeloDomain) ? ServerHost.HostName : server.HeloDomain);
		await FlushCommandAsync();
		string[] lines = await ReadReplyAsync();
		SmtpResponse smtpResponse = new SmtpResponse(lines, serverAddress);
		if (smtpResponse.Code[0] == '2')
		{
			ParseEhloReply(lines);
			return true;
		}
		if (throwOnError || RequireEhlo())
		{
			smtpResponse.ThrowException();
			return false;
		}
		return false;
	}

	private bool RequireEhlo()
	{
		return true;
	}

	private async Task HeloAsync()
	{
		command = $"HELO {server.HeloDomain}\r\n";
		await FlushCommandAsync();
		SmtpResponse response = new SmtpResponse(await ReadReplyAsync(), serverAddress);
		if (response.Code[0] != '2')
		{
			response.ThrowException();
		}
	}

	/// <summary>
	/// Adds CRLF when missing. Sensitive commands, such as authentication lines, are logged as
	/// asterisks but sent in full.
	/// </summary>
	private async Task FlushCommandAsync(bool sensitive = false)
	{
		string text = (command.EndsWith("\r\n") ? command : $"{command}\r\n");
		logger?.LogSend(sensitive ? "******\r\n" : text);
		await connection.WriteStringAsync(text);
	}

	/// <summary>
	/// DATA expects an intermediate 3xx reply, normally 354, before the body may be sent.
	/// </summary>
	private async Task DataCommandAsync()
	{
		command = "DATA\r\n";
		await FlushCommandAsync();
		SmtpResponse response = new SmtpResponse(await ReadReplyAsync(), serverAddress);
		if (response.Code[0] != '3')
		{
			response.ThrowException();
		}
	}

	/// <summary>
	/// Collects header fields up to the first blank line, which is consumed and not stored. A line
	/// starting with a space (32) or tab (9) is a folded continuation of the previous field. For
	/// example, "Subject: a" followed by " b" becomes one field.
	/// </summary>
	private static async Task<HeaderCollection> ReadHeadersAsync(LineReader reader)
	{
		HeaderCollection headers = new HeaderCollection();
		HeaderParser parser = new HeaderParser();
		ByteBuffer line;
		while ((line = await reader.ReadLineAsync()) != null)
		{
			if (ByteBuffer.IsLineBreak(line))
			{
				break;
			}
			if (parser.Length > 0 && (line[0] == 32 || line[0] == 9))
			{
				parser.Write(line);
				continue;
			}
			if (parser.Length > 0)
			{
				headers.Add(new HeaderField(parser.ToByteString()));
				parser.Reset();
			}
			parser.Write(line);
		}
		if (parser.Length > 0)
		{
			headers.Add(new HeaderField(parser.ToByteString()));
		}
		return headers;
	}

	/// <summary>
	/// Streams the stored MIME message: an optional DKIM-Signature line, the headers without Bcc,
	/// then the body with dot-stuffing, the terminating dot, and a final reply that applies to
	/// every accepted recipient. The header reader and the body reader share one LineReader, so the
	/// body starts right after the blank line.
	/// </summary>
	private async Task WriteMessageAsync(MailItem mail)
	{
		logger.LogInfo("Create read stream from current message ...");
		long bytesSent = 0L;
		using (Stream mimeReadStream = mail.GetMimeReadStream())
		{
			LineReader reader = new LineReader(mimeReadStream);
			BufferedWriter writer = new BufferedWriter(connection.BaseStream, false);
			if (!string.IsNullOrEmpty(mail.DkimSignature))
			{
				logger.LogInfo("Write Dkim signature to output buffer ...");
				string signature = $"{mail.DkimSignature}\r\n";
				await writer.WriteSegmentAsync((ByteBuffer)signature);
				// bytesSent counts the source bytes, so stuffed dots and the terminator are not
				// included.
				bytesSent += signature.Length;
			}
			logger.LogInfo("Read message headers ...");
			HeaderCollection headers = await ReadHeadersAsync(reader);
			logger.LogInfo("Remove Bcc header if it exists ...");
			headers.Remove((ByteBuffer)"Bcc");
			ByteBuffer headerBuffer = headers.ToBuffer(true);
			logger.LogInfo($"Send message headers, total {headerBuffer.Length:0,0} bytes");
			await writer.WriteSegmentAsync(headerBuffer);
			bytesSent += headerBuffer.Length;
			logger.LogInfo("Start to send message body ...");
			bool endsWithLineBreak = true;
			ByteBuffer line;
			while ((line = reader.ReadLine()) != null)
			{
				bytesSent += line.Length;
				// Dot-stuffing: a body line starting with '.' (46) gets an extra '.', so the
				// server does not take it as the end of the data.
				if (line[0] == 46)
				{
					await writer.WriteToBufferAsync(new byte[1] { 46 }, 0, 1);
				}
				await writer.WriteToBufferAsync(line.Bytes, 0, line.Length);
				endsWithLineBreak = ByteBuffer.EndsWithLineBreak(line);
			}
			// The end marker must start on a new line. If the last body line already ended with
			// CRLF, ".\r\n" is enough; otherwise CRLF ".\r\n" is sent.
			byte[] terminator = (endsWithLineBreak ? new byte[3] { 46, 13, 10 } : new byte[5] { 13, 10, 46, 13, 10 });
			await writer.WriteToBufferAsync(terminator, 0, terminator.Length);
			await writer.FlushBufferAsync();
			logger.LogInfo($"Total {bytesSent:0,0} bytes sent, waiting for acknowledgement from remote server ...");
			SmtpResponse response = new SmtpResponse(await ReadReplyAsync(), serverAddress);
			foreach (RecipientSmtpResult result in sentResults.Values)
			{
				result.Response = response;
			}
			if (response.Code[0] != '2')
			{
				response.ThrowException();
			}
			connector.Statistics.OnMessageSent(bytesSent, sentResults.Count);
			// Traffic is recorded in whole kilobytes, rounded down with a minimum of 1. For
			// example, 500 bytes records 1 and 5000 bytes records 4.
			TrafficStatistics.RecordMessage((int)Math.Max(1L, bytesSent / 1024L));
		}
	}

	/// <summary>
	/// Clears both result maps before sending RSET, so DeliverMailAsync starts each message with no
	/// results left from the previous one.
	/// </summary>
	public async Task ResetAsync()
	{
		failedResults.Clear();
		sentResults.Clear();
		command = "RSET\r\n";
		await FlushCommandAsync();
		SmtpResponse response = new SmtpResponse(await ReadReplyAsync(), serverAddress);
		if (response.Code[0] != '2')
		{
			response.ThrowException();
		}
	}

	public async Task DisconnectAsync()
	{
		await QuitAsync();
	}

	/// <summary>
	/// Sends QUIT, waits for its reply and ignores any error. The finally block always closes the
	/// socket and releases the connection slot. A missing connection is a no-op.
	/// </summary>
	private async Task QuitAsync()
	{
		if (connection == null)
		{
			return;
		}
		try
		{
			connection.Timeout = 10;
			command = "QUIT\r\n";
			await FlushCommandAsync();
			await ReadReplyAsync();
		}
		catch (Exception)
		{
		}
		finally
		{
			Disconnect();
		}
	}

	private void CloseConnection()
	{
		if (connection != null)
		{
			connection.Close();
			connection = null;
		}
	}

	/// <summary>
	/// The release runs only while connectionReleased is false, so calling Disconnect twice, or
	/// after a failed connect, leaves the rate limiter and statistics untouched.
	/// </summary>
	public void Disconnect()
	{
		CloseConnection();
		if (!connectionReleased)
		{
			connectionReleased = true;
			connector.RateLimiter.ReleaseConnection(rateServer, rateDomain);
			connector.Statistics.Disconnected(rateServer);
			TrafficStatistics.RecordConnectionClosed();
		}
	}

	/// <summary>
	/// If the handshake throws, upgradingTls stays true for OpenConnectionAsync to inspect. The
	/// protocol version is logged only when the connection reports one.
	/// </summary>
	private async Task UpgradeTlsAsync()
	{
		logger.LogInfo("Start to upgrade to SSL/TLS connection ...");
		upgradingTls = true;
		await connection.StartTlsClientWithDefaultTimeoutAsync(server.Server, connector.Config.Tls);
		upgradingTls = false;
		string text = string.Empty;
		if (connection.IsSecure && !string.IsNullOrEmpty(connection.TlsProtocol))
		{
			text = $" (version={connection.TlsProtocol})";
		}
		logger.LogInfo($"SSL/TLS{text} connection is established.");
	}

	/// <summary>
	/// Example: envelopeId "abc" with Full gives " ENVID=abc RET=FULL", and a null id with Headers
	/// gives " RET=HDRS".
	/// </summary>
	private string BuildMailFromParameters(DsnFormatRequested format, string envelopeId)
	{
		string text = string.Empty;
		if (!string.IsNullOrEmpty(envelopeId))
		{
			text = $" ENVID={envelopeId}";
		}
		if (format == DsnFormatRequested.Full)
		{
			text += " RET=FULL";
		}
		else if (format == DsnFormatRequested.Headers)
		{
			text += " RET=HDRS";
		}
		return text;
	}

	private async Task MailFromAsync(MailItem mail)
	{
		// The null reverse path is sent as "MAIL FROM: <>". DSN parameters are added only when the
		// server advertised DSN.
		command = "MAIL FROM: <" + ((mail.ReturnPath == RoutingAddress.NullReversePath) ? string.Empty : mail.ReturnPath.ToString()) + ">";
		if (supportsDsn)
		{
			command += BuildMailFromParameters(mail.DsnFormat, mail.EnvelopeId);
		}
		command += "\r\n";
		await FlushCommandAsync();
		SmtpResponse response = new SmtpResponse(await ReadReplyAsync(), serverAddress);
		if (response.Code[0] != '2')
		{
			response.ThrowException();
		}
	}

	/// <summary>
	/// NEVER overrides every other flag. Otherwise the set flags are joined in the order SUCCESS,
	/// FAILURE, DELAY; for example, Success|Delay gives " NOTIFY=SUCCESS,DELAY". ORCPT is appended
	/// after the NOTIFY part.
	/// </summary>
	private string BuildRcptParameters(EnvelopeRecipient recipient)
	{
		string text = string.Empty;
		if (recipient.RequestedDsn != 0)
		{
			if ((recipient.RequestedDsn & DsnTypeRequested.Never) == DsnTypeRequested.Never)
			{
				text = " NOTIFY=NEVER";
			}
			else
			{
				List<string> list = new List<string>();
				if ((recipient.RequestedDsn & DsnTypeRequested.Success) == DsnTypeRequested.Success)
				{
					list.Add("SUCCESS");
				}
				if ((recipient.RequestedDsn & DsnTypeRequested.Failure) == DsnTypeRequested.Failure)
				{
					list.Add("FAILURE");
				}
				if ((recipient.RequestedDsn & DsnTypeRequested.Delay) == DsnTypeRequested.Delay)
				{
					list.Add("DELAY");
				}
				if (list.Count > 0)
				{
					text = " NOTIFY=";
					for (int i = 0; i < list.Count; i++)
					{
						text += list[i];
						if (i < list.Count - 1)
						{
							text += ",";
						}
					}
				}
			}
		}
		if (!string.IsNullOrEmpty(recipient.OriginalRecipient))
		{
			text += $" ORCPT={recipient.OriginalRecipient}";
		}
		return text;
	}

	private async Task<bool> RcptToAsync(EnvelopeRecipient recipient)
	{
		command = "RCPT TO: <" + recipient.Address.ToString() + ">";
		// The parameters, including ORCPT, are added only when DSN was requested and the server
		// advertised DSN.
		if (recipient.RequestedDsn != 0 && supportsDsn)
		{
			command += BuildRcptParameters(recipient);
		}
		command += "\r\n";
		await FlushCommandAsync();
		SmtpResponse response = new SmtpResponse(await ReadReplyAsync(), serverAddress);
		// A non-2xx reply rejects only this recipient: it is recorded as failed and the
		// transaction continues.
		if (response.Code[0] != '2')
		{
			failedResults.Add(recipient.Address.ToString(), new RecipientSmtpResult(recipient, response, supportsDsn));
			return false;
		}
		if (!sentResults.ContainsKey(recipient.Address.ToString()))
		{
			sentResults.Add(recipient.Address.ToString(), new RecipientSmtpResult(recipient, response, supportsDsn));
		}
		return true;
	}

	private async Task EhloOrHeloAsync()
	{
		if (!await EhloAsync(false))
		{
			await HeloAsync();
		}
	}

	/// <summary>
	/// Opportunistic TLS for Auto mode: it upgrades only when STARTTLS is advertised and answered
	/// with 2xx, and otherwise continues in plain text. After the upgrade, EHLO must be repeated
	/// and must succeed.
	/// </summary>
	private async Task NegotiateTlsAsync()
	{
		if (!await EhloAsync(false))
		{
			await HeloAsync();
		}
		if (!supportsStartTls)
		{
			return;
		}
		command = "STARTTLS\r\n";
		await FlushCommandAsync();
		string[] lines = await ReadReplyAsync();
		ParseReply(lines, out string code, out string message);
		if (code[0] != '2')
		{
			return;
		}
		await UpgradeTlsAsync();
		await EhloAsync(true);
	}

	/// <summary>
	/// Mandatory TLS: a missing STARTTLS capability or a non-2xx reply to STARTTLS throws instead
	/// of continuing unencrypted.
	/// </summary>
	private async Task StartTlsAsync()
	{
		await EhloAsync(true);
		if (!supportsStartTls)
		{
			throw new SmtpServerException("530 5.7.0 STARTTLS command is not supported by remote server!", serverAddress);
		}
		command = "STARTTLS\r\n";
		await FlushCommandAsync();
		string[] lines = await ReadReplyAsync();
		SmtpResponse smtpResponse = new SmtpResponse(lines);
		if (smtpResponse.Code[0] != '2')
		{
			smtpResponse.ThrowException();
		}
		await UpgradeTlsAsync();
		await EhloAsync(true);
	}

	private bool SupportsAuth(string mechanism)
	{
		return authMechanisms.IndexOf(mechanism) != -1;
	}

	/// <summary>
	/// LOGIN is preferred over PLAIN when the server offers both.
	/// </summary>
	private SmtpAuthType SelectAuthType()
	{
		if (SupportsAuth("LOGIN"))
		{
			return SmtpAuthType.AuthLogin;
		}
		if (SupportsAuth("PLAIN"))
		{
			return SmtpAuthType.AuthPlain;
		}
		throw new SmtpServerException("504 5.7.4 No supported authentication mechanism found on remote server!", serverAddress);
	}

	private ITextProcessor CreateAuthMechanism()
	{
		switch (SelectAuthType())
		{
		case SmtpAuthType.AuthLogin:
			return new LoginAuthMechanism();
		case SmtpAuthType.AuthPlain:
			return new PlainAuthMechanism();
		default:
			throw new SmtpServerException("504 5.7.4 No supported authentication mechanism found on remote server!", serverAddress);
		}
	}

	/// <summary>
	/// Runs only when the server requires authentication and both a user and a password are set. It
	/// loops on the server's replies: each 3xx challenge message is passed to the mechanism and its
	/// encoded answer is sent, a 2xx reply ends the loop, and any other code throws. The mechanism
	/// is always reset afterwards.
	/// </summary>
	private async Task AuthenticateAsync()
	{
		if (server.RequireAuth && !string.IsNullOrEmpty(server.User) && !string.IsNullOrEmpty(server.Password))
		{
			if (authMechanisms.Length == 0)
			{
				throw new SmtpServerException("504 5.7.4 No supported authentication mechanism found on remote server!", serverAddress);
			}
			ITextProcessor mechanism = CreateAuthMechanism();
			string user = server.User;
			string password = server.Password;
			try
			{
				command = mechanism.GetAuthCommand(user, password);
				await FlushCommandAsync(sensitive: true);
				SmtpResponse smtpResponse;
				do
				{
					smtpResponse = new SmtpResponse(await ReadReplyAsync(), serverAddress);
					if (smtpResponse.Code[0] == '3')
					{
						command = mechanism.Encode(smtpResponse.Message);
						await FlushCommandAsync(sensitive: true);
					}
					else if (smtpResponse.Code[0] != '2')
					{
						smtpResponse.ThrowException();
					}
				}
				while (smtpResponse.Code[0] != '2');
			}
			finally
			{
				mechanism?.Reset();
			}
		}
	}

	private async Task<string[]> ReadReplyAsync()
	{
		return await ReadReplyLinesAsync();
	}

	/// <summary>
	/// Reads the code from the last reply line, up to its first space, and uses "500" when that
	/// part is empty, so code[0] can be read safely; message keeps the whole line.
	/// </summary>
	private void ParseReply(string[] lines, out string code, out string message)
	{
		string text = lines[lines.Length - 1];
		int separator = text.IndexOf(' ');
		code = ((separator == -1) ? text.Trim() : text.Substring(0, separator).Trim());
		if (code.Length == 0)
		{
			code = "500";
		}
		message = text;
	}

	/// <summary>
	/// Reads a possibly multi-line reply. A line whose first '-' or space is a '-' (for example
	/// "250-PIPELINING") means more lines follow. A space (as in "250 OK") or neither character
	/// ends the reply.
	/// </summary>
	private async Task<string[]> ReadReplyLinesAsync()
	{
		List<string> lines = new List<string>();
		string text;
		int separator;
		do
		{
			text = (await connection.ReadLineAsync()).ToString();
			logger?.LogResponse(text);
			separator = text.IndexOfAny("- ".ToCharArray());
			lines.Add(text);
		}
		while (separator != -1 && text[separator] != ' ');
		return lines.ToArray();
	}

	/// <summary>
	/// MX lookup is synchronous, so it runs on the thread pool and the async caller does not block.
	/// </summary>
	private async Task<OutboundServer[]> ResolveServersAsync(OutboundServer outboundServer, MailItem mail)
	{
		return await Task.Run(() => ResolveServers(outboundServer, mail));
	}

	private OutboundServer[] ResolveServers(OutboundServer outboundServer, MailItem mail)
	{
		try
		{
			logger.LogInfo($"Resolving server for domain: {mail.FirstRecipientDomain} ...");
			// A smart host is returned unchanged except for being cloned.
			if (!outboundServer.UseDnsMx && !string.IsNullOrEmpty(outboundServer.Server))
			{
				logger.LogInfo($"Smart host specified: {outboundServer.Server}.");
				return new OutboundServer[1] { outboundServer.Clone() as OutboundServer };
			}
			logger.LogInfo("Lookup MX record ...");
			MxRecord[] records = MxResolver.QueryMx(mail.Recipients[0].Address.ToString(), outboundServer.UseExternalDns ? outboundServer.ExternalDns : null);
			// A trailing alias record is dropped when other records exist, so 3 records ending in
			// a CNAME give 2 servers, while a single CNAME record is kept.
			int count = ((records.Length > 1 && records[records.Length - 1].IsAlias) ? (records.Length - 1) : records.Length);
			OutboundServer[] servers = new OutboundServer[count];
			for (int i = 0; i < count; i++)
			{
				servers[i] = outboundServer.Clone() as OutboundServer;
				servers[i].Server = records[i].Exchange;
				// MX targets always use port 25 with Auto TLS, whatever the template server was
				// configured with.
				servers[i].Port = 25;
				servers[i].SslOption = SslOptionType.Auto;
				if (records[i].IsAlias)
				{
					records[i].Preference = 0;
					logger.LogInfo($"CNAME: {records[i].Exchange}, preference {records[i].Preference} found;");
				}
				else
				{
					logger.LogInfo($"MX: {records[i].Exchange}, preference {records[i].Preference} found;");
				}
			}
			if (servers.Length == 0)
			{
				throw new DnsQueryException(DnsQueryException.DNS_ERROR_RCODE_NAME_ERROR, mail.FirstRecipientDomain);
			}
			return servers;
		}
		catch (Exception)
		{
			connector.RateLimiter.ReleaseFailed(rateServer, rateDomain);
			throw;
		}
	}
}
