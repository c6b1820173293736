/*
 * Wraps a connected socket in a stream that can later be upgraded to TLS as client or server, and
 * offers line-oriented and raw byte reads plus writes over whichever stream is current. Line reads
 * pull chunks into lineBuffer and return through HeaderParser up to a newline byte, keeping the
 * leftover bytes for the next call. Before a raw Read, FlushReadBuffer moves those leftovers into
 * pendingBuffer, and both read paths drain pendingBuffer before touching the stream. Sync calls
 * poll begin/end operations against Timeout, while async reads close the stream when a timer
 * fires.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using DravaZo.Tcp;

internal class TcpConnection
{
	/// <summary>
	/// The current transport: the socket's NetworkStream, replaced by an SslStream wrapping it once
	/// a handshake succeeds, and null after Close or DetachStream.
	/// </summary>
	private Stream stream;
    private bool isSecure;
    private bool tlsHandshaking;
    private bool reading;

    /// <summary>
    /// Both endpoints are replaced in the constructor; the `as` casts leave them null if the
    /// socket's endpoints are not IP endpoints.
    /// </summary>
    public IPEndPoint LocalEndPoint { get; private set; } = new IPEndPoint(IPAddress.Any, 0);
    public IPEndPoint RemoteEndPoint { get; private set; } = new IPEndPoint(IPAddress.Any, 0);
	/// <summary>
	/// Stays empty until a handshake succeeds, then holds the negotiated SslProtocol name.
	/// </summary>
	public string TlsProtocol { get; private set; } = string.Empty;
	
	private int timeout = 30;

	/// <summary>
	/// Holds bytes already read from the stream but not yet returned by a ReadLine call.
	/// </summary>
	private ByteBuffer lineBuffer = new ByteBuffer();
    /// <summary>
    /// Holds bytes handed back by FlushReadBuffer; ReadFromPending serves them before any new
    /// stream read, so no byte is lost when switching from line reads to raw reads.
    /// </summary>
    private ByteBuffer pendingBuffer = new ByteBuffer();

	private TcpConnection(Socket socket, int timeoutSeconds)
	{
		LocalEndPoint = socket.LocalEndPoint as IPEndPoint;
		RemoteEndPoint = socket.RemoteEndPoint as IPEndPoint;
		
		// The stream owns the socket, so closing the stream also closes the socket; the stream
		// must exist before Timeout is assigned so the setter can apply the millisecond values to
		// it.
		stream = new NetworkStream(socket, true);
        Timeout = timeoutSeconds;
	}
	
	public int Timeout
    {
        get { return timeout; }
        set
        {
            // Values below 10 are raised to 10; for example, setting 5 stores 10 and gives the
            // stream read and write timeouts of 10000 ms.
            timeout = value < 10 ? 10 : value; // minimum is 10 seconds
            if (stream != null)
			{
				stream.ReadTimeout = timeout * 1000;
				stream.WriteTimeout = timeout * 1000;
			}
        }
    }

    public bool IsSecure
    {
        get { return isSecure; }
        private set { isSecure = value; }
    }

    /// <summary>
    /// A DetachStream'd connection leaves stream null, so Close afterwards does nothing and any
    /// read or write would fail.
    /// </summary>
    public static TcpConnection Create(Socket socket, int timeoutSeconds) { return new TcpConnection(socket, timeoutSeconds); }
	
	public Stream BaseStream { get { return stream; } }
	
	/// <summary>
	/// Hands the current stream to the caller and clears the field, so Close on this connection no
	/// longer closes it.
	/// </summary>
	public Stream DetachStream()
	{
		Stream detached = stream;
		stream = null;
		return detached;
	}

    public void StartTlsClient(string targetHost, TlsOption tlsOption)
    {
        // A second call on an already secured connection returns without wrapping the stream
        // again.
        if (IsSecure) return;

        var sslStream = new SslStream(stream, false, new RemoteCertificateValidationCallback(ValidateServerCertificate));
        sslStream.ReadTimeout = Timeout * 1000;
        sslStream.WriteTimeout = Timeout * 1000;
        // A None result selects the overloads that let the platform choose the protocol version.
        var protocols = ToSslProtocols(tlsOption);
        var result = protocols == SslProtocols.None
            ? sslStream.BeginAuthenticateAsClient(targetHost, null, null)
            : sslStream.BeginAuthenticateAsClient(targetHost, new X509CertificateCollection(), protocols, false, null, null);
        sslStream.EndAuthenticateAsClient(result);

        stream = sslStream;
        TlsProtocol = sslStream.SslProtocol.ToString();
        IsSecure = true;
    }

    public async Task StartTlsClientAsync(string targetHost, TlsOption tlsOption, int timeoutSeconds)
    {
        // The gate keeps a reference to the delay task so the ContinueWhenAny callback can tell
        // which task finished first.
        var gate = new ClientTlsTimeoutGate();

        if (IsSecure) return;

        var sslStream = new SslStream(stream, false, new RemoteCertificateValidationCallback(ValidateServerCertificate));
        sslStream.ReadTimeout = timeoutSeconds * 1000;
        sslStream.WriteTimeout = timeoutSeconds * 1000;
        tlsHandshaking = true;
        var protocols = ToSslProtocols(tlsOption);
        // Races the handshake against a delay of timeoutSeconds; ContinueWhenAny yields true only
        // when the delay wins, and then a TimedOut SocketException is thrown.
        gate.timeoutTask = Task.Delay(timeoutSeconds * 1000);
        var authTask = protocols == SslProtocols.None
            ? sslStream.AuthenticateAsClientAsync(targetHost)
            : sslStream.AuthenticateAsClientAsync(targetHost, new X509CertificateCollection(), protocols, false);

        var tasks = new Task[] { authTask, gate.timeoutTask };
        var timedOut = await Task.Factory.ContinueWhenAny(tasks, new Func<Task, bool>(gate.IsTimeoutTask));
        tlsHandshaking = false;
        if (timedOut)
        {
            throw new SocketException((int)SocketError.TimedOut);
        }

        // On failure the first inner exception of the handshake's AggregateException is rethrown,
        // so callers see the underlying TLS or IO error.
        if (authTask.Exception == null)
        {
            stream = sslStream;
            TlsProtocol = sslStream.SslProtocol.ToString();
            IsSecure = true;
        }
        else throw authTask.Exception.InnerException;
    }

    public async Task StartTlsClientWithDefaultTimeoutAsync(string targetHost, TlsOption tlsOption)
    {
        await StartTlsClientAsync(targetHost, tlsOption, Timeout);
    }

    public void StartTlsServer(X509Certificate certificate, TlsOption tlsOption)
    {
        if (IsSecure) return;

        var sslStream = new SslStream(stream, false, null, null);
        sslStream.ReadTimeout = Timeout * 1000;
        sslStream.WriteTimeout = Timeout * 1000;
        var protocols = ToSslProtocols(tlsOption);
        var result = protocols == SslProtocols.None
            ? sslStream.BeginAuthenticateAsServer(certificate, null, null)
            : sslStream.BeginAuthenticateAsServer(certificate, false, protocols, false, null, null);
        sslStream.EndAuthenticateAsServer(result);

        stream = sslStream;
        TlsProtocol = sslStream.SslProtocol.ToString();
        IsSecure = true;
    }

    /// <summary>
    /// Maps TlsOption flags to SslProtocols; when any flag matches, TLS 1.0 is removed and TLS 1.2
    /// and 1.3 are added, so Tls alone yields Tls12|Tls13 and Tls11 yields Tls11|Tls12|Tls13.
    /// </summary>
    private static SslProtocols ToSslProtocols(TlsOption tlsOption)
    {
        if (tlsOption == TlsOption.None) return SslProtocols.None;

        var protocols = SslProtocols.None;
        if ((tlsOption & TlsOption.Tls) == TlsOption.Tls) protocols = protocols | SslProtocols.Tls;
        if ((tlsOption & TlsOption.Tls11) == TlsOption.Tls11) protocols = protocols | SslProtocols.Tls11;
        if ((tlsOption & TlsOption.Tls12) == TlsOption.Tls12) protocols = protocols | SslProtocols.Tls12;
        if (protocols != SslProtocols.None) protocols = (protocols & ~SslProtocols.Tls) | SslProtocols.Tls12 | SslProtocols.Tls13;
        return protocols;
    }

    public async Task StartTlsServerAsync(X509Certificate certificate, TlsOption tlsOption, int timeoutSeconds)
    {
        var gate = new ServerTlsTimeoutGate();

        if (IsSecure) return;

        var sslStream = new SslStream(stream, false);
        // Stream timeouts here come from the Timeout property, while the handshake race below uses
        // timeoutSeconds.
        sslStream.ReadTimeout = Timeout * 1000;
        sslStream.WriteTimeout = Timeout * 1000;
        tlsHandshaking = true;
        var protocols = ToSslProtocols(tlsOption);
        gate.timeoutTask = Task.Delay(timeoutSeconds * 1000);
        var authTask = protocols == SslProtocols.None
            ? sslStream.AuthenticateAsServerAsync(certificate)
            : sslStream.AuthenticateAsServerAsync(certificate, false, protocols, false);

        var tasks = new Task[] { authTask, gate.timeoutTask };
        var timedOut = await Task.Factory.ContinueWhenAny(tasks, new Func<Task, bool>(gate.IsTimeoutTask));
        tlsHandshaking = false;
        if (timedOut)
        {
            throw new SocketException((int)SocketError.TimedOut);
        }

        if (authTask.Exception == null)
        {
            stream = sslStream;
            TlsProtocol = sslStream.SslProtocol.ToString();
            IsSecure = true;
            // Any bytes buffered for line reading before the handshake are discarded once the TLS
            // stream takes over.
            lineBuffer = new ByteBuffer();
        }
        else throw authTask.Exception.InnerException;
    }

    public async Task StartTlsServerWithDefaultTimeoutAsync(X509Certificate certificate, TlsOption tlsOption)
    {
        await StartTlsServerAsync(certificate, tlsOption, Timeout);
    }

    private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
        // Accept the server certificate only when the platform reports no policy errors.
        return sslPolicyErrors == SslPolicyErrors.None;
    }

    /// <summary>
    /// Reads at most limit bytes from the transport while searching for a newline byte (10); a
    /// limit of zero or less falls back to the unbounded ReadLine.
    /// </summary>
    public ByteBuffer ReadLine(int limit)
	{
		if (limit <= 0) return ReadLine();
		
		var remaining = limit;
		var parser = new HeaderParser();
		for (;;)
		{
			// Bytes left from an earlier read are searched first, so a line already buffered is
			// returned without any stream read.
			var newLineIndex = lineBuffer.IndexOfByte(10);
			if (newLineIndex != -1)
			{
				parser.Write(lineBuffer.Substring(0, newLineIndex + 1));
				lineBuffer = lineBuffer.Skip(newLineIndex + 1); // keep the remaining.

				return parser.TakeByteString();
			}

			// incomplete readline
			parser.Write(lineBuffer);
			
			// With the budget spent and no newline found, whatever the parser has collected is
			// returned; for example, with limit 5 and incoming "abcdefg\n", five bytes are read
			// and returned without a newline.
			if (remaining == 0) return parser.TakeByteString();
			
			// Read pending content UNTIL new-line chars appear.
			var chunk = new byte[remaining + 1];
			// Each read asks only for the remaining budget, so the total pulled from the transport
			// never exceeds limit.
			var readCount = ReadFromStream(chunk, 0, remaining);
			remaining -= readCount;
			
			lineBuffer = new ByteBuffer(chunk, 0, readCount);
		}
	}

	/// <summary>
	/// Keeps reading 2048-byte chunks until a newline appears; ReadFromStream throws on end of
	/// stream, so the loop cannot spin on a closed connection.
	/// </summary>
	public ByteBuffer ReadLine()
	{
		var bufferSize = 2048; // default buffer size
		var parser = new HeaderParser();
		for (;;)
		{
			var newLineIndex = lineBuffer.IndexOfByte(10);
			if (newLineIndex != -1)
			{
				parser.Write(lineBuffer.Substring(0, newLineIndex + 1));
				lineBuffer = lineBuffer.Skip(newLineIndex + 1); // keep the remaining.

				return parser.TakeByteString();
			}

			// incomplete readline
			parser.Write(lineBuffer);
			
			// Read pending content UNTIL new-line chars appear.
			var chunk = new byte[bufferSize + 1];
			var readCount = ReadFromStream(chunk, 0, bufferSize);
			
			lineBuffer = new ByteBuffer(chunk, 0, readCount);
		}
	}
	
	/// <summary>
	/// Async twin of ReadLine(int) with the same budget rule and the same fallback when limit is
	/// zero or less.
	/// </summary>
	public async Task<ByteBuffer> ReadLineAsync(int limit)
	{
		if (limit <= 0)
			return await ReadLineAsync();
		
		var remaining = limit;
		var parser = new HeaderParser();
		for (;;)
		{
			var newLineIndex = lineBuffer.IndexOfByte(10);
			if (newLineIndex != -1)
			{
				parser.Write(lineBuffer.Substring(0, newLineIndex + 1));
				lineBuffer = lineBuffer.Skip(newLineIndex + 1); // keep the remaining.

				return parser.TakeByteString();
			}

			// incomplete readline
			parser.Write(lineBuffer);
			
			if (remaining == 0) return parser.TakeByteString();
			
			// Read pending content UNTIL new-line chars appear.
			var chunk = new byte[remaining + 1];
			var readCount = await ReadFromStreamAsync(chunk, 0, remaining);
			remaining -= readCount;
			
			lineBuffer = new ByteBuffer(chunk, 0, readCount);
		}
	}

	/// <summary>
	/// Async twin of the unbounded ReadLine, reading 2048-byte chunks until a newline byte arrives.
	/// </summary>
	public async Task<ByteBuffer> ReadLineAsync()
	{
		const int defaultBufferSize = 2048; // default buffer size
		var bufferSize = defaultBufferSize;
		var parser = new HeaderParser();
		for (;;)
		{
			var newLineIndex = lineBuffer.IndexOfByte(10);
			if (newLineIndex != -1)
			{
				parser.Write(lineBuffer.Substring(0, newLineIndex + 1));
				lineBuffer = lineBuffer.Skip(newLineIndex + 1); // keep the remaining.

				return parser.TakeByteString();
			}

			// incomplete readline
			parser.Write(lineBuffer);
			
			// Read pending content UNTIL new-line chars appear.
			var chunk = new byte[bufferSize + 1];
			var readCount = await ReadFromStreamAsync(chunk, 0, bufferSize);
			
			lineBuffer = new ByteBuffer(chunk, 0, readCount);
		}
	}

    /// <summary>
    /// Leftover line bytes are placed in front of pendingBuffer because they were read from the
    /// transport before whatever pendingBuffer still holds, which keeps the byte order intact.
    /// </summary>
    public void FlushReadBuffer()
    {
        if (lineBuffer.Length == 0) return;

        pendingBuffer = ByteBuffer.Concat(lineBuffer, pendingBuffer);
        lineBuffer.Clear();
    }

    /// <summary>
    /// Flushing first makes bytes already pulled in by ReadLine come back before new transport
    /// data.
    /// </summary>
    public int Read(byte[] buffer, int offset, int count)
    {
        FlushReadBuffer();
        return ReadFromStream(buffer, offset, count);
    }

    public async Task<int> ReadAsync(byte[] buffer, int offset, int count)
    {
        FlushReadBuffer();
        return await ReadFromStreamAsync(buffer, offset, count);
    }

    /// <summary>
    /// Loops until exactly count bytes are stored; a closed connection ends the loop through the
    /// HostDown exception rather than a zero return.
    /// </summary>
    public int ReadFully(byte[] buffer, int offset, int count)
	{
		var remaining = count;
		while (remaining > 0)
		{
			var readCount = Read(buffer, offset, remaining);
            remaining -= readCount;
            offset += readCount;
		}
		return count;
	}

    public async Task<int> ReadFullyAsync(byte[] buffer, int offset, int count)
    {
        var remaining = count;
        while (remaining > 0)
        {
            var readCount = await ReadAsync(buffer, offset, remaining);
            remaining -= readCount;
            offset += readCount;
        }
        return count;
    }

    private int ReadFromPending(byte[] buffer, int offset, int count)
	{
		// Read from the pending buffer filled by FlushReadBuffer().
		if (pendingBuffer.Length == 0) return 0;

        // Copies at most count bytes; for example, 10 pending bytes and count 4 copy 4 and leave 6
        // for the next call.
        var copyCount = pendingBuffer.Length < count ? pendingBuffer.Length : count;
		Buffer.BlockCopy(pendingBuffer.Bytes, 0, buffer, offset, copyCount);
		pendingBuffer = pendingBuffer.Skip(copyCount); // get rest of the buffer
		return copyCount;
	}

    private int ReadFromStream(byte[] buffer, int offset, int count)
    {
        var pendingCount = ReadFromPending(buffer, offset, count);
        // When pending bytes exist, only they are returned, even if fewer than count, and the
        // transport is not read.
        if (pendingCount > 0) return pendingCount;

        var result = stream.BeginRead(buffer, offset, count, null, null);
        WaitWithTimeout(result);
        var readCount = stream.EndRead(result);

        // A zero-byte read means the peer closed the connection, reported as HostDown.
        if (readCount <= 0) throw new SocketException((int)SocketError.HostDown);
        return readCount;
    }

    private async Task<int> ReadFromStreamAsync(byte[] buffer, int offset, int count)
	{
		// Read from the pending buffer filled by FlushReadBuffer().
		var pendingCount = ReadFromPending(buffer, offset, count);
		if (pendingCount > 0) return pendingCount;

        // The reading flag lets the timer callback close the stream only while this read is still
        // in progress.
        reading = true;
        CancellationTokenSource cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(timeout));
        try
		{
            // Closing the stream on timeout is what unblocks the pending ReadAsync, since the read
            // may not stop on the token alone.
            cancellation.Token.Register(() => { if (reading) CloseStream(); });
            try
            {
                var readCount = await stream.ReadAsync(buffer, offset, count, cancellation.Token).ConfigureAwait(false);
                reading = false;
                if (readCount <= 0)
                {
                    throw new SocketException((int)SocketError.HostDown);
                }

                return readCount;
			}
			catch (Exception) when (cancellation.IsCancellationRequested)
			{
				throw new SocketException((int)SocketError.TimedOut);
			}
        }
        finally
		{
			if (cancellation != null)
				cancellation.Dispose();
		}
	}

    public void WriteString(string text)
    {
        // Text is sent as UTF-8 without any added line terminator.
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        Write(bytes, 0, bytes.Length);
    }

    public async Task WriteStringAsync(string text)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        await WriteAsync(bytes, 0, bytes.Length);
    }

    public void Write(byte[] buffer, int offset, int count)
    {
        WriteToStream(buffer, offset, count);
    }

    public async Task WriteAsync(byte[] buffer, int offset, int count)
    {
        await WriteToStreamAsync(buffer, offset, count);
    }

    private void WriteToStream(byte[] buffer, int offset, int count)
    {
        var result = stream.BeginWrite(buffer, offset, count, null, null);
        WaitWithTimeout(result);
        stream.EndWrite(result);
    }

    /// <summary>
    /// The async write awaits the stream directly, without the polling timeout used by
    /// WriteToStream or the timer used by async reads.
    /// </summary>
    private async Task WriteToStreamAsync(byte[] buffer, int offset, int count) { await stream.WriteAsync(buffer, offset, count); }

	/// <summary>
	/// Polls the wait handle every 100 ms and throws TimedOut once Timeout seconds have passed
	/// since the start; the begin operation itself is left running.
	/// </summary>
	private void WaitWithTimeout(IAsyncResult result)
	{
		var start = DateTime.Now;
		while (!result.AsyncWaitHandle.WaitOne(100, false))
		{
			if (start.AddSeconds(Timeout) < DateTime.Now)
				throw new SocketException((int) SocketError.TimedOut);
		}
	}

    /// <summary>
    /// Safe to repeat: the null check makes later calls do nothing after the first close or a
    /// DetachStream.
    /// </summary>
    public void Close()
    {
        if (stream != null)
        {
            stream.Close();
            stream = null;
        }
    }

    /// <summary>
    /// Called from the async read timer to close the current stream.
    /// </summary>
    private void CloseStream()
    {
        stream.Close();
    }

    private sealed class ClientTlsTimeoutGate
    {
        public Task timeoutTask;

        internal bool IsTimeoutTask(Task task)
        {
            return task == timeoutTask;
        }
    }

    private sealed class ServerTlsTimeoutGate
    {
        public Task timeoutTask;

        internal bool IsTimeoutTask(Task task)
        {
            return task == timeoutTask;
        }
    }
}
