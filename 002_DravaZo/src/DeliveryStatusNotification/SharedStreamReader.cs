using System.IO;
using System.Threading;

/// <summary>
/// A stream shared by several readers, each reading at its own position.
/// It is released when the last reference is removed.
/// </summary>
internal abstract class ReferenceCountedStream
{
    int _references = 1;

    public abstract long Length { get; }

    public abstract int ReadAt(long position, byte[] buffer, int offset, int count);

    protected abstract void Release();

    public void AddReference()
    {
        Interlocked.Increment(ref _references);
    }

    public void RemoveReference()
    {
        if (Interlocked.Decrement(ref _references) == 0)
        {
            Release();
        }
    }
}

/// <summary>
/// Reads a stream at given positions under a lock; disposes it at the last reference when it owns it.
/// </summary>
internal sealed class SharedStreamReader : ReferenceCountedStream
{
    readonly Stream _stream;
    readonly bool _ownsStream;

    public SharedStreamReader(Stream stream, bool ownsStream)
    {
        _stream = stream;
        _ownsStream = ownsStream;
    }

    public override long Length
    {
        get { lock (_stream) { return _stream.Length; } }
    }

    public override int ReadAt(long position, byte[] buffer, int offset, int count)
    {
        lock (_stream)
        {
            _stream.Position = position;
            return _stream.Read(buffer, offset, count);
        }
    }

    protected override void Release()
    {
        if (_ownsStream)
        {
            _stream.Dispose();
        }
    }
}

internal static class StreamErrorMessages
{
    public const string ArgumentNegative = "The value must not be negative.";
}
