using System;
using System.IO;
using System.Text;

/// <summary>
/// Represent structure of binary data.
/// Memory of binary data will placed into MemoryStream object.
/// </summary>
class ByteWriter
{
    /// <summary>
    /// Owned stream holding all written bytes; TakeByteString swaps it for a new one, while Reset
    /// empties it in place.
    /// </summary>
    private MemoryStream _data;
    /// <summary>
    /// Creates new instance of ByteWriter
    /// </summary>
    public ByteWriter()
    {
        _data = new MemoryStream();
    }

    /// <summary>
    /// Creates new instance of ByteWriter and initializes capacity with specified value
    /// </summary>
    /// <param name="capacity">Initial capacity</param>
    public ByteWriter(int capacity)
    {
        _data = new MemoryStream(capacity);
    }

    /// <summary>
    /// Appends binary object to the end of MemoryStream object
    /// </summary>
    /// <param name="binary">Binary object to be appended</param>
    public void Write(ByteString binary)
    {
        // Only the first Length bytes of Bytes are appended.
        this.WriteRange(binary.Bytes,0,binary.Length);            
    }

    /// <summary>
    /// Appends sequence of bytes to the end of MemoryStream object
    /// </summary>
    /// <param name="binary">Byte array to be appended</param>
    /// <param name="start">Start location of bytes to be appended in binary parameter</param>
    /// <param name="count">Number of bytes to append</param>
    public void WriteRange(byte[] binary,int start,int count)
    {
        // A zero or negative count writes nothing instead of reaching MemoryStream.Write, which
        // rejects a negative count. Otherwise start + count must lie within binary.
        if(count > 0){
            _data.Write(binary,start,count);
        }
    }

    /// <summary>
    /// Appends sequence of bytes to the end of MemoryStream object
    /// </summary>
    /// <param name="binary">Sequence of bytes to be appended</param>
    public void WriteBytes(byte[] binary)
    {
        // A null or empty array is ignored rather than throwing.
        if(binary == null || binary.Length == 0){
            return;
        }

        _data.Write(binary,0,binary.Length);
    }

    /// <summary>
    /// Appends 1 byte to the end of MemoryStream object
    /// </summary>
    /// <param name="binary">Byte to be appended</param>
    public void WriteByte(byte binary)
    {			
        _data.WriteByte(binary);
    }

    /// <summary>
    /// Gets length of currently appended bytes in memory stream
    /// </summary>
    public int Length
    {
        // MemoryStream cannot grow beyond int.MaxValue bytes, so the cast keeps the value.
        get{ return (int)_data.Length; }
    }

    /// <summary>
    /// Gets current memory as binary object
    /// </summary>
    /// <returns>Returns copy of current memory as binary object</returns>
    public ByteString ToByteString()
    {
        return new ByteString(_data.ToArray());
    }

    /// <summary>
    /// Gets current binary data as binary object and reinitialize ByteWriter
    /// </summary>
    /// <returns></returns>
    public ByteString TakeByteString()
    {
        ByteString data = new ByteString(_data.ToArray());
        // ToArray already copied the bytes, so a new stream lets the returned data stand apart
        // from later writes.
        _data = new MemoryStream();

        return data;            
    }
    /// <summary>
    /// Gets current memory as string
    /// </summary>
    /// <param name="encoding">Text encoding</param>
    /// <returns>Returns memory as string</returns>
    public string Decode(System.Text.Encoding encoding)
    {
        byte[] data = _data.ToArray();

        return encoding.GetString(data,0,data.Length);
    }
    
    /// <summary>
    /// Gets current memory as byte array
    /// </summary>
    /// <returns>Returns copy of current memory as byte array. </returns>
    public byte[] ToArray()
    {
        return _data.ToArray();
    }

    /// <summary>
    /// Clears data, but keeps memory allocated
    /// </summary>
    public void Reset()
    {
        // Rewind first so the next write starts at offset 0; SetLength(0) then drops the content
        // but keeps the capacity.
        _data.Seek(0,SeekOrigin.Begin);
        _data.SetLength(0);
    }
}
