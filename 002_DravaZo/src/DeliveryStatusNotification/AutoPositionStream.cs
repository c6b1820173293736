using System;
using System.IO;

/// <summary>
/// A wrapper for underlying stream to fix the stream position
/// before issue master stream (actual input stream) might have
/// its position changed in some reason.
/// 
/// The class share master stream with all its cloning instances.
/// It's a read only class.
/// </summary>
internal sealed class PositionTrackingReadStream : Stream, ICloneableStream
{
    /// <summary>
    /// Shared by the original and all its clones. Null marks this instance as disposed, and every
    /// member checks for it.
    /// </summary>
    ReferenceCountedStream _sharedStream;
    /// <summary>
    /// Each instance keeps its own offset, so reading or seeking one clone never moves another.
    /// </summary>
    long _position;

    #region Public properties
    public override bool CanRead
    {
        get { return _sharedStream != null; }
    }

    public override bool CanWrite
    {
        get { return false; }
    }

    public override bool CanSeek
    {
        get { return _sharedStream != null; }
    }

    public override long Length
    {
        get {
            if (_sharedStream == null) {
                throw new ObjectDisposedException("AutoPositionReadOnlyStream");
            }

            return _sharedStream.Length; 
        }
    }

    public override long Position
    {
        get {
            if (_sharedStream == null) {
                throw new ObjectDisposedException("AutoPositionReadOnlyStream");
            }

            return _position;
        }

        set {
            if (_sharedStream == null) {
                throw new ObjectDisposedException("AutoPositionReadOnlyStream");
            }

            // Only negative values are rejected; positions past Length are accepted.
            if (value < 0) {
                throw new ArgumentOutOfRangeException("value", StreamErrorMessages.ArgumentNegative);
            }

            _position = value;
        }
    }
    #endregion

    /// <summary>
    /// Reading starts at the wrapped stream's current position, not at zero, so that stream must be
    /// able to report Position.
    /// </summary>
    public PositionTrackingReadStream(Stream stream, bool ownsStream)
    {
        /// Let master stream take care of all actual stream operations.
        /// The cloning instances share master stream.
        _sharedStream = new SharedStreamReader(stream, ownsStream);

        /// Caputre the stream position first.
        _position = stream.Position;          
    }

    /// <summary>
    /// Private constructor for cloning operation.
    /// </summary>
    private PositionTrackingReadStream(PositionTrackingReadStream other)
    {
        // Each clone takes its own reference, which its Dispose matches with one RemoveReference.
        other._sharedStream.AddReference();
        _sharedStream = other._sharedStream;
        _position = other._position;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (_sharedStream == null) {
            throw new ObjectDisposedException("AutoPositionReadOnlyStream");
        }

        // Reads at this instance's own offset rather than wherever the master stream happens to
        // be. The position then advances only by the bytes actually returned, so a read of 0 at
        // the end leaves it unchanged.
        int numberOfBytesRead = _sharedStream.ReadAt(_position, buffer, offset, count);

        /// Auto advancing position after each read operation.
        _position += numberOfBytesRead;

        return numberOfBytesRead;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    public override void Flush()
    {
        throw new NotSupportedException();
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        if (_sharedStream == null) {
            throw new ObjectDisposedException("AutoPositionReadOnlyStream");
        }

        switch (origin)
        {
            case SeekOrigin.Current: offset += _position; break;
            // With Length 100, Seek(-10, End) gives 90 and Seek(5, End) gives 105, since only a
            // negative result is rejected.
            case SeekOrigin.End: offset += this.Length; break;
            case SeekOrigin.Begin: break;
            default: throw new ArgumentException("origin");
        }

        if (0 > offset)
        {
            throw new ArgumentOutOfRangeException("offset", StreamErrorMessages.ArgumentNegative);
        }

        _position = offset;

        return _position;
    }

    /// <summary>
    /// Create a new cloned instance of a stream which share master/underlying 
    /// stream with the instance to be cloned and inherit its current position.
    /// </summary>
    public Stream Clone()
    {
        if (_sharedStream == null) {
            throw new ObjectDisposedException("AutoPositionReadOnlyStream");
        }

        return new PositionTrackingReadStream(this);
    }

    protected override void Dispose(bool disposing)
    {
        // Clearing the field makes a second Dispose a no-op, so the shared reference is dropped
        // only once.
        if (disposing && _sharedStream != null)
        {
            _sharedStream.RemoveReference();
            _sharedStream = null;
        }

        base.Dispose(disposing);
    }
}
