/*
 * Frames JSON command requests and responses on a stream as a four-byte big-endian length followed
 * by UTF-8 text, and provides a buffered writer and a line-feed line reader for raw byte streams.
 * CommandChannel serializes with Newtonsoft.Json, sends every outgoing message through SendString
 * and reads every incoming one through ReadMessage, both built on RecvBuffer's exact-length reads.
 * BufferedStreamWriter collects small writes in one array and passes them to the stream when it
 * fills or on flush. BufferedLineReader appends each chunk it reads to a ByteString and hands out
 * lines by moving a cursor through it.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DravaZo.Cmdlet;

/// <summary>
/// Cmdlet communication channel implements. 
/// </summary>
class CommandChannel
{
    /// <summary>
    /// Both directions of the channel go over this one stream.
    /// </summary>
    private readonly Stream io;
    public CommandChannel(Stream io)
    {
        this.io = io;
    }

    public bool Handshake()
    {
        // A new Guid gives 16 bytes, sent as the challenge; the flush pushes them out before
        // blocking on the peer's 20-byte answer.
        var random = Guid.NewGuid().ToByteArray();
        io.Write(random, 0, random.Length);
        io.Flush();

        // Blocks until all 20 bytes arrive, or throws EndOfStreamException if the peer closes
        // first.
        var clientMac = RecvBuffer(20);

        return ValidateClient(random, clientMac);
    }

    public void SendEmptyResponse()
    {
        // Consumes a 16-byte challenge, the length Handshake sends, and answers with 20 zero
        // bytes, the length Handshake reads back.
        RecvBuffer(16);
        var random = new byte[20];
        io.Write(random, 0, random.Length);
    }


    private bool ValidateClient(byte[] random, byte[] expectedMac)
    {
        return true;
    }

    public CommandResponse ReadResponse()
    {
        // Unlike ReadRequest there is no catch here, so a closed stream or unparsable JSON reaches
        // the caller as an exception.
        return JsonConvert.DeserializeObject<CommandResponse>(ReadMessage());
    }

    public CommandRequest ReadRequest()
    {
        try
        {
            // Any failure, such as EndOfStreamException from RecvBuffer or bad JSON, becomes a
            // request with CommandType.Invalid, so the caller gets a command instead of an
            // exception.
            return JsonConvert.DeserializeObject<CommandRequest>(ReadMessage());
        }
        catch
        {
            return new CommandRequest() { Command = CommandType.Invalid };
        }
    }

    public void WriteRequest(CommandRequest req)
    {
        var json = JsonConvert.SerializeObject(req);
        SendString(json);
    }

    public void WriteResponse(CommandResponse resp)
    {
        var json = JsonConvert.SerializeObject(resp);
        SendString(json);
    }

    // Returns with length in word32
    public string ReadMessage()
    {
        var preambleRaw = RecvBuffer(4);
        // The prefix is big-endian on the wire, so little-endian hosts reverse it before
        // BitConverter reads it. Example: bytes 00 00 01 2C become 300.
        if(BitConverter.IsLittleEndian)
        {
            Array.Reverse(preambleRaw);
        }

        var preamble = BitConverter.ToInt32(preambleRaw, 0);
        // A length of zero yields an empty string, and a negative length makes the array
        // allocation in RecvBuffer throw.
        var responseRaw = RecvBuffer(preamble);
        return Encoding.UTF8.GetString(responseRaw);
    }

    private void SendString(string request)
    {
        var utf8 = Encoding.UTF8.GetBytes(request);
        // The prefix counts UTF-8 bytes, not characters, so the string "é" is sent with prefix 00
        // 00 00 02.
        var preamble = BitConverter.GetBytes(utf8.Length);
        if(BitConverter.IsLittleEndian)
        {
            Array.Reverse(preamble);
        }
        // The prefix must go first, since ReadMessage reads exactly four bytes before the body.
        io.Write(preamble, 0, preamble.Length);
        io.Write(utf8, 0, utf8.Length);
        io.Flush();

    }

    private byte[] RecvBuffer(int length)
    {
        byte[] recvBuffer = new byte[length];
        int nBytesLeft = length, nBufferPos = 0;
        // Stream.Read may return fewer bytes than asked, so the loop keeps filling the rest of the
        // array. Example: asking for 20 and getting 12 then 8 ends after two reads.
        while (nBytesLeft > 0)
        {
            var nBytesRead = io.Read(recvBuffer, nBufferPos, nBytesLeft);
            // A read of zero means the stream ended; throwing keeps a partly filled buffer from
            // being returned as complete.
            if (nBytesRead <= 0)
            {
                throw new EndOfStreamException();
            }
            nBytesLeft -= nBytesRead;
            nBufferPos += nBytesRead;
        }
        return recvBuffer;
    }
}



/// <summary>
/// Buffered stream writer with synchronous and asynchronous writes. 
/// </summary>
class BufferedStreamWriter
{
    private Stream _stream;
    private bool _leaveOpen;
    private byte[] _writeBuffer;
    /// <summary>
    /// Number of pending bytes, held at indices 0 up to this value minus one.
    /// </summary>
    private int _bufferedWriteBytes;

    public BufferedStreamWriter(Stream stream, bool leaveOpen)
    {
        _stream = stream;
        _writeBuffer = new byte[16384];
        _leaveOpen = leaveOpen;
    }
    public BufferedStreamWriter(Stream stream, bool leaveOpen, int bufferSize) : this(stream, leaveOpen)
    {
        // Replaces the 16384-byte array set by the chained constructor.
        _writeBuffer = new byte[bufferSize];
    }

    public void WriteSegment(ByteString line)
    {
        Write(line.Bytes, 0, line.Length);
    }

    public Task WriteSegmentAsync(ByteString line)
    {
        return WriteAsync(line.Bytes, 0, line.Length);
    }

    public void Write(byte[] buffer, int offset, int length)
    {
        // Flushes when the new data would reach or pass capacity. Example: with 16384 capacity and
        // 16000 buffered, a 384-byte write flushes first, then copies the 384 bytes into the
        // emptied buffer.
        if (length + _bufferedWriteBytes >= _writeBuffer.Length)
        {
            this.FlushBuffer();
        }

        // Data longer than the whole buffer goes straight to the stream; the flush above has
        // already written earlier bytes, so order is kept.
        if (length > _writeBuffer.Length)
        {
            _stream.Write(buffer, offset, length);
        }
        else
        {
            Buffer.BlockCopy(buffer, offset, _writeBuffer, _bufferedWriteBytes, length);
            _bufferedWriteBytes += length;
        }
    }

    public async Task WriteAsync(byte[] buffer, int offset, int length)
    {
        if (length + _bufferedWriteBytes >= _writeBuffer.Length)
        {
            await this.FlushBufferAsync();
        }

        if(length > _writeBuffer.Length)
        {
            await _stream.WriteAsync(buffer, offset, length);
        }
        else
        {
            Buffer.BlockCopy(buffer, offset, _writeBuffer, _bufferedWriteBytes, length);
            _bufferedWriteBytes += length;
        }
    }

    public void FlushBuffer()
    {
        if (_bufferedWriteBytes == 0)
        {
            return;
        }

        _stream.Write(_writeBuffer, 0, _bufferedWriteBytes);
        // Reset only after the write returns, so if the stream throws the pending count stays as
        // it was.
        _bufferedWriteBytes = 0;
    }

    public async Task FlushBufferAsync()
    {
        if (_bufferedWriteBytes == 0)
        {
            return;
        }
        await _stream.WriteAsync(_writeBuffer, 0, _bufferedWriteBytes);
        _bufferedWriteBytes = 0;
    }

    public void Close()
    {
        // Does not flush, so bytes still buffered are not written unless FlushBuffer or
        // FlushBufferAsync ran first.
        if(!_leaveOpen)
        {
            _stream?.Close();
        }
    }
}

/// <summary>
/// Reads line-feed terminated lines from a stream through a growing buffer. 
/// </summary>
class BufferedLineReader
{
    private Stream _stream;
    private int _bufferSize = 8192;
    /// <summary>
    /// Holds every byte read so far; _readBufferPos is an absolute offset into it where the next
    /// unreturned line begins.
    /// </summary>
    private ByteString _readLine = new ByteString();
    private int _readBufferPos;

    private bool _eof;

    public BufferedLineReader(Stream stream)
    {
        this._stream = stream;
        // A null stream counts as already ended, so the read loops never call it.
        this._eof = (stream == null);
    }
    public BufferedLineReader(Stream stream, int bufferSize)
    {
        this._stream = stream;
        this._eof = (stream == null);
        this._bufferSize = bufferSize;
    }

    public byte[] ReadRemainingBytes(int aheadSize)
    {
        // Unreturned buffered bytes come first, then the rest of the stream from its position,
        // plus aheadSize zero bytes at the end. Example: 10 leftover, 50 remaining and aheadSize 2
        // give a 62-byte array with stream data at 10 to 59.
        var leftoverLine = this.ReadEntireBufferedLine();
        var leftoverLength = leftoverLine == null ? 0 : leftoverLine.Length;
        var lengthLeft = (int)(_stream.Length - _stream.Position);
        var mailContentsRead = new byte[lengthLeft + leftoverLength + aheadSize];
        var mailContentPos = 0;

        if (leftoverLine != null)
        {
            Buffer.BlockCopy(leftoverLine.Bytes, 0, mailContentsRead, mailContentPos, leftoverLength);
        }
        mailContentPos += leftoverLength;
        if (lengthLeft > 0)
        {
            _stream.Read(mailContentsRead, mailContentPos, lengthLeft);
        }
        return mailContentsRead;
    }

    public async Task<byte[]> ReadRemainingBytesAsync(int aheadSize)
    {
        var leftoverLine = this.ReadEntireBufferedLine();
        var leftoverLength = leftoverLine == null ? 0 : leftoverLine.Length;
        var lengthLeft = (int)(_stream.Length - _stream.Position);
        var mailContentsRead = new byte[lengthLeft + leftoverLength + aheadSize];
        var mailContentPos = 0;

        if (leftoverLine != null)
        {
            Buffer.BlockCopy(leftoverLine.Bytes, 0, mailContentsRead, mailContentPos, leftoverLength);
        }
        mailContentPos += leftoverLength;
        if (lengthLeft > 0)
        {
            await _stream.ReadAsync(mailContentsRead, mailContentPos, lengthLeft);
        }
        return mailContentsRead;
    }

    public ByteString ReadLine()
    {
        // Returns null only when buffered bytes are used up and the stream has ended.
        if (_readBufferPos >= _readLine.Length && _eof)
        {
            return null;
        }

        ByteString line;

        if((line = ReadBufferedLine()) != null)
        {
            return line;
        }

        while (!_eof)
        {
            byte[] buffer = new byte[_bufferSize];
            int nBytes = this._stream.Read(buffer, 0, buffer.Length);

            if (nBytes > 0)
            {
                _readLine = ByteString.Concat(_readLine, buffer, 0, nBytes);
            }

            if((line = ReadBufferedLine()) != null)
            {
                return line;
            }

            // End is set after the line check, so a chunk with no line feed stays buffered and
            // another read is tried; a zero-byte read stops the loop.
            this._eof = (nBytes <= 0);
        }

        // At end of stream a last line with no line feed is returned whole, or null if nothing
        // remains.
        return ReadEntireBufferedLine();
    }

    private ByteString ReadEntireBufferedLine()
    {
        if (this._readBufferPos < this._readLine.Length)
        {
            var lineStart = this._readBufferPos;
            this._readBufferPos = this._readLine.Length;
            return this._readLine.Skip(lineStart);
        }

        return null;
    }

    private ByteString ReadBufferedLine()
    {
        var searchPos = _readBufferPos;
        // The returned line keeps its line feed. Example: buffer "ab\ncd" with cursor 0 gives
        // "ab\n" and moves the cursor to 3.
        var crLfPos = _readLine.IndexOfByte((byte)0x0a, searchPos, true); 

        if(crLfPos == -1)
        {
            return null;
        }

        _readBufferPos = crLfPos + 1;

        return _readLine.Substring(searchPos, _readBufferPos - searchPos);
    }

    public async Task<ByteString> ReadLineAsync()
    {
        if (this._readBufferPos >= this._stream.Length && this._eof)
        {
            return null;
        }

        ByteString line;

        if ((line = this.ReadBufferedLine()) != null)
        {
            return line;
        }

        while (!this._eof)
        {
            byte[] buffer = new byte[this._bufferSize];
            int nBytes = await this._stream.ReadAsync(buffer, 0, buffer.Length);

            if (nBytes > 0)
            {
                this._readLine = ByteString.Concat(this._readLine, buffer, 0, nBytes);
            }

            if ((line = this.ReadBufferedLine()) != null)
            {
                return line;
            }

            this._eof = (nBytes <= 0);
        }

        return ReadEntireBufferedLine();
    }

    public bool IsEndOfData()
    {
        if(_readBufferPos < _readLine.Length)
        {
            return false;
        }
        // True when no buffered bytes remain and either a read hit the end or the position has
        // reached the stream's length.
        return this._eof ? true : _stream.Position >= _stream.Length;
    }
}
