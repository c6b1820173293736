/*
 * Splits a stream into newline-terminated byte lines by appending fixed-size reads to a growing
 * ByteBuffer and handing out slices from a moving offset. ReadLine and ReadLineAsync first try to
 * cut a line from bytes already buffered, then read chunks until a line feed appears or the stream
 * runs dry. When the stream runs dry, they return the unterminated tail. ReadRemaining hands back
 * every byte not yet consumed, buffered bytes first and then the rest of the stream. All of these
 * share bufferOffset, so mixing line reads with a final remaining read keeps the bytes in order.
 */
using System;
using System.Threading.Tasks;
using System.IO;

internal enum ItemKind : int {
    Kind00=0,
    Kind01=1,
    Kind02=2,
    Kind03=3,
    Kind04=4,
    Kind05=5,
    Kind06=6,
    Kind07=7,
    Kind08=8,
    Kind09=9,
    Kind10=10,
    Kind11=11,
}
internal class LineReader {
    private System.IO.Stream stream;
    /// <summary>
    /// Index of the first buffered byte not yet handed out; everything before it has already been
    /// returned.
    /// </summary>
    private int bufferOffset;
    /// <summary>
    /// Set once a read returns no bytes, or at construction when the stream is null.
    /// </summary>
    private bool streamEnd;
    private int bufferSize = 8192;
    private ByteBuffer buffer = new ByteBuffer();
    public LineReader(System.IO.Stream s) {
        stream = s;
        streamEnd = s == null;
    }

    public LineReader(System.IO.Stream s, int bufferSize) {
        stream = s;
        streamEnd = s == null;
        this.bufferSize = bufferSize;
    }
    public byte[] ReadRemaining(int addMinBufferLenth) {
        ByteBuffer tmp = TakeBuffered();
        int buffered = tmp == null ? 0 : tmp.Length;

        // Unread stream bytes come from Length minus Position, so the stream must report both.
        int streamReamin = (int)(stream.Length - stream.Position);

        // The extra addMinBufferLenth bytes stay zero at the end; for example, 10 buffered, 100
        // remaining and 4 extra give a 114-byte array.
        byte[] ret = new byte[buffered + streamReamin + addMinBufferLenth];

        int offset = 0;
        if (tmp != null) {
            System.Buffer.BlockCopy(tmp.Bytes, 0, ret, offset, tmp.Length);
        }
        // Stream bytes are placed right after the buffered ones, or at 0 when nothing was
        // buffered.
        offset += buffered;

        if (streamReamin > 0) {
            stream.Read(ret, offset, streamReamin);
        }
        return ret;
    }
    public async Task<byte[]> ReadRemainingAsync(int addMinBufferLenth) {
        ByteBuffer tmp = TakeBuffered();
        int buffered = tmp == null ? 0 : tmp.Length;

        int streamReamin = (int)(stream.Length - stream.Position);

        byte[] ret = new byte[buffered + streamReamin + addMinBufferLenth];

        int offset = 0;
        if (tmp != null) {
            System.Buffer.BlockCopy(tmp.Bytes, 0, ret, offset, tmp.Length);
        }
        offset += buffered;

        if (streamReamin > 0) {
            await stream.ReadAsync(ret, offset, streamReamin);
        }
        return ret;
    }
    public ByteBuffer ReadLine() {
        if (bufferOffset >= stream.Length && streamEnd)
            return null;

        ByteBuffer find = TakeLine();
        if (find != null)
            return find;

        while(streamEnd == false) {
            byte[] buf = new byte[bufferSize];
            int read = stream.Read(buf, 0, buf.Length);
            if (read > 0) {
                buffer = ByteBuffer.Concat(buffer, buf, 0, read);
            }

            find = TakeLine();
            if (find != null)
                return find;

            // The end flag is set only after TakeLine has run, so a line feed in the last chunk
            // still yields a proper line.
            streamEnd = (read <= 0);
        }
        // Returns the unterminated tail, or null when nothing is left.
        return TakeBuffered();
    }
    private ByteBuffer TakeBuffered() {
        if (bufferOffset < buffer.Length) {
            int offset = bufferOffset;
            // Marks all buffered bytes as consumed before returning the slice.
            bufferOffset = buffer.Length;
            return buffer.Skip(offset);
        }
        return null;
    }
    private ByteBuffer TakeLine() {
        int offset = bufferOffset;
        // For example, buffer "ab\ncd" at offset 0 finds byte 10 at index 2, returns "ab\n" with
        // its terminator, and moves bufferOffset to 3.
        int index = buffer.IndexOfByte(10, offset, true);
        if (index == -1)
            return null;

        bufferOffset = index + 1;
        return buffer.Substring(offset, bufferOffset - offset);
    }
    /// <summary>
    /// Is end of byte stream
    /// </summary>
    /// <returns></returns>
    public bool AtEnd() {
        // Unconsumed buffered bytes mean more data, even if the stream itself is exhausted.
        if (bufferOffset < buffer.Length)
            return false;
        if (streamEnd == true)
            return true;
        return stream.Position >= stream.Length;
    }
    public async Task<ByteBuffer> ReadLineAsync() {
        if (bufferOffset >= stream.Length && streamEnd)
            return null;

        ByteBuffer find = TakeLine();
        if (find != null)
            return find;

        while(streamEnd == false) {
            byte[] buf = new byte[bufferSize];
            // Same steps as ReadLine, with the read awaited.
            int read = await stream.ReadAsync(buf, 0, buf.Length);
            if (read > 0) {
                buffer = ByteBuffer.Concat(buffer, buf, 0, read);
            }

            find = TakeLine();
            if (find != null)
                return find;

            streamEnd = (read <= 0);
        }
        return TakeBuffered();
    }
}
internal interface ICloneableStream {
    /// <summary>
    /// Duplicate
    /// </summary>
    System.IO.Stream Clone();
}
internal interface ITextProcessor {
    string GetAuthCommand(string username, string password);
    string Encode(string text);
    void Reset();
}
internal enum ChoiceKind : int {
    Option0=0,
    Option1=1,
    Option2=2,

    Option3=3
}
