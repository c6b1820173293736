/*
 * Opens outbound TCP connections to a configured server, either directly or through a SOCKS4,
 * SOCKS5 or HTTP CONNECT proxy, and hands the connected TcpConnection to the caller. Connect and
 * ConnectAsync each build a private ProxyConnector, run the matching synchronous or awaitable
 * chain, take the finished connection and close whatever is left in a finally block. Both chains
 * share the raw socket and connection fields: each endpoint attempt replaces them, and proxy
 * handshakes write to and read from the connection that the last successful host connect left
 * behind. HTTP proxies may demand a second round with NTLM through SspiClient, reusing or
 * reopening the proxy connection depending on the response headers.
 */
using DravaZo.Outbound;
using DravaZo.Tcp;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Permissions;
using System.Text;
using System.Threading.Tasks;
internal partial class ProxyConnector
{
	/// <summary>
	/// Connected stream that the handshakes use; set once a socket connects, and cleared either by
	/// TakeConnection (the caller takes ownership) or by CloseSocket (it is closed).
	/// </summary>
	private TcpConnection connection;
	/// <summary>
	/// Socket being connected; it is set to null as soon as it is wrapped in a TcpConnection, so it
	/// is only non-null during or after a failed connect attempt.
	/// </summary>
	private Socket socket;
	/// <summary>
	/// Server settings stored by ConnectCore or ConnectCoreAsync; the exception builders and
	/// ConnectToAddressesAsync read the proxy host, target host and local bind address from it.
	/// </summary>
	private OutboundServer outboundServer;
	/// <summary>
	/// Seconds used for socket send and receive timeouts and for TcpConnection.Create on the async
	/// path; ConnectCoreAsync overwrites it from the server settings, while the synchronous path
	/// leaves it unread.
	/// </summary>
	private int timeoutSeconds = 60;
	/// <summary>
	/// Instances are made only by Connect and ConnectAsync, one per connection attempt, because the
	/// fields hold state for a single attempt.
	/// </summary>
	private ProxyConnector()
	{
	}
	/// <summary>
	/// Releases both the wrapped connection and any raw socket still held, so it serves both as
	/// cleanup before a new socket and as the final cleanup in Connect.
	/// </summary>
	private void CloseSocket()
	{
		if (this.connection != null)
		{
			this.connection.Close();
			this.connection = null;
		}
		if (this.socket != null)
		{
			// Shutdown can throw when the socket never connected; the exception is swallowed so
			// that Close in the finally block still runs and the field is cleared.
			try
			{
				this.socket.Shutdown(SocketShutdown.Both);
			}
			catch
			{
			}
			finally
			{
				this.socket.Close();
				this.socket = null;
			}
		}
	}
	/// <summary>
	/// Runs the synchronous connect chain and returns the open connection; on any failure the
	/// exception propagates after the finally block has closed every partly opened socket.
	/// </summary>
	public static TcpConnection Connect(OutboundServer server)
	{
		ProxyConnector connector = new ProxyConnector();
		TcpConnection result;
		try
		{
			connector.ConnectCore(server);
			// TakeConnection clears the field first, so the CloseSocket in the finally block
			// leaves the returned connection open and only closes leftovers.
			result = connector.TakeConnection();
		}
		finally
		{
			connector.CloseSocket();
		}
		return result;
	}
	/// <summary>
	/// Transfers ownership of the connection to the caller by returning it and nulling the field;
	/// throws NotConnected if no attempt produced a connection.
	/// </summary>
	private TcpConnection TakeConnection()
	{
		if (this.connection == null)
		{
			throw new SocketException((int)SocketError.NotConnected);
		}
		TcpConnection result = this.connection;
		this.connection = null;
		return result;
	}
	/// <summary>
	/// Tries each host name in order and stops at the first one that connects; failures on earlier
	/// hosts are dropped and only the last host's exception is rethrown.
	/// </summary>
	private void ConnectToHosts(string[] hosts, int port)
	{
		if (hosts == null || hosts.Length == 0)
		{
			throw new SocketException((int)SocketError.HostNotFound);
		}
		for (int i = 0; i < hosts.Length; i++)
		{
			try
			{
				this.ConnectToHost(hosts[i], port);
			}
			catch
			{
				if (i == hosts.Length - 1)
				{
					throw;
				}
				continue;
			}
			break;
		}
	}
	/// <summary>
	/// An IP literal is connected to directly; any other string is resolved through DNS and every
	/// returned address is tried in turn.
	/// </summary>
	private void ConnectToHost(string host, int port)
	{
		IPAddress address;
		if (IPAddress.TryParse(host, out address))
		{
			this.ConnectToEndpoint(address, port);
			return;
		}
		IPAddress[] addresses = Dns.GetHostEntry(host).AddressList;
		if (addresses == null || addresses.Length == 0)
		{
			throw new SocketException((int)SocketError.HostNotFound);
		}
		this.ConnectToAddresses(addresses, port);
	}
	/// <summary>
	/// Tries the resolved addresses in DNS order; for example, with [IPv6, IPv4] a failing IPv6
	/// connect moves on to IPv4, and only a failure on the final address is rethrown.
	/// </summary>
	private void ConnectToAddresses(IPAddress[] addresses, int port)
	{
		if (addresses == null || addresses.Length == 0)
		{
			throw new SocketException((int)SocketError.HostNotFound);
		}
		for (int i = 0; i < addresses.Length; i++)
		{
			try
			{
				this.ConnectToEndpoint(addresses[i], port);
			}
			catch
			{
				if (i == addresses.Length - 1)
				{
					throw;
				}
				continue;
			}
			break;
		}
	}
	/// <summary>
	/// Blocking connect: the loop waits on the async handle in 100 ms slices until the connect
	/// completes, then EndConnect rethrows any connect error.
	/// </summary>
	private void ConnectToEndpoint(IPAddress address, int port)
	{
		this.CreateSocket(address);
		IPEndPoint endPoint = new IPEndPoint(address, port);
		IAsyncResult asyncResult = this.socket.BeginConnect(endPoint, null, null);
		while (!asyncResult.AsyncWaitHandle.WaitOne(100, false))
		{
		}
		this.socket.EndConnect(asyncResult);
		// On success the socket is wrapped and the raw field is cleared so that CloseSocket will
		// not close a socket now owned by the connection; 600 fills the same argument the async
		// path takes from timeoutSeconds.
		this.connection = TcpConnection.Create(this.socket, 600);
		this.socket = null;
	}
	/// <summary>
	/// CloseSocket first drops any earlier connection or socket, so a retry or a reconnect to the
	/// proxy never leaves the earlier one open; the new socket uses the target address family.
	/// </summary>
	private void CreateSocket(IPAddress address)
	{
		this.CloseSocket();
		this.socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
	}
	/// <summary>
	/// Entry of the synchronous chain: stores the server for later error messages, then connects
	/// either via the configured proxy or straight to Server:Port.
	/// </summary>
	private void ConnectCore(OutboundServer server)
	{
		if (server == null)
		{
			throw new ArgumentNullException("server");
		}
		this.outboundServer = server;
		if (server.UseProxy)
		{
			this.ConnectThroughProxy(server);
			return;
		}
		this.ConnectToHost(server.Server, server.Port);
	}
	/// <summary>
	/// Picks the handshake from the proxy protocol; anything that is neither Socks5 nor Socks4 is
	/// handled as an HTTP CONNECT proxy.
	/// </summary>
	private void ConnectThroughProxy(OutboundServer server)
	{
		ProxyProtocol protocol = server.Proxy.Protocol;
		if (protocol == ProxyProtocol.Socks5)
		{
			this.ConnectSocks5(server);
			return;
		}
		if (protocol == ProxyProtocol.Socks4)
		{
			this.ConnectSocks4(server);
			return;
		}
		this.ConnectHttpProxy(server);
	}
	/// <summary>
	/// SOCKS4 carries only an IPv4 destination, so an IPv6 literal is rejected and a host name is
	/// resolved locally to find an IPv4 address to send.
	/// </summary>
	private void ConnectSocks4(OutboundServer server)
	{
		IPAddress address;
		if (IPAddress.TryParse(server.Server, out address))
		{
			if (address.AddressFamily != AddressFamily.InterNetwork)
			{
				throw new Exception("Socks4 Proxy only supports IPv4 Address!");
			}
			this.ConnectToHost(server.Proxy.Server, server.Proxy.Port);
			this.SendSocks4Request(address, server.Port, server.Proxy.User);
			return;
		}
		// For a host name, each IPv4 address found gets a fresh proxy connection and request; the
		// first accepted request returns, non-IPv4 entries are skipped and a failure is rethrown
		// only on the final entry.
		int connected = 0;
		IPHostEntry entry = Dns.GetHostEntry(server.Server);
		for (int i = 0; i < entry.AddressList.Length; i++)
		{
			try
			{
				if (entry.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
				{
					this.ConnectToHost(server.Proxy.Server, server.Proxy.Port);
					this.SendSocks4Request(entry.AddressList[i], server.Port, server.Proxy.User);
					connected++;
					return;
				}
			}
			catch
			{
				if (i == entry.AddressList.Length - 1)
				{
					throw;
				}
			}
		}
		// Reached when the loop ends without a successful IPv4 request.
		if (connected == 0)
		{
			throw new Exception("Socks4 Proxy only supports IPv4 Address!");
		}
	}
	/// <summary>
	/// Builds a SOCKS4 CONNECT request: version 4, command 1, 2-byte port, 4-byte IPv4 address, the
	/// user id and a closing zero byte, which gives the 9 + user length size.
	/// </summary>
	private unsafe byte[] BuildSocks4Request(IPAddress address, int port, string user)
	{
		byte[] userBytes = Encoding.ASCII.GetBytes(user);
		byte[] request = new byte[9 + userBytes.Length];
		fixed (byte* ptr = request)
		{
			// The cursor advances one byte per write, so the order of the writes below is the wire
			// order.
			byte* cursor = ptr;
			*(cursor++) = 4;
			*(cursor++) = 1;
			// BitConverter yields host byte order; copying the bytes in reverse puts them
			// big-endian on a little-endian host, e.g. port 8080 (0x1F90) is written 0x1F, 0x90.
			byte[] portBytes = BitConverter.GetBytes((ushort)port);
			for (int i = portBytes.Length - 1; i >= 0; i--)
			{
				*(cursor++) = portBytes[i];
			}
			byte[] addressBytes = address.GetAddressBytes();
			for (int i = 0; i < addressBytes.Length; i++)
			{
				*(cursor++) = addressBytes[i];
			}
			for (int i = 0; i < userBytes.Length; i++)
			{
				*(cursor++) = userBytes[i];
			}
			*(cursor++) = 0;
		}
		return request;
	}
	/// <summary>
	/// The second byte of the 8-byte SOCKS4 reply is the status: 90 means granted and returns
	/// normally, and 91 to 93 or any other value raise a ProxyServerException carrying that code.
	/// </summary>
	private void CheckSocks4Reply(byte[] reply)
	{
		byte b = reply[1];
		if (b != 90)
		{
			switch (b)
			{
			case 91:
				throw new ProxyServerException(b, "Request rejected or failed", this.outboundServer.Proxy.Server, this.outboundServer.Server);
			case 92:
				throw new ProxyServerException(b, "Request rejected becasue SOCKS server cannot connect to identd on the client", this.outboundServer.Proxy.Server, this.outboundServer.Server);
			case 93:
				throw new ProxyServerException(b, "Request rejected because the client program and identd report different user-ids", this.outboundServer.Proxy.Server, this.outboundServer.Server);
			default:
				throw new ProxyServerException(b, "Unknown error with socks4 proxy server", this.outboundServer.Proxy.Server, this.outboundServer.Server);
			}
		}
	}
	/// <summary>
	/// Sends the request on the proxy connection and reads exactly the 8-byte reply before checking
	/// it; the rest of the reply is not inspected.
	/// </summary>
	private void SendSocks4Request(IPAddress address, int port, string user)
	{
		byte[] request = this.BuildSocks4Request(address, port, user);
		this.connection.Write(request, 0, request.Length);
		byte[] reply = new byte[8];
		this.connection.ReadFully(reply, 0, reply.Length);
		this.CheckSocks4Reply(reply);
	}
	/// <summary>
	/// SOCKS5 handshake: greeting, optional username/password round, then a CONNECT request, with
	/// each reply read fully before the next step.
	/// </summary>
	private void ConnectSocks5(OutboundServer server)
	{
		this.ConnectToHost(server.Proxy.Server, server.Proxy.Port);
		// Username/password is offered only when both user and password are non-empty; otherwise
		// only the no-authentication method is offered.
		byte[] greeting = this.BuildSocks5Greeting(server.Proxy.User.Length > 0 && server.Proxy.Password.Length > 0);
		this.connection.Write(greeting, 0, greeting.Length);
		byte[] methodReply = new byte[2];
		this.connection.ReadFully(methodReply, 0, methodReply.Length);
		// The method reply is [version, chosen method]; 255 means the proxy accepted none of the
		// offered methods.
		if (methodReply[1] == 255)
		{
			throw new ProxyServerException(255, "None of the authentication method was accepted by socks5 proxy server", this.outboundServer.Proxy.Server, this.outboundServer.Server);
		}
		// Method 2 requires the username/password round; a reply of 0 skips it and goes straight
		// to the CONNECT request.
		if (methodReply[1] == 2)
		{
			if (server.Proxy.User.Length == 0 || server.Proxy.Password.Length == 0)
			{
				throw new ProxyServerException(2, "User authentication is required by socks5 proxy server", this.outboundServer.Proxy.Server, this.outboundServer.Server);
			}
			byte[] authRequest = this.BuildSocks5AuthRequest(server);
			this.connection.Write(authRequest, 0, authRequest.Length);
			byte[] authReply = new byte[2];
			this.connection.ReadFully(authReply, 0, authReply.Length);
			// The auth reply is [version, status]; any non-zero status is reported as bad
			// credentials.
			if (authReply[1] != 0)
			{
				throw new ProxyServerException(authReply[1], "Socks5 Proxy Bad Username/Password", this.outboundServer.Proxy.Server, this.outboundServer.Server);
			}
		}
		byte[] connectRequest = this.BuildSocks5ConnectRequest(server);
		this.connection.Write(connectRequest, 0, connectRequest.Length);
		// Only the first 5 bytes are read here: enough to see the status and address type plus the
		// first address byte, which for a domain name is its length.
		byte[] connectReply = new byte[5];
		this.connection.ReadFully(connectReply, 0, connectReply.Length);
		this.CheckSocks5Reply(connectReply);
		// The remaining bound address and port bytes are read and discarded so that nothing of the
		// reply is left on the stream.
		byte[] replyRemainder = new byte[this.GetSocks5ReplyRemainder(connectReply)];
		this.connection.ReadFully(replyRemainder, 0, replyRemainder.Length);
	}
	/// <summary>
	/// Counts the reply bytes still unread after the first 5: IPv4 (type 1) has 4 address + 2 port
	/// bytes, minus the one already read, giving 5; IPv6 (type 4) gives 16 + 2 - 1 = 17; a domain
	/// (type 3) has reply[4] as its length, so length + 2 port bytes remain.
	/// </summary>
	private int GetSocks5ReplyRemainder(byte[] reply)
	{
		byte b = reply[3];
		int result;
		if (b != 1)
		{
			if (b != 4)
			{
				result = reply[4] + 2;
			}
			else
			{
				result = 17;
			}
		}
		else
		{
			result = 5;
		}
		return result;
	}
	/// <summary>
	/// Maps the status byte of the SOCKS5 reply: 0 is success and returns; 1 to 8 and any unknown
	/// code raise a ProxyServerException carrying that byte.
	/// </summary>
	private void CheckSocks5Reply(byte[] reply)
	{
		byte b = reply[1];
		switch (b)
		{
		case 0:
			return;
		case 1:
			throw new ProxyServerException(b, "General SOCKS server failure", this.outboundServer.Proxy.Server, this.outboundServer.Server);
		case 2:
			throw new ProxyServerException(b, "Connection not allowed by ruleset", this.outboundServer.Proxy.Server, this.outboundServer.Server);
		case 3:
			throw new ProxyServerException(b, "Network unreachable", this.outboundServer.Proxy.Server, this.outboundServer.Server);
		case 4:
			throw new ProxyServerException(b, "Host unreachable", this.outboundServer.Proxy.Server, this.outboundServer.Server);
		case 5:
			throw new ProxyServerException(b, "Connection refused", this.outboundServer.Proxy.Server, this.outboundServer.Server);
		case 6:
			throw new ProxyServerException(b, "TTL expired", this.outboundServer.Proxy.Server, this.outboundServer.Server);
		case 7:
			throw new ProxyServerException(b, "Command not supported", this.outboundServer.Proxy.Server, this.outboundServer.Server);
		case 8:
			throw new ProxyServerException(b, "Address type not supported", this.outboundServer.Proxy.Server, this.outboundServer.Server);
		default:
			throw new ProxyServerException(b, "Unknown error with socks5 proxy server", this.outboundServer.Proxy.Server, this.outboundServer.Server);
		}
	}
	/// <summary>
	/// Builds a SOCKS5 CONNECT request: version 5, command 1, reserved 0, address type, address,
	/// then the port in big-endian order.
	/// </summary>
	private unsafe byte[] BuildSocks5ConnectRequest(OutboundServer server)
	{
		byte[] portBytes = BitConverter.GetBytes((ushort)server.Port);
		IPAddress ipaddress;
		byte[] result;
		if (IPAddress.TryParse(server.Server, out ipaddress))
		{
			// IP literals other than IPv4 or IPv6 are refused with code 8, the same code the proxy
			// uses for an unsupported address type.
			if (ipaddress.AddressFamily != AddressFamily.InterNetwork && ipaddress.AddressFamily != AddressFamily.InterNetworkV6)
			{
				throw new ProxyServerException(8, "Unknown dest AddressFamily", this.outboundServer.Proxy.Server, this.outboundServer.Server);
			}
			byte[] addressBytes = ipaddress.GetAddressBytes();
			// 4 header bytes + address + 2 port bytes, e.g. 10 bytes for IPv4 and 22 for IPv6.
			byte[] request = new byte[6 + addressBytes.Length];
			fixed (byte* ptr = request)
			{
				byte* cursor = ptr;
				*(cursor++) = 5;
				*(cursor++) = 1;
				*(cursor++) = 0;
				*(cursor++) = (byte)((ipaddress.AddressFamily == AddressFamily.InterNetwork) ? 1 : 4);
				for (int i = 0; i < addressBytes.Length; i++)
				{
					*(cursor++) = addressBytes[i];
				}
				for (int j = portBytes.Length - 1; j >= 0; j--)
				{
					*(cursor++) = portBytes[j];
				}
			}
			result = request;
		}
		else
		{
			// A name that is not an IP literal is sent as a domain (type 3) so the proxy resolves
			// it; the extra length byte makes the size 7 + name length.
			byte[] hostBytes = Encoding.ASCII.GetBytes(server.Server);
			byte[] request = new byte[7 + hostBytes.Length];
			fixed (byte* ptr = request)
			{
				byte* cursor = ptr;
				*(cursor++) = 5;
				*(cursor++) = 1;
				*(cursor++) = 0;
				*(cursor++) = 3;
				*(cursor++) = (byte)hostBytes.Length;
				for (int k = 0; k < hostBytes.Length; k++)
				{
					*(cursor++) = hostBytes[k];
				}
				for (int l = portBytes.Length - 1; l >= 0; l--)
				{
					*(cursor++) = portBytes[l];
				}
			}
			result = request;
		}
		return result;
	}
	/// <summary>
	/// Builds the username/password sub-negotiation: version 1, user length, user bytes, password
	/// length, password bytes, hence the 3 + user + password size.
	/// </summary>
	private unsafe byte[] BuildSocks5AuthRequest(OutboundServer server)
	{
		byte[] userBytes = Encoding.ASCII.GetBytes(server.Proxy.User);
		byte[] passwordBytes = Encoding.ASCII.GetBytes(server.Proxy.Password);
		byte[] request = new byte[userBytes.Length + passwordBytes.Length + 3];
		fixed (byte* ptr = request)
		{
			byte* cursor = ptr;
			*(cursor++) = 1;
			*(cursor++) = (byte)userBytes.Length;
			for (int i = 0; i < userBytes.Length; i++)
			{
				*(cursor++) = userBytes[i];
			}
			*(cursor++) = (byte)passwordBytes.Length;
			for (int i = 0; i < passwordBytes.Length; i++)
			{
				*(cursor++) = passwordBytes[i];
			}
		}
		return request;
	}
	private byte[] BuildSocks5Greeting(bool withAuth)
	{
		// version 5; methods: 0 = no authentication, 2 = username/password
		if (withAuth)
		{
			return new byte[] { 5, 2, 0, 2 };
		}
		return new byte[] { 5, 1, 0 };
	}
	/// <summary>
	/// Builds a CONNECT request for Server:Port with fixed headers; extraHeader must already end in
	/// CRLF, and the final CRLF closes the header block.
	/// </summary>
	private byte[] BuildHttpConnectRequest(OutboundServer server, string extraHeader = null)
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append(string.Format("CONNECT {0}:{1} HTTP/1.1\r\n", server.Server, server.Port));
		stringBuilder.Append("User-Agent: Oauth Connector\r\n");
		stringBuilder.Append(string.Format("Host: {0}:{1}\r\n", server.Server, server.Port));
		stringBuilder.Append("Content-Length: 0\r\n");
		stringBuilder.Append("Proxy-Connection: Keep-Alive\r\n");
		if (!string.IsNullOrEmpty(extraHeader))
		{
			stringBuilder.Append(extraHeader);
		}
		stringBuilder.Append("\r\n");
		return Encoding.ASCII.GetBytes(stringBuilder.ToString());
	}
	/// <summary>
	/// HTTP proxy flow: CONNECT with Basic credentials when present; 200 succeeds, a 4xx with
	/// credentials configured may continue with NTLM, and every other outcome throws with the
	/// trimmed status line.
	/// </summary>
	private void ConnectHttpProxy(OutboundServer server)
	{
		this.ConnectToHost(server.Proxy.Server, server.Proxy.Port);
		byte[] request = this.BuildHttpConnectRequest(server, this.GetBasicAuthorizationHeader(server));
		this.connection.Write(request, 0, request.Length);
		List<ByteBuffer> headers = this.ReadHeaders();
		string statusLine = headers[0].ToString();
		int statusCode = ProxyConnector.ParseStatusCode(headers[0].GetBytes());
		if (statusCode == 200)
		{
			return;
		}
		// Only 4xx responses can lead to an authentication retry; for example 502 or 302 fails
		// here at once.
		if (statusCode < 400 || statusCode >= 500)
		{
			throw new ProxyServerException(statusCode, statusLine.Trim(",.!\r\n \t".ToCharArray()), this.outboundServer.Proxy.Server, this.outboundServer.Server);
		}
		if (server.Proxy.User.Length == 0 || server.Proxy.Password.Length == 0)
		{
			throw new ProxyServerException(statusCode, statusLine.Trim(",.!\r\n \t".ToCharArray()), this.outboundServer.Proxy.Server, this.outboundServer.Server);
		}
		// GetAuthenticateSchemes adds a space after each value, so a bare "NTLM" header or one
		// carrying a token both match "NTLM ".
		if (ProxyConnector.GetAuthenticateSchemes(headers).IndexOf("NTLM ") != -1)
		{
			// If the proxy said it would close the connection after the 407, a new connection to
			// the proxy is opened (CreateSocket closes the old one) before the NTLM round starts.
			if (this.IsConnectionClosed(headers))
			{
				this.ConnectToHost(server.Proxy.Server, server.Proxy.Port);
			}
			this.AuthenticateNtlm(server);
			return;
		}
		throw new ProxyServerException(statusCode, statusLine.Trim(";,.!\r\n \t".ToCharArray()) + "; No authentication mechanism found", this.outboundServer.Proxy.Server, this.outboundServer.Server);
	}
	/// <summary>
	/// Returns true when a Proxy-Connection or Connection header, matched case-insensitively on its
	/// name, has the value Close after trimming.
	/// </summary>
	private bool IsConnectionClosed(IEnumerable<ByteBuffer> headers)
	{
		ByteBuffer proxyConnectionName = new ByteBuffer("Proxy-Connection:", Encoding.UTF8);
		ByteBuffer connectionName = new ByteBuffer("Connection:", Encoding.UTF8);
		foreach (ByteBuffer current in headers)
		{
			if (ByteBuffer.CompareRange(current, 0, proxyConnectionName, 0, proxyConnectionName.Length, true) == 0)
			{
				if (ByteBuffer.Compare(current.Skip(proxyConnectionName.Length).Trim(), (ByteBuffer)"Close", true) == 0)
				{
					return true;
				}
			}
			else if (ByteBuffer.CompareRange(current, 0, connectionName, 0, connectionName.Length, true) == 0 && ByteBuffer.Compare(current.Skip(connectionName.Length).Trim(), (ByteBuffer)"Close", true) == 0)
			{
				return true;
			}
		}
		return false;
	}
	/// <summary>
	/// Returns a Proxy-Authorization Basic header line with base64 of user:password (58 is ':'),
	/// e.g. user "a" and password "b" give "YTpi"; returns null when either part is null or empty,
	/// so no header is added.
	/// </summary>
	private string GetBasicAuthorizationHeader(OutboundServer server)
	{
		string result;
		if (string.IsNullOrEmpty(server.Proxy.User) || string.IsNullOrEmpty(server.Proxy.Password))
		{
			result = null;
		}
		else
		{
			byte[] userBytes = Encoding.ASCII.GetBytes(server.Proxy.User);
			byte[] passwordBytes = Encoding.ASCII.GetBytes(server.Proxy.Password);
			byte[] credentials = new byte[userBytes.Length + 1 + passwordBytes.Length];
			Buffer.BlockCopy(userBytes, 0, credentials, 0, userBytes.Length);
			credentials[userBytes.Length] = 58;
			Buffer.BlockCopy(passwordBytes, 0, credentials, userBytes.Length + 1, passwordBytes.Length);
			result = string.Format("Proxy-Authorization: Basic {0}\r\n", Base64Encoder.Encode(credentials, 0, credentials.Length, false, 76).ToString());
		}
		return result;
	}
	/// <summary>
	/// Sends one CONNECT with Basic credentials and throws unless the proxy answers 200.
	/// </summary>
	private void SendBasicConnectRequest(OutboundServer server)
	{
		string header = this.GetBasicAuthorizationHeader(server);
		byte[] request = this.BuildHttpConnectRequest(server, header);
		this.connection.Write(request, 0, request.Length);
		List<ByteBuffer> headers = this.ReadHeaders();
		string statusLine = headers[0].ToString();
		int statusCode = ProxyConnector.ParseStatusCode(headers[0].GetBytes());
		if (statusCode != 200)
		{
			throw new ProxyServerException(statusCode, statusLine.Trim(";,.!\r\n \t".ToCharArray()), this.outboundServer.Proxy.Server, this.outboundServer.Server);
		}
	}
	/// <summary>
	/// Takes the value of the first Proxy-Authenticate header and drops everything up to the first
	/// space, so "NTLM abc=" yields "abc="; with no such header it returns ByteBuffer.Empty.
	/// </summary>
	private ByteBuffer GetNtlmChallenge(IEnumerable<ByteBuffer> headers)
	{
		ByteBuffer authenticateName = new ByteBuffer("Proxy-Authenticate:", Encoding.UTF8);
		foreach (ByteBuffer current in headers)
		{
			if (ByteBuffer.CompareRange(current, 0, authenticateName, 0, authenticateName.Length, true) == 0)
			{
				ByteBuffer challenge = current.Skip(authenticateName.Length).Trim();
				int separator = challenge.IndexOfByte(32);
				if (separator != -1)
				{
					challenge = challenge.Skip(separator + 1);
				}
				return challenge;
			}
		}
		return ByteBuffer.Empty;
	}
	/// <summary>
	/// NTLM round over the current proxy connection: sends the first token, expects a 4xx carrying
	/// a challenge, answers it with a second token and then requires 200.
	/// </summary>
	private void AuthenticateNtlm(OutboundServer server)
	{
		SspiClient sspi = new SspiClient();
		try
		{
			sspi.Initialize("NTLM", server.Proxy.User, server.Proxy.Password);
			// A null input asks SspiClient for the opening token; the reply to it must carry the
			// challenge used in the second call.
			byte[] token = sspi.Authenticate(null);
			string header = string.Format("Proxy-Authorization: NTLM {0}\r\n", Base64Encoder.Encode(token, 0, token.Length, false, 76).ToString());
			byte[] request = this.BuildHttpConnectRequest(server, header);
			this.connection.Write(request, 0, request.Length);
			List<ByteBuffer> headers = this.ReadHeaders();
			string statusLine = headers[0].ToString();
			int statusCode = ProxyConnector.ParseStatusCode(headers[0].GetBytes());
			// A proxy may accept the connection right after the first token, in which case no
			// challenge round follows.
			if (statusCode == 200)
			{
				return;
			}
			if (statusCode < 400 || statusCode >= 500)
			{
				throw new ProxyServerException(statusCode, statusLine.Trim(";,.!\r\n \t".ToCharArray()), this.outboundServer.Proxy.Server, this.outboundServer.Server);
			}
			ByteBuffer challenge = this.GetNtlmChallenge(headers);
			// A 4xx without a Proxy-Authenticate challenge cannot continue, so the status line is
			// reported.
			if (ByteBuffer.IsNullOrEmpty(challenge))
			{
				throw new ProxyServerException(statusCode, statusLine.Trim(";,.!\r\n \t".ToCharArray()), this.outboundServer.Proxy.Server, this.outboundServer.Server);
			}
			// The base64 challenge is decoded and passed to SspiClient, and its answer is sent in
			// a new CONNECT request on the same connection.
			token = sspi.Authenticate(Base64Encoder.Decode(challenge.GetBytes(), 0, challenge.Length));
			header = string.Format("Proxy-Authorization: NTLM {0}\r\n", Base64Encoder.Encode(token, 0, token.Length, false, 76).ToString());
			request = this.BuildHttpConnectRequest(server, header);
			this.connection.Write(request, 0, request.Length);
			headers = this.ReadHeaders();
			statusLine = headers[0].ToString();
			statusCode = ProxyConnector.ParseStatusCode(headers[0].GetBytes());
			if (statusCode != 200)
			{
				throw new ProxyServerException(statusCode, statusLine.Trim(";,.!\r\n \t".ToCharArray()), this.outboundServer.Proxy.Server, this.outboundServer.Server);
			}
		}
		finally
		{
			// ReleaseResources runs in every outcome, including exceptions thrown by the
			// handshake.
			if (sspi != null)
			{
				sspi.ReleaseResources();
			}
		}
	}
	/// <summary>
	/// Joins every Proxy-Authenticate value, upper-cased and each followed by a space, e.g. "Basic
	/// realm=x" and "NTLM" give "BASIC REALM=X NTLM ".
	/// </summary>
	private static string GetAuthenticateSchemes(IEnumerable<ByteBuffer> headers)
	{
		string schemes = "";
		ByteBuffer authenticateName = new ByteBuffer("Proxy-Authenticate:", Encoding.UTF8);
		foreach (ByteBuffer current in headers)
		{
			if (ByteBuffer.CompareRange(current, 0, authenticateName, 0, authenticateName.Length, true) == 0)
			{
				schemes += current.Skip(authenticateName.Length).Trim().ToString().ToUpper();
				schemes += " ";
			}
		}
		return schemes;
	}
	/// <summary>
	/// Takes the second whitespace-separated field of the status line as the code, e.g. "HTTP/1.1
	/// 407 Proxy Authentication Required" gives 407; a missing separator or a non-numeric field
	/// gives 500.
	/// </summary>
	private static int ParseStatusCode(byte[] statusLine)
	{
		int result = 500;
		ByteBuffer buffer = (ByteBuffer)statusLine;
		int separator = buffer.IndexOfAny(new byte[]
		{
			32,
			9
		});
		if (separator == -1)
		{
			result = 500;
		}
		else
		{
			buffer = buffer.Skip(separator + 1).Trim();
			separator = buffer.IndexOfAny(new byte[]
			{
				32,
				9
			});
			string codeText = (separator != -1) ? buffer.Substring(0, separator).ToString() : buffer.ToString();
			if (!int.TryParse(codeText, out result))
			{
				result = 500;
			}
		}
		return result;
	}
	/// <summary>
	/// Reads header lines until the blank line, keeping each line with the status line first, then
	/// reads and discards any body so that the next response on the same connection starts at its
	/// status line.
	/// </summary>
	private List<ByteBuffer> ReadHeaders()
	{
		List<ByteBuffer> list = new List<ByteBuffer>();
		int contentLength = 0;
		ByteBuffer contentLengthName = new ByteBuffer("Content-Length:", Encoding.UTF8);
		while (true)
		{
			ByteBuffer line = this.connection.ReadLine();
			if (ByteBuffer.IsLineBreak(line))
			{
				break;
			}
			// A Content-Length header that does not parse resets the length to 0, so no body is
			// read.
			if (ByteBuffer.CompareRange(line, 0, contentLengthName, 0, contentLengthName.Length, true) == 0 && !int.TryParse(line.Skip(contentLengthName.Length).Trim().ToString(), out contentLength))
			{
				contentLength = 0;
			}
			list.Add(line);
		}
		// Called after the blank line and before the body reads.
		this.connection.FlushReadBuffer();
		int readCount;
		// The body is drained in chunks of at most 4096 bytes, e.g. 5000 bytes take one 4096-byte
		// read and then one of 904 or fewer, looping until the count reaches zero.
		for (int i = contentLength; i > 0; i -= readCount)
		{
			byte[] buffer = new byte[4097];
			readCount = this.connection.Read(buffer, 0, ((i > 4096) ? 4096 : i));
		}
		return list;
	}
	/// <summary>
	/// Async counterpart of Connect with the same ownership rule: the connection is taken before
	/// the finally block closes any leftovers.
	/// </summary>
	public static async Task<TcpConnection> ConnectAsync(OutboundServer server)
	{
		ProxyConnector connector = new ProxyConnector();
		try
		{
			await connector.ConnectCoreAsync(server);
			return connector.TakeConnection();
		}
		finally
		{
			connector.CloseSocket();
		}
	}
	/// <summary>
	/// Unlike the synchronous chain, this one copies the server's timeout into timeoutSeconds
	/// before the first socket is made, so every socket and connection below uses it.
	/// </summary>
	private async Task ConnectCoreAsync(OutboundServer server)
	{
		if (server == null)
		{
			throw new ArgumentNullException("server");
		}
		this.outboundServer = server;
		this.timeoutSeconds = server.TimeoutInSeconds;
		if (server.UseProxy)
		{
			await this.ConnectThroughProxyAsync(server);
		}
		else
		{
			await this.ConnectToHostAsync(server.Server, server.Port);
		}
	}
	/// <summary>
	/// Async form of ConnectToHosts: the first host to connect returns, and only the last host's
	/// failure is rethrown.
	/// </summary>
	private async Task ConnectToHostsAsync(string[] hosts, int port)
	{
		if (hosts == null || hosts.Length == 0)
		{
			throw new SocketException((int)SocketError.HostNotFound);
		}
		for (int i = 0; i < hosts.Length; i++)
		{
			try
			{
				await this.ConnectToHostAsync(hosts[i], port);
				return;
			}
			catch
			{
				if (i == hosts.Length - 1)
				{
					throw;
				}
			}
		}
	}
	/// <summary>
	/// Resolves host names with the async DNS call; IP literals skip resolution.
	/// </summary>
	private async Task ConnectToHostAsync(string host, int port)
	{
		IPAddress address;
		if (IPAddress.TryParse(host, out address))
		{
			await this.ConnectToEndpointAsync(address, port);
			return;
		}
		IPAddress[] addresses = (await Dns.GetHostEntryAsync(host)).AddressList;
		if (addresses == null || addresses.Length == 0)
		{
			throw new SocketException((int)SocketError.HostNotFound);
		}
		await this.ConnectToAddressesAsync(addresses, port);
	}
	/// <summary>
	/// Connects from a given local IP: only remote addresses of the same family as the local one
	/// are kept, e.g. an IPv4 local address with [IPv6, IPv4] resolved tries only the IPv4 entry.
	/// </summary>
	private async Task ConnectBoundAsync(IPAddress[] addresses, int port, string localAddress)
	{
		IPAddress localIPAddress;
		if (!IPAddress.TryParse(localAddress, out localIPAddress))
		{
			// A local address that is not an IP literal cannot be bound, so this fails before any
			// socket is created.
			throw new Exception(string.Format("An invalid local IP address [{0}] was specified for binding", localAddress));
		}
		int count = 0;
		IPAddress[] matched = new IPAddress[addresses.Length];
		for (int i = 0; i < addresses.Length; i++)
		{
			if (localIPAddress.AddressFamily == addresses[i].AddressFamily)
			{
				matched[count] = addresses[i];
				count++;
			}
		}
		// No remote address shares the local address family, so no bound connect can be tried.
		if (count == 0)
		{
			throw new Exception(string.Format("Local IP address [{0}] was failed to bind the remote connection to [{1}:{2}]", localAddress, addresses[0].ToString(), port));
		}
		// Port 0 lets the system pick the local port while fixing the local address.
		IPEndPoint localEndPoint = new IPEndPoint(localIPAddress, 0);
		for (int i = 0; i < count; i++)
		{
			try
			{
				await this.ConnectToEndpointBoundAsync(matched[i], port, localEndPoint);
				return;
			}
			catch (SocketException ex)
			{
				// On the last candidate, these socket errors are replaced by an exception naming
				// the local address and the remote endpoint; other errors on the last candidate
				// are rethrown as they are.
				if (ex.SocketErrorCode == SocketError.NetworkUnreachable || ex.SocketErrorCode == SocketError.AddressNotAvailable || ex.SocketErrorCode == SocketError.OperationNotSupported || ex.SocketErrorCode == SocketError.Fault || ex.SocketErrorCode == SocketError.AddressFamilyNotSupported)
				{
					if (i == count - 1)
					{
						throw new Exception(string.Format("Local IP address [{0}] was failed to bind the remote connection to [{1}:{2}]", localAddress, addresses[i].ToString(), port));
					}
				}
				if (i == count - 1)
				{
					throw;
				}
			}
			catch
			{
				if (i == count - 1)
				{
					throw;
				}
			}
		}
	}
	/// <summary>
	/// When the server names a local address, every attempt goes through the bound path; otherwise
	/// addresses are tried in order as in the synchronous form.
	/// </summary>
	private async Task ConnectToAddressesAsync(IPAddress[] addresses, int port)
	{
		if (addresses == null || addresses.Length == 0)
		{
			throw new SocketException((int)SocketError.HostNotFound);
		}
		if (!string.IsNullOrEmpty(this.outboundServer.LocalAddress))
		{
			await this.ConnectBoundAsync(addresses, port, this.outboundServer.LocalAddress);
			return;
		}
		for (int i = 0; i < addresses.Length; i++)
		{
			try
			{
				await this.ConnectToEndpointAsync(addresses[i], port);
				return;
			}
			catch
			{
				if (i == addresses.Length - 1)
				{
					throw;
				}
			}
		}
	}
	/// <summary>
	/// Sets send and receive timeouts in milliseconds before connecting, e.g. 30 seconds becomes
	/// 30000, then wraps the socket and clears the field as the synchronous form does.
	/// </summary>
	private async Task ConnectToEndpointAsync(IPAddress address, int port)
	{
		this.CreateSocket(address);
		this.socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, this.timeoutSeconds * 1000);
		this.socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, this.timeoutSeconds * 1000);
		await this.ConnectSocketAsync(address, port);
		this.connection = TcpConnection.Create(this.socket, this.timeoutSeconds);
		this.socket = null;
	}
	/// <summary>
	/// Same as ConnectToEndpointAsync, but the socket is bound to the local endpoint first, which
	/// has to happen before the connect.
	/// </summary>
	private async Task ConnectToEndpointBoundAsync(IPAddress address, int port, EndPoint localEndPoint)
	{
		this.CreateSocket(address);
		this.socket.Bind(localEndPoint);
		this.socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, this.timeoutSeconds * 1000);
		this.socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, this.timeoutSeconds * 1000);
		await this.ConnectSocketAsync(address, port);
		this.connection = TcpConnection.Create(this.socket, this.timeoutSeconds);
		this.socket = null;
	}
	/// <summary>
	/// Wraps the socket's BeginConnect/EndConnect pair in a Task through Task.Factory.FromAsync so
	/// the connect can be awaited; a connect error surfaces as the task's exception.
	/// </summary>
	[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true)]
	public Task ConnectSocketAsync(IPAddress address, int port)
	{
		return Task.Factory.FromAsync<IPAddress, int>(new Func<IPAddress, int, AsyncCallback, object, IAsyncResult>(this.BeginConnectSocket), new Action<IAsyncResult>(this.EndConnectSocket), address, port, null);
	}
	/// <summary>
	/// Both callbacks use the socket field, so it must not be replaced while the task is pending.
	/// </summary>
	[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true)]
	private IAsyncResult BeginConnectSocket(IPAddress address, int port, AsyncCallback callback, object state)
	{
		return this.socket.BeginConnect(address, port, callback, state);
	}
	private void EndConnectSocket(IAsyncResult asyncResult)
	{
		this.socket.EndConnect(asyncResult);
	}
	/// <summary>
	/// Async dispatch by proxy protocol, with the same default to HTTP CONNECT as the synchronous
	/// form.
	/// </summary>
	private async Task ConnectThroughProxyAsync(OutboundServer server)
	{
		ProxyProtocol protocol = server.Proxy.Protocol;
		if (protocol == ProxyProtocol.Socks5)
		{
			await this.ConnectSocks5Async(server);
		}
		else if (protocol == ProxyProtocol.Socks4)
		{
			await this.ConnectSocks4Async(server);
		}
		else
		{
			await this.ConnectHttpProxyAsync(server);
		}
	}
	/// <summary>
	/// Async form of the SOCKS4 flow, with the same IPv4-only rule and the same per-address retry
	/// through a fresh proxy connection.
	/// </summary>
	private async Task ConnectSocks4Async(OutboundServer server)
	{
		IPAddress address;
		if (IPAddress.TryParse(server.Server, out address))
		{
			if (address.AddressFamily != AddressFamily.InterNetwork)
			{
				throw new Exception("Socks4 Proxy only supports IPv4 Address!");
			}
			await this.ConnectToHostAsync(server.Proxy.Server, server.Proxy.Port);
			await this.SendSocks4RequestAsync(address, server.Port, server.Proxy.User);
			return;
		}
		int connected = 0;
		IPHostEntry entry = await Dns.GetHostEntryAsync(server.Server);
		for (int i = 0; i < entry.AddressList.Length; i++)
		{
			try
			{
				if (entry.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
				{
					await this.ConnectToHostAsync(server.Proxy.Server, server.Proxy.Port);
					await this.SendSocks4RequestAsync(entry.AddressList[i], server.Port, server.Proxy.User);
					connected++;
					return;
				}
			}
			catch
			{
				if (i == entry.AddressList.Length - 1)
				{
					throw;
				}
			}
		}
		if (connected == 0)
		{
			throw new Exception("Socks4 Proxy only supports IPv4 Address!");
		}
	}
	/// <summary>
	/// Writes the request and awaits exactly 8 reply bytes before checking the status byte.
	/// </summary>
	private async Task SendSocks4RequestAsync(IPAddress address, int port, string user)
	{
		byte[] request = this.BuildSocks4Request(address, port, user);
		await this.connection.WriteAsync(request, 0, request.Length);
		byte[] reply = new byte[8];
		await this.connection.ReadFullyAsync(reply, 0, reply.Length);
		this.CheckSocks4Reply(reply);
	}
	/// <summary>
	/// Async SOCKS5 handshake; unlike the synchronous form it tests user and password with
	/// IsNullOrEmpty, so a null value counts as absent.
	/// </summary>
	private async Task ConnectSocks5Async(OutboundServer server)
	{
		await this.ConnectToHostAsync(server.Proxy.Server, server.Proxy.Port);
		byte[] greeting = this.BuildSocks5Greeting(!string.IsNullOrEmpty(server.Proxy.User) && !string.IsNullOrEmpty(server.Proxy.Password));
		await this.connection.WriteAsync(greeting, 0, greeting.Length);
		byte[] methodReply = new byte[2];
		await this.connection.ReadFullyAsync(methodReply, 0, methodReply.Length);
		if (methodReply[1] == 255)
		{
			throw new ProxyServerException(255, "None of the authentication method was accepted by socks5 proxy server", this.outboundServer.Proxy.Server, this.outboundServer.Server);
		}
		if (methodReply[1] == 2)
		{
			if (string.IsNullOrEmpty(server.Proxy.User) || string.IsNullOrEmpty(server.Proxy.Password))
			{
				throw new ProxyServerException(2, "User authentication is required by socks5 proxy server", this.outboundServer.Proxy.Server, this.outboundServer.Server);
			}
			byte[] authRequest = this.BuildSocks5AuthRequest(server);
			await this.connection.WriteAsync(authRequest, 0, authRequest.Length);
			byte[] authReply = new byte[2];
			await this.connection.ReadFullyAsync(authReply, 0, authReply.Length);
			if (authReply[1] != 0)
			{
				throw new ProxyServerException(authReply[1], "Socks5 Proxy Bad Username/Password", this.outboundServer.Proxy.Server, this.outboundServer.Server);
			}
		}
		byte[] connectRequest = this.BuildSocks5ConnectRequest(server);
		await this.connection.WriteAsync(connectRequest, 0, connectRequest.Length);
		// As in the synchronous form, 5 bytes cover the status, the address type and the first
		// address byte, which GetSocks5ReplyRemainder needs.
		byte[] connectReply = new byte[5];
		await this.connection.ReadFullyAsync(connectReply, 0, connectReply.Length);
		this.CheckSocks5Reply(connectReply);
		byte[] replyRemainder = new byte[this.GetSocks5ReplyRemainder(connectReply)];
		await this.connection.ReadFullyAsync(replyRemainder, 0, replyRemainder.Length);
	}
	/// <summary>
	/// Async HTTP CONNECT flow with the same status handling: 200 succeeds, a 4xx with credentials
	/// and an NTLM offer leads to the NTLM round, and anything else throws.
	/// </summary>
	private async Task ConnectHttpProxyAsync(OutboundServer server)
	{
		await this.ConnectToHostAsync(server.Proxy.Server, server.Proxy.Port);
		byte[] request = this.BuildHttpConnectRequest(server, this.GetBasicAuthorizationHeader(server));
		await this.connection.WriteAsync(request, 0, request.Length);
		List<ByteBuffer> headers = await this.ReadHeadersAsync();
		string statusLine = headers[0].ToString();
		int statusCode = ProxyConnector.ParseStatusCode(headers[0].GetBytes());
		if (statusCode == 200)
		{
			return;
		}
		if (statusCode < 400 || statusCode >= 500)
		{
			throw new ProxyServerException(statusCode, statusLine.Trim(",.!\r\n \t".ToCharArray()), this.outboundServer.Proxy.Server, this.outboundServer.Server);
		}
		if (string.IsNullOrEmpty(server.Proxy.User) || string.IsNullOrEmpty(server.Proxy.Password))
		{
			throw new ProxyServerException(statusCode, statusLine.Trim(",.!\r\n \t".ToCharArray()), this.outboundServer.Proxy.Server, this.outboundServer.Server);
		}
		if (ProxyConnector.GetAuthenticateSchemes(headers).IndexOf("NTLM ") != -1)
		{
			if (this.IsConnectionClosed(headers))
			{
				await this.ConnectToHostAsync(server.Proxy.Server, server.Proxy.Port);
			}
			await this.AuthenticateNtlmAsync(server);
			return;
		}
		throw new ProxyServerException(statusCode, statusLine.Trim(";,.!\r\n \t".ToCharArray()) + "; No authentication mechanism found", this.outboundServer.Proxy.Server, this.outboundServer.Server);
	}
	/// <summary>
	/// Async header reader: same parsing and body draining as ReadHeaders, subtracting each read
	/// count from the remaining length until it reaches zero.
	/// </summary>
	private async Task<List<ByteBuffer>> ReadHeadersAsync()
	{
		List<ByteBuffer> list = new List<ByteBuffer>();
		int contentLength = 0;
		ByteBuffer contentLengthName = new ByteBuffer("Content-Length:", Encoding.UTF8);
		while (true)
		{
			ByteBuffer line = await this.connection.ReadLineAsync();
			if (ByteBuffer.IsLineBreak(line))
			{
				break;
			}
			if (ByteBuffer.CompareRange(line, 0, contentLengthName, 0, contentLengthName.Length, true) == 0 && !int.TryParse(line.Skip(contentLengthName.Length).Trim().ToString(), out contentLength))
			{
				contentLength = 0;
			}
			list.Add(line);
		}
		this.connection.FlushReadBuffer();
		int remaining = contentLength;
		while (remaining > 0)
		{
			byte[] buffer = new byte[4097];
			int read = await this.connection.ReadAsync(buffer, 0, (4096 > remaining) ? remaining : 4096);
			remaining -= read;
		}
		return list;
	}
	/// <summary>
	/// Async NTLM round with the same token exchange and checks as AuthenticateNtlm; the SspiClient
	/// calls run synchronously between the awaited writes and reads.
	/// </summary>
	private async Task AuthenticateNtlmAsync(OutboundServer server)
	{
		SspiClient sspi = new SspiClient();
		try
		{
			sspi.Initialize("NTLM", server.Proxy.User, server.Proxy.Password);
			byte[] token = sspi.Authenticate(null);
			string header = string.Format("Proxy-Authorization: NTLM {0}\r\n", Base64Encoder.Encode(token, 0, token.Length, false, 76).ToString());
			byte[] request = this.BuildHttpConnectRequest(server, header);
			await this.connection.WriteAsync(request, 0, request.Length);
			List<ByteBuffer> headers = await this.ReadHeadersAsync();
			string statusLine = headers[0].ToString();
			int statusCode = ProxyConnector.ParseStatusCode(headers[0].GetBytes());
			if (statusCode == 200)
			{
				return;
			}
			if (statusCode < 400 || statusCode >= 500)
			{
				throw new ProxyServerException(statusCode, statusLine.Trim(";,.!\r\n \t".ToCharArray()), this.outboundServer.Proxy.Server, this.outboundServer.Server);
			}
			ByteBuffer challenge = this.GetNtlmChallenge(headers);
			if (ByteBuffer.IsNullOrEmpty(challenge))
			{
				throw new ProxyServerException(statusCode, statusLine.Trim(";,.!\r\n \t".ToCharArray()), this.outboundServer.Proxy.Server, this.outboundServer.Server);
			}
			token = sspi.Authenticate(Base64Encoder.Decode(challenge.GetBytes(), 0, challenge.Length));
			header = string.Format("Proxy-Authorization: NTLM {0}\r\n", Base64Encoder.Encode(token, 0, token.Length, false, 76).ToString());
			request = this.BuildHttpConnectRequest(server, header);
			await this.connection.WriteAsync(request, 0, request.Length);
			headers = await this.ReadHeadersAsync();
			statusLine = headers[0].ToString();
			statusCode = ProxyConnector.ParseStatusCode(headers[0].GetBytes());
			if (statusCode != 200)
			{
				throw new ProxyServerException(statusCode, statusLine.Trim(";,.!\r\n \t".ToCharArray()), this.outboundServer.Proxy.Server, this.outboundServer.Server);
			}
		}
		finally
		{
			if (sspi != null)
			{
				sspi.ReleaseResources();
			}
		}
	}
}
