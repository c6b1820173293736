/*
 * Collects small writes in a byte array and hands them to the wrapped stream in larger chunks. The
 * sync and async methods share the same buffer and fill count. Data stays buffered until
 * FlushBuffer or FlushBufferAsync runs, and CloseStream does not flush.
 */
using System;
using System.IO;
using System.Threading.Tasks;

class BufferedWriter
{
    private Stream _stream;
    private bool _autoCloseStream;
    private byte[] _buffer;
    private int _count;

    public BufferedWriter(Stream stream, bool autoClose) 
    {
        _stream = stream;
        _buffer = new byte[16384];
        _autoCloseStream = autoClose;
    }

    public BufferedWriter(Stream stream, bool autoClose, int bufferSize): this(stream, autoClose) 
    {
        _buffer = new byte[bufferSize];
    }

    
    public void WriteSegment(ByteBuffer entry) 
    {
        WriteToBuffer(entry.Bytes, 0, entry.Length);
    }

    public async Task WriteSegmentAsync(ByteBuffer entry) 
    {
        await WriteToBufferAsync(entry.Bytes, 0, entry.Length);
    }

    public void WriteToBuffer(byte[] buffer, int offset, int size) 
    {
        // Flushing whenever the incoming bytes would reach or pass capacity keeps earlier data
        // ahead of them. For example, with capacity 16384, _count 16000 and size 500, the buffer
        // is flushed and the 500 bytes start at offset 0.
        if (size + _count >= _buffer.Length) 
        {
            FlushBuffer();
        }
        
        // A chunk larger than the buffer is written straight to the stream. The flush above has
        // always run in that case, so byte order is kept.
        if (size > _buffer.Length) 
        {
            _stream.Write(buffer, offset, size); 
            return;
        } 
        
        System.Buffer.BlockCopy(buffer, offset, _buffer, _count, size);
        _count += size;
    }
    
    public async Task WriteToBufferAsync(byte[] buffer, int offset, int size) 
    {
        if (size + _count >= _buffer.Length) 
        {
            await FlushBufferAsync(); 
        }
        
        if (size > _buffer.Length) 
        {
            await _stream.WriteAsync(buffer, offset, size); 
            return;
        } 
        
        System.Buffer.BlockCopy(buffer, offset, _buffer, _count, size);
        _count += size;
    }
    
    public void FlushBuffer() 
    {
        if (_count == 0) 
        {
            return; 
        }

        _stream.Write(_buffer, 0, _count); 
        
        // Resetting the count only after the write means the data is still buffered if Write
        // throws.
        _count = 0; 
    }
    
    public async Task FlushBufferAsync() 
    {
        if (_count == 0) 
        {
            return; 
        }

        await _stream.WriteAsync(_buffer, 0, _count); 
        
        _count = 0; 
    }

    /// <summary>
    /// The stream is closed only when the owner passed autoClose true; otherwise the caller keeps
    /// ownership of it.
    /// </summary>
    public void CloseStream() 
    {
        if (_autoCloseStream) 
        {
            _stream?.Close(); 
        }
    }
}
