internal class ChunkState
{
    private int m_sequence;
    public int Sequence { get { return m_sequence; } set { m_sequence = value; } }

    private byte[] m_payload;
    public byte[] Payload { get { return m_payload; } set { m_payload = value; } }

}

internal class PayloadHolder
{
    private byte[] m_data;
    public byte[] Data { get { return m_data; } set { m_data = value; } }

}
