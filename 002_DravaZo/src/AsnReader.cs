/*
 * Walks a DER byte array as a flat run of tag-length headers and copies the content bytes of each
 * INTEGER, in the order met, into IntegerValues. SEQUENCE and OCTET STRING headers are consumed
 * without skipping their contents, so the loop steps into nested structures. Other unrecognised
 * tags have their content skipped. m_stream is set only while Parse runs.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;

// DER 结构读取, 收集 INTEGER 值
internal class AsnReader {
    public void Parse(byte[] der, int nMaxObjects) {
        // Cleared on each call, so results reflect only the latest input.
        IntegerValues.Clear();

        bool bTrimLeadingZero = true;
        try {
            m_stream = new MemoryStream(der);

            int nCount = 0;
            // Stops after nMaxObjects integers or at the end of input, whichever comes first.
            while (nCount < nMaxObjects && m_stream.Position < m_stream.Length) {
                int nType = m_stream.ReadByte();
                int nLength = DecodeLength();

                switch (nType) {
                    case (int)ContentKind.Sequence: // Start of Sequence
                    // do nothing;
                    break;
                    case (int)ContentKind.OctetString: // Octect String
                    // do nothing;
                    break;
                    case (int)ContentKind.BitString: // Bit Streing
                    // Steps over the unused-bits byte so the next read lands on the wrapped
                    // structure.
                    m_stream.Seek(1, SeekOrigin.Current);
                    break;
                    case (int)ContentKind.Integer: // Integer
                    byte[] bint = new byte[nLength];
                    m_stream.Read(bint, 0, bint.Length);

                    int nPos = nLength;
                    // Drops a leading 0x00 only when the length is odd: a 129-byte modulus 00 C3
                    // ... becomes 128 bytes, while a 3-byte exponent 01 00 01 stays as it is.
                    if(bTrimLeadingZero && nPos % 2 != 0 && bint[0] == 0) {
                        --nPos;

                        // 去掉最左的字节
                        byte[] arrTmp = bint;
                        bint = new byte[nPos];
                        Buffer.BlockCopy(arrTmp, 0x01, bint, 0, bint.Length);
                    }

                    IntegerValues.Add(bint);
                    ++nCount;
                    break;
                    default:// 处理其他
                    m_stream.Seek(nLength, SeekOrigin.Current);
                    break;
                }
            } // end while
        }
        finally {
            if(m_stream != null) {
                m_stream.Close();
                m_stream = null;
            }
        }
    }

    private int DecodeLength() {
        // Short form: a first byte below 0x80 is the length itself.
        int nLength = m_stream.ReadByte();
        if((nLength & 0x80) == 0x00) {
            return nLength;
        }

        int nOctets = nLength & 0x7F;
        byte[] arrTmp = new byte[4];

        // Long-form length octets are right-aligned in a four-byte buffer and read big-endian: 82
        // 01 00 gives nOctets 2, buffer 00 00 01 00, length 256.
        m_stream.Read(arrTmp, 4 - nOctets, nOctets);            
        nLength = DecodeIntegerValue(arrTmp);

        return nLength;
    }

    private int DecodeIntegerValue(byte[] arrData) {
        if(BitConverter.IsLittleEndian) {
            return arrData[3] + (arrData[2] << 8) + (arrData[1] << 16) + (arrData[0] << 24);
        }
        else {
            return arrData[3] + (arrData[2] << 8) + (arrData[1] << 16) + (arrData[0] << 24);
        }
    }

    /// <summary>
    /// Each entry is its own array in the big-endian byte order found in the DER input.
    /// </summary>
    public List<byte[]> IntegerValues = new List<byte[]>();
    private Stream m_stream;
}
