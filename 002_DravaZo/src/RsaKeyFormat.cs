using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Converts RsaKey to and from PEM/DER encodings and Capi key blobs.
/// </summary>
internal class RsaKeyFormat
{
    /// <summary>
    /// Prints the fields in RSAParameter structure.
    /// </summary>
    /// <param name="key">RSA key.</param>
    public static void PrintKey(RsaKey key)
    {
        // Decides by PrivateExponent, not HasPrivateKey; the private fields are printed only when
        // PrivateExponent is non-empty.
        Console.WriteLine(key.PrivateExponent != null ? "Has Private Key" : "Public Key");
        Console.Write("Modulus: {0}: {{", key.Modulus.Length);
        DumpBytes(key.Modulus);
        Console.WriteLine("}\n");
        Console.Write("Exponent: {0}: {{", key.Exponent.Length);
        DumpBytes(key.Exponent);
        Console.WriteLine("}\n");

        if (key.PrivateExponent == null || key.PrivateExponent.Length == 0)
        {
            return;
        }
            
        Console.Write("D: {0}: {{", key.PrivateExponent.Length);
        DumpBytes(key.PrivateExponent);
        Console.WriteLine("}\n");
        Console.Write("P: {0}: {{", key.Prime1.Length);
        DumpBytes(key.Prime1);
        Console.WriteLine("}\n");
        Console.Write("Q: {0}: {{", key.Prime2.Length);
        DumpBytes(key.Prime2);
        Console.WriteLine("}\n");
        Console.Write("DP: {0}: {{", key.Exponent1.Length);
        DumpBytes(key.Exponent1);
        Console.WriteLine("}\n");
        Console.Write("DQ: {0}: {{", key.Exponent2.Length);
        DumpBytes(key.Exponent2);
        Console.WriteLine("}\n");
        Console.Write("InverseQ: {0}: {{", key.Coefficient.Length);
        DumpBytes(key.Coefficient);
        Console.WriteLine("}\n");
    }

    private static void DumpBytes(byte[] value)
    {
        for (var i = 0; i < value.Length; ++i)
        {
            // Each byte is printed as two lowercase hex digits, separated by single spaces; for
            // example, {1, 0, 1} prints "0x01 0x00 0x01".
            Console.Write("0x{0:x2}", value[i]);
            if (i < value.Length - 1)
            {
                Console.Write(" ");
            }
        }
    }

    public static RsaKey ParsePem(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            throw new InvalidDataException();
        }

        var pem = text.Trim();
        // Case-insensitive prefix match. Text without a BEGIN line is treated as bare base64
        // below.
        if (String.Compare(pem, 0, "-----BEGIN ", 0, "-----BEGIN ".Length, true) == 0)
        {
            pem = pem.Substring("-----BEGIN ".Length);
            var index = pem.IndexOf("-----");
            if (index == -1)
            {
                throw new InvalidDataException();
            }

            // The label between "-----BEGIN " and the next "-----", for example "RSA PRIVATE KEY".
            var header = pem.Substring(0, index).Trim();
            pem = pem.Substring(index + "-----".Length).Trim();
            // Cuts at the END line; if there is none, the rest of the text is decoded.
            index = pem.IndexOf("-----");
            if (index != -1)
            {
                pem = pem.Substring(0, index);
            }

            var tmp = Encoding.UTF8.GetBytes(pem);
            var derBytes = Base64Encoder.Decode(tmp, 0, tmp.Length);

            // Labels are compared as case-insensitive prefixes. None of the four is a prefix of
            // another, so the order of these checks does not matter.
            if (String.Compare(header, 0, "PRIVATE KEY", 0, "PRIVATE KEY".Length, true) == 0)
            {
                return ParsePrivateKeyBlob(derBytes);
            }
            if (String.Compare(header, 0, "RSA PRIVATE KEY", 0, "RSA PRIVATE KEY".Length, true) == 0)
            {
                return ParseRsaPrivateKeyBlob(derBytes);
            }
            if (String.Compare(header, 0, "PUBLIC KEY", 0, "PUBLIC KEY".Length, true) == 0)
            {
                return ParsePublicKeyBlob(derBytes);
            }
            if (String.Compare(header, 0, "RSA PUBLIC KEY", 0, "RSA PUBLIC KEY".Length, true) == 0)
            {
                return ParseRsaPublicKeyBlob(derBytes);
            }
            // Any other label is rejected.
            throw new InvalidDataException();
        }

        // Without a label, the format is inferred from the decoded byte length alone; lengths
        // outside every range throw.
        var tmpPem = Encoding.UTF8.GetBytes(pem);
        var der = Base64Encoder.Decode(tmpPem, 0, tmpPem.Length);
        var length = der.Length;

        // The ranges of the four groups do not overlap, so the order of these checks does not
        // change the result.
        if ((length >= 604 && length <= 611) ||
            (length >= 1187 && length <= 1194) ||
            (length >= 2344 && length <= 2351))
        {
            return ParseRsaPrivateKeyBlob(der);
        }

        if ((length >= 139 && length <= 140) ||
            (length >= 269 && length <= 270) ||
            (length >= 525 && length <= 526))
        {
            return ParseRsaPublicKeyBlob(der);
        }

        if ((length >= 630 && length <= 637) ||
            (length >= 1213 && length <= 1220) ||
            (length >= 2370 && length <= 2377))
        {
            return ParsePrivateKeyBlob(der);
        }

        if ((length >= 161 && length <= 162) ||
            (length >= 293 && length <= 294) ||
            (length >= 549 && length <= 550))
        {
            return ParsePublicKeyBlob(der);
        }

        throw new InvalidDataException();
    }

    public static RsaKey ParsePrivateKeyBlob(byte[] der)
    {
        // Needs at least ten integers; entries 0 and 1 are not copied into the key.
        var seq = new AsnReader();
        seq.Parse(der, 10);
        
        if (seq.IntegerValues.Count < 10)
        {
            throw new InvalidDataException();
        }
        
        return new RsaKey
        {
            Modulus = seq.IntegerValues[2],
            Exponent = seq.IntegerValues[3],
            PrivateExponent = seq.IntegerValues[4],
            Prime1 = seq.IntegerValues[5],
            Prime2 = seq.IntegerValues[6],
            Exponent1 = seq.IntegerValues[7],
            Exponent2 = seq.IntegerValues[8],
            Coefficient = seq.IntegerValues[9],
            HasPrivateKey = true
        };
    }

    /// <summary>
    /// Modulus and exponent are the first two integers; HasPrivateKey stays false.
    /// </summary>
    public static RsaKey ParsePublicKeyBlob(byte[] der)
    {
        var seq = new AsnReader();
        seq.Parse(der, 2);
        
        if (seq.IntegerValues.Count < 2)
        {
            throw new InvalidDataException();
        }

        return new RsaKey
        {
            Modulus = seq.IntegerValues[0],
            Exponent = seq.IntegerValues[1],
        };
    }

    public static RsaKey ParseRsaPrivateKeyBlob(byte[] der)
    {
        // Needs at least nine integers; entry 0 is not copied into the key.
        var seq = new AsnReader();
        seq.Parse(der, 9);
        
        if (seq.IntegerValues.Count < 9)
        {
            throw new InvalidDataException();
        }

        return new RsaKey
        {
            Modulus = seq.IntegerValues[1],
            Exponent = seq.IntegerValues[2],
            PrivateExponent = seq.IntegerValues[3],
            Prime1 = seq.IntegerValues[4],
            Prime2 = seq.IntegerValues[5],
            Exponent1 = seq.IntegerValues[6],
            Exponent2 = seq.IntegerValues[7],
            Coefficient = seq.IntegerValues[8],
            HasPrivateKey = true
        };
    }

    public static RsaKey ParseRsaPublicKeyBlob(byte[] der)
    {
        var seq = new AsnReader();
        seq.Parse(der, 2);
        
        if (seq.IntegerValues.Count < 2)
        {
            throw new InvalidDataException();
        }

        return new RsaKey
        {
            Modulus = seq.IntegerValues[0],
            Exponent = seq.IntegerValues[1],
        };
    }

    /// <summary>
    /// Blob layout: an 8-byte header and a 12-byte key struct, then modulus (BitLength/8 bytes),
    /// five BitLength/16-byte fields and the private exponent (BitLength/8). Each field is in
    /// reversed byte order.
    /// </summary>
    public static unsafe RsaKey ParseCapiPrivateBlob(byte[] blob)
    {
        // Rejects blobs too short to hold both fixed structs before any pointer is dereferenced.
        if (blob.Length < Marshal.SizeOf(typeof(CapiBlobHeader)) + Marshal.SizeOf(typeof(CapiRsaPubKey)))
        {
            throw new InvalidDataException();
        }

        fixed (byte* pinned = blob)
        {
            var ptr = pinned;
            var header = (CapiBlobHeader*) ptr;
            ptr += Marshal.SizeOf(typeof(CapiBlobHeader));
            var key = (CapiRsaPubKey*) ptr;
            ptr += Marshal.SizeOf(typeof(CapiRsaPubKey));

            // The header and magic must match the values ExportCapiPrivateBlob writes.
            if (header->KeyType != 0x7)
            {
                throw new InvalidDataException();
            }

            if (key->Magic != 0x32415352)
            {
                throw new InvalidDataException();
            }

            // Example: BitLength 2048 needs 256*2 + 128*5 = 1152 key bytes plus 20 for the
            // structs, 1172 in all. The long casts keep the sum from overflowing uint.
            if ((long)(key->BitLength/8)*2 + (long)(key->BitLength/16)*5 + Marshal.SizeOf(typeof(CapiBlobHeader)) + 
                Marshal.SizeOf(typeof(CapiRsaPubKey)) > blob.Length)
            {
                throw new InvalidDataException();
            }

            // Keeps the low three bytes of the exponent, big-endian; for example, 65537 becomes 01
            // 00 01 and the top byte is dropped.
            var tmp = BitConverter.GetBytes(key->PublicExponent);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(tmp);
            }

            var exponent = new byte[3];
            for (var i = 0; i < exponent.Length && i < tmp.Length - 1; ++i)
            {
                exponent[i] = tmp[i + 1];
            }
            
            var modulus = new byte[key->BitLength/8];
            // Filling from the last index turns the blob's byte order into RsaKey's big-endian
            // layout. Reads must follow the field order ExportCapiPrivateBlob writes.
            for (var i = modulus.Length - 1; i >= 0; --i)
            {
                modulus[i] = *ptr++;
            }
            
            var prime1 = new byte[key->BitLength/16];
            for (var i = prime1.Length - 1; i >= 0; --i)
            {
                prime1[i] = *ptr++;
            }

            var prime2 = new byte[key->BitLength/16];
            for (var i = prime2.Length - 1; i >= 0; --i)
            {
                prime2[i] = *ptr++;
            }

            var exponent1 = new byte[key->BitLength/16];
            for (var i = exponent1.Length - 1; i >= 0; --i)
            {
                exponent1[i] = *ptr++;
            }

            var exponent2 = new byte[key->BitLength/16];
            for (var i = exponent2.Length - 1; i >= 0; --i)
            {
                exponent2[i] = *ptr++;
            }

            var coefficient = new byte[key->BitLength/16];
            for (var i = coefficient.Length - 1; i >= 0; --i)
            {
                coefficient[i] = *ptr++;
            }

            var privateExponent = new byte[key->BitLength/8];
            for (var i = privateExponent.Length - 1; i >= 0; --i)
            {
                privateExponent[i] = *ptr++;
            }

            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(modulus);
                Array.Reverse(privateExponent);
                Array.Reverse(prime1);
                Array.Reverse(prime2);
                Array.Reverse(exponent1);
                Array.Reverse(exponent2);
                Array.Reverse(coefficient);
            }

            return new RsaKey
            {
                Modulus = modulus,
                Exponent = exponent,
                PrivateExponent = privateExponent,
                Prime1 = prime1,
                Prime2 = prime2,
                Exponent1 = exponent1,
                Exponent2 = exponent2,
                Coefficient = coefficient,
                HasPrivateKey = true
            };
        }
    }

    /// <summary>
    /// Accepts both the public and the private header and magic values. Only the modulus and
    /// exponent are read, so the private fields of a private blob are ignored.
    /// </summary>
    public static unsafe RsaKey ParseCapiPublicBlob(byte[] blob)
    {
        if (blob.Length < Marshal.SizeOf(typeof(CapiBlobHeader)) + Marshal.SizeOf(typeof(CapiRsaPubKey)))
        {
            throw new InvalidDataException();
        }

        fixed (byte* pinned = blob)
        {
            var ptr = pinned;
            var header = (CapiBlobHeader*) ptr;
            ptr += Marshal.SizeOf(typeof(CapiBlobHeader));
            var key = (CapiRsaPubKey*) ptr;
            ptr += Marshal.SizeOf(typeof(CapiRsaPubKey));

            if (header->KeyType != 0x06 && header->KeyType != 0x07)
            {
                throw new InvalidDataException();
            }

            if (key->Magic != 0x31415352 && key->Magic != 0x32415352)
            {
                throw new InvalidDataException();
            }

            // Only the modulus length is checked, since nothing after it is read.
            var length = key->BitLength / 8;
            if (length + Marshal.SizeOf(typeof(CapiBlobHeader)) + Marshal.SizeOf(typeof(CapiRsaPubKey)) > blob.Length)
            {
                throw new InvalidDataException();
            }
            
            var modulus = new byte[length];
            for (var i = modulus.Length - 1; i >= 0; --i)
            {
                modulus[i] = *ptr++;
            }
            
            var tmp = BitConverter.GetBytes(key->PublicExponent);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(tmp);
            }

            var exponent = new byte[3];
            for (var i = 0; i < exponent.Length && i < tmp.Length - 1; ++i)
            {
                exponent[i] = tmp[i + 1];
            }

            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(modulus);
            }

            return new RsaKey
            {
                Modulus = modulus,
                Exponent = exponent
            };
        }
    }

    public static byte[] EncodePkcs8Private(RsaKey key)
    {
        return AsnWriter.EncodePkcs8PrivateKey(key);
    }

    public static byte[] EncodeRsaPublic(RsaKey key)
    {
        return AsnWriter.EncodePkcs1PublicKey(key);
    }

    public static byte[] EncodePkcs1Private(RsaKey key)
    {
        return AsnWriter.EncodePkcs1PrivateKey(key);
    }

    public static byte[] EncodeSubjectPublic(RsaKey key)
    {
        return AsnWriter.EncodeSubjectPublicKeyInfo(key);
    }

    /// <summary>
    /// The layout mirrors ParseCapiPrivateBlob: header, key struct, modulus, Prime1, Prime2,
    /// Exponent1, Exponent2, Coefficient, PrivateExponent.
    /// </summary>
    public static byte[] ExportCapiPrivateBlob(RsaKey key)
    {
        var header = new CapiBlobHeader
        {
            KeyType = 0x07,
            BlobVersion = 0x02,
            Reserved = 0x00,
            AlgorithmId = 0xA400
        };
        
        var rsaPubKey = new CapiRsaPubKey
        {
            Magic = 0x32415352,
            BitLength = (uint) key.Modulus.Length * 8,
            PublicExponent = RsaKeyFormat.ConvertByteArrayToUint32(key.Exponent)
        };

        var offset = 0;
        var pubHeader = StructToBytes(header);
        offset += pubHeader.Length;
        var pubKey = StructToBytes(rsaPubKey);
        offset += pubKey.Length;
        // The copies are reversed instead of the key's own arrays, so the caller's RsaKey keeps
        // its big-endian data.
        var pubModulus = new byte[key.Modulus.Length];
        Buffer.BlockCopy(key.Modulus, 0, pubModulus, 0, pubModulus.Length);
        offset += pubModulus.Length;
        var pubPrime1 = new byte[key.Prime1.Length];
        Buffer.BlockCopy(key.Prime1, 0, pubPrime1, 0, pubPrime1.Length);
        offset += pubPrime1.Length;
        var pubPrime2 = new byte[key.Prime2.Length];
        Buffer.BlockCopy(key.Prime2, 0, pubPrime2, 0, pubPrime2.Length);
        offset += pubPrime2.Length;
        var pubExponent1 = new byte[key.Exponent1.Length];
        Buffer.BlockCopy(key.Exponent1, 0, pubExponent1, 0, pubExponent1.Length);
        offset += pubExponent1.Length;
        var pubExponent2 = new byte[key.Exponent2.Length];
        Buffer.BlockCopy(key.Exponent2, 0, pubExponent2, 0, pubExponent2.Length);
        offset += pubExponent2.Length;
        var pubCoefficient = new byte[key.Coefficient.Length];
        Buffer.BlockCopy(key.Coefficient, 0, pubCoefficient, 0, pubCoefficient.Length);
        offset += pubCoefficient.Length;
        var pubPrivExp = new byte[key.PrivateExponent.Length]; 
        Buffer.BlockCopy(key.PrivateExponent, 0, pubPrivExp, 0, pubPrivExp.Length);
        offset += pubPrivExp.Length;

        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(pubModulus);
            Array.Reverse(pubPrime1);
            Array.Reverse(pubPrime2);
            Array.Reverse(pubExponent1);
            Array.Reverse(pubExponent2);
            Array.Reverse(pubCoefficient);
            Array.Reverse(pubPrivExp);
        }

        // offset has summed every part, so the buffer is exactly the blob size.
        var bytes = new byte[offset];
        
        var current = 0;
        Buffer.BlockCopy(pubHeader, 0, bytes, current, pubHeader.Length);
        current += pubHeader.Length;
        Buffer.BlockCopy(pubKey, 0, bytes, current, pubKey.Length);
        current += pubKey.Length;
        Buffer.BlockCopy(pubModulus, 0, bytes, current, pubModulus.Length);
        current += pubModulus.Length;
        Buffer.BlockCopy(pubPrime1, 0, bytes, current, pubPrime1.Length);
        current += pubPrime1.Length;
        Buffer.BlockCopy(pubPrime2, 0, bytes, current, pubPrime2.Length);
        current += pubPrime2.Length;
        Buffer.BlockCopy(pubExponent1, 0, bytes, current, pubExponent1.Length);
        current += pubExponent1.Length;
        Buffer.BlockCopy(pubExponent2, 0, bytes, current, pubExponent2.Length);
        current += pubExponent2.Length;
        Buffer.BlockCopy(pubCoefficient, 0, bytes, current, pubCoefficient.Length);
        current += pubCoefficient.Length;
        Buffer.BlockCopy(pubPrivExp, 0, bytes, current, pubPrivExp.Length);

        return bytes;
    }

    public static byte[] ExportCapiPublicBlob(RsaKey key)
    {
        var header = new CapiBlobHeader
        {
            KeyType = 0x06,
            BlobVersion = 0x02,
            Reserved = 0x00,
            AlgorithmId = 0xA400
        };
        
        var rsaPubKey = new CapiRsaPubKey
        {
            Magic = 0x31415352,
            BitLength = (uint) key.Modulus.Length * 8,
            PublicExponent = RsaKeyFormat.ConvertByteArrayToUint32(key.Exponent)
        };

        var pubHeader = StructToBytes(header);
        var pubKey = StructToBytes(rsaPubKey);
        var pubModulus = new byte[key.Modulus.Length];
        Buffer.BlockCopy(key.Modulus, 0, pubModulus, 0, pubModulus.Length);

        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(pubModulus);
        }

        var bytes = new byte[pubHeader.Length + pubKey.Length + key.Modulus.Length];
        var current = 0;
        Buffer.BlockCopy(pubHeader, 0, bytes, current, pubHeader.Length);
        current += pubHeader.Length;
        Buffer.BlockCopy(pubKey, 0, bytes, current, pubKey.Length);
        current += pubKey.Length;
        Buffer.BlockCopy(pubModulus, 0, bytes, current, pubModulus.Length);

        return bytes;
    }

    /// <summary>
    /// On little-endian hosts the bytes are read as a big-endian number; for example, {01, 00, 01}
    /// gives 65537.
    /// </summary>
    private static UInt32 ConvertByteArrayToUint32(byte[] bytes)
    {
        var shift = 0;
        var result = 0;
        
        if (BitConverter.IsLittleEndian)
        {
            for (var i = bytes.Length-1; i >= 0; --i)
            {
                result += bytes[i] << shift;
                shift += 8;
            }
        }
        else
        {
            for (var i = 0; i < 4 && i < bytes.Length; ++i)
            {
                result += bytes[i] << shift;
                shift += 8;
            }
        }

        return (uint) result;
    }

    /// <summary>
    /// The result follows the marshaled layout: 8 bytes for CapiBlobHeader, 12 for CapiRsaPubKey.
    /// </summary>
    private static byte[] StructToBytes(Object structure)
    {
        var bytes = new byte[Marshal.SizeOf(structure)];
        var ptr = Marshal.AllocHGlobal(bytes.Length);
        Marshal.StructureToPtr(structure, ptr, true);
        Marshal.Copy(ptr, bytes, 0, bytes.Length);
        Marshal.FreeHGlobal(ptr);
        
        return bytes;
    }

    /// <summary>
    /// Field order and sizes fix the blob layout at 1+1+2+4 = 8 bytes; the parsers cast raw bytes
    /// to this struct.
    /// </summary>
    private struct CapiBlobHeader
    {
        public byte KeyType;
        public byte BlobVersion;
        public ushort Reserved;
        public uint AlgorithmId;
    }

    /// <summary>
    /// Three uints, 12 bytes, read and written in this order.
    /// </summary>
    private struct CapiRsaPubKey
    {
        public uint Magic;
        public uint BitLength;
        public uint PublicExponent;
    }
}
