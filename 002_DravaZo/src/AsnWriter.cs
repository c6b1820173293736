/*
 * Builds DER encodings of an RSA key as PKCS#1 private or public keys, a PKCS#8 private key or a
 * SubjectPublicKeyInfo. Each structure is assembled bottom-up: EncodeInteger encodes the integers,
 * they are concatenated, and EncodeTlv wraps them behind a header from EncodeHeader. The public
 * entry points differ only in which wrappers they put around EncodePrivateKey or EncodePublicKey.
 * The class holds no state, and its static byte tables are complete TLVs with tag and length
 * already included.
 */
using System;
using System.Collections.Generic;

// 编码类
internal class AsnWriter {

    /// <summary>
    /// 编码PKCS#1私钥
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    public static byte[] EncodePkcs1PrivateKey(RsaKey key) {
        return EncodePrivateKey(key);
    }

    /// <summary>
    /// 编码PKCS#1公钥
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    public static byte[] EncodePkcs1PublicKey(RsaKey key) {
        return EncodePublicKey(key);
    }

    /// <summary>
    /// 编码SubjectPublicKeyInfo
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    public static byte[] EncodeSubjectPublicKeyInfo(RsaKey key) {
        // The result is SEQUENCE { AlgorithmIdentifier, BIT STRING { 0, RSAPublicKey } }.
        byte[] algorithmIdentifier = EncodeAlgorithmIdentifier();
        byte[] publicKey = EncodePublicKey(key);

        // BIT STRING 首字节为未使用位数
        byte[] bitData = new byte[publicKey.Length + 1];
        // Zero unused bits, since the key encoding is whole bytes.
        bitData[0] = 0;
        Buffer.BlockCopy(publicKey, 0, bitData, 1, publicKey.Length);
        byte[] subjectPublicKey = EncodeTlv(ContentKind.BitString, bitData);

        byte[] arr = new byte[algorithmIdentifier.Length + subjectPublicKey.Length];
        int n = 0;
        Buffer.BlockCopy(algorithmIdentifier, 0, arr, n, algorithmIdentifier.Length);
        n += algorithmIdentifier.Length;

        Buffer.BlockCopy(subjectPublicKey, 0, arr, n, subjectPublicKey.Length);

        return EncodeTlv(ContentKind.Sequence, arr);
    }

    /// <summary>
    /// 编码PKCS#8私钥
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    public static byte[] EncodePkcs8PrivateKey(RsaKey key) {
        byte[] algorithmIdentifier = EncodeAlgorithmIdentifier();
        byte[] rsaPrivateKey = EncodePrivateKey(key);
        byte[] privateKey = EncodeTlv(ContentKind.OctetString, rsaPrivateKey);

        // The layout is SEQUENCE { version 0, AlgorithmIdentifier, OCTET STRING { RSAPrivateKey }
        // }.
        byte[] arr = new byte[VersionZero.Length + algorithmIdentifier.Length + privateKey.Length];
        int n = 0;
        Buffer.BlockCopy(VersionZero, 0, arr, n, VersionZero.Length);
        n += VersionZero.Length;

        Buffer.BlockCopy(algorithmIdentifier, 0, arr, n, algorithmIdentifier.Length);
        n += algorithmIdentifier.Length;

        Buffer.BlockCopy(privateKey, 0, arr, n, privateKey.Length);
        n += privateKey.Length;

        return EncodeTlv(ContentKind.Sequence, arr);
    }

    // 算法标识: RSA OID + NULL
    private static byte[] EncodeAlgorithmIdentifier() {
        // Both tables already carry their own tag and length, so they are joined directly and only
        // the outer SEQUENCE header is added.
        byte[] arr = new byte[RsaEncryptionOid.Length + NullParameters.Length];
        int n = 0;
        Buffer.BlockCopy(RsaEncryptionOid, 0, arr, n, RsaEncryptionOid.Length);
        n += RsaEncryptionOid.Length;

        Buffer.BlockCopy(NullParameters, 0, arr, n, NullParameters.Length);

        return EncodeTlv(ContentKind.Sequence, arr);
    }

    // 编码公钥
    private static byte[] EncodePublicKey(RsaKey key) {
        // Modulus comes before exponent; AsnReader collects integers in the order met, so reading
        // this output yields modulus then exponent.
        byte[] modulus = EncodeInteger(ContentKind.Integer, key.Modulus, true);
        byte[] exponent = EncodeInteger(ContentKind.Integer, key.Exponent, true);

        byte[] arr = new byte[modulus.Length + exponent.Length];
        int n = 0;
        Buffer.BlockCopy(modulus, 0, arr, 0, modulus.Length);
        n += modulus.Length;

        Buffer.BlockCopy(exponent, 0, arr, n, exponent.Length);

        return EncodeTlv(ContentKind.Sequence, arr);
    }

    // 编码私钥
    private static byte[] EncodePrivateKey(RsaKey key) {
        List<byte[]> lstData = new List<byte[]>();
        // Field order version, modulus, public exponent, private exponent, the two primes, the two
        // exponents and the coefficient follows RSAPrivateKey; VersionZero is already an encoded
        // INTEGER, so it is added as it is.
        lstData.Add(VersionZero);
        lstData.Add(EncodeInteger(ContentKind.Integer, key.Modulus, true));
        lstData.Add(EncodeInteger(ContentKind.Integer, key.Exponent, true));
        lstData.Add(EncodeInteger(ContentKind.Integer, key.PrivateExponent, true));
        lstData.Add(EncodeInteger(ContentKind.Integer, key.Prime1, true));
        lstData.Add(EncodeInteger(ContentKind.Integer, key.Prime2, true));
        lstData.Add(EncodeInteger(ContentKind.Integer, key.Exponent1, true));
        lstData.Add(EncodeInteger(ContentKind.Integer, key.Exponent2, true));
        lstData.Add(EncodeInteger(ContentKind.Integer, key.Coefficient, true));

        // 计算总长度
        int nTotalLength = 0;
        // Sizes are summed first so the body is allocated once and then filled by offset.
        for(int ix = 0; ix < lstData.Count; ix++) {
            nTotalLength += lstData[ix].Length;
        }

        byte[] arrData = new byte[nTotalLength];
        int nOffset = 0;
        for(int ix = 0; ix < lstData.Count; ix++) {
            byte[] item = lstData[ix];
            Buffer.BlockCopy(item, 0, arrData, nOffset, item.Length);
            nOffset += item.Length;
        }

        return EncodeTlv(ContentKind.Sequence, arrData);
    }

    // 类型与长度标识
    private static unsafe byte[] EncodeHeader(ContentKind kind, int nLength) {
        // Lengths under 128 use the one-byte short form.
        if (nLength < 128) {
            return new byte[] { (byte)kind, (byte)nLength };
        }
        else {
            byte[] bint = new byte[4];
            // i is the index of the first nonzero byte of the big-endian length, so 4 - i length
            // octets are needed and 0x84 - i equals 0x80 | (4 - i). For 300 (0x012C): bint is 00
            // 00 01 2C, i = 2, and the output is kind, 0x82, 0x01, 0x2C, a header of 6 - 2 = 4
            // bytes.
            int i = EncodeIntegerValue(nLength, bint);
            byte[] bLen = new byte[6 - i];

            fixed(byte* ptr = bLen) {
                byte* p = ptr;

                *p++ = (byte)kind;

                // 多字节长度标识
                *p++ = (byte)(0x84 - i);

                // 数据
                for(int ix = i; ix < bint.Length; ix++) {
                    *p++ = bint[ix];
                }
            } // end fixed

            return bLen;
        }
    }

    // 编码整数, 最高位为1时补零
    private static byte[] EncodeInteger(ContentKind kind, byte[] value, bool bPadZero) {
        // A first byte of 128 or more would read as negative in DER, so a 0x00 is prepended: a
        // modulus starting with C3 grows from 128 to 129 content bytes. Empty values are left as
        // they are.
        if (bPadZero && value.Length != 0 && value[0] >= 128) {
            byte[] nval = new byte[value.Length + 1];
            nval[0] = 0;

            Buffer.BlockCopy(value, 0, nval, 1, value.Length);
            return EncodeTlv(kind, nval);
        }

        return EncodeTlv(kind, value);
    }

    // 通用编码处理
    private static byte[] EncodeTlv(ContentKind kind, byte[] value) {
        // The header is computed from the final content length, so content must be fully built
        // before it is wrapped.
        byte[] encodedHeader = EncodeHeader(kind, value.Length);

        byte[] asm = new byte[encodedHeader.Length + value.Length];

        Buffer.BlockCopy(encodedHeader, 0, asm, 0, encodedHeader.Length);
        Buffer.BlockCopy(value, 0, asm, encodedHeader.Length, value.Length);

        return asm;
    }

    // 编码BIG INT
    private static int EncodeIntegerValue(int val, byte[] arr) {
        if (BitConverter.IsLittleEndian) {
            // Writes big-endian on either platform byte order.
            arr[0x03] = (byte)(val & 0xFF);
            arr[0x02] = (byte)((val & 0xFF00) >> 8);
            arr[0x01] = (byte)((val & 0xFF0000) >> 16);
            arr[0x00] = (byte)((val & 0xFF000000) >> 24);
        }
        else {
            arr[0x03] = (byte)(val & 0xFF);
            arr[0x02] = (byte)((val & 0xFF00) >> 8);
            arr[0x01] = (byte)((val & 0xFF0000) >> 16);
            arr[0x00] = (byte)((val & 0xFF000000) >> 24);
        }

        // Returns 0 if all four bytes are zero; EncodeHeader only calls this with lengths of 128
        // or more.
        for(int ix = 0; ix < 4; ix++) {
            if(arr[ix] != 0x00) {
                return ix;
            }
        }

        return 0;
    }

    // INTEGER 0 (版本号)
    public static readonly byte[] VersionZero = {0x02, 0x01, 0x00};

    // RSA identifier
    public static readonly byte[] RsaEncryptionOid = {
        0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01
    };

    // Primitive ASN.1 Object: NULL type, length 0
    public static readonly byte[] NullParameters = {0x05,0x00};
}
