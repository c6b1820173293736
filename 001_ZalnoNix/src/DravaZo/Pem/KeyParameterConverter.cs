using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DravaZo.Pem
{
    /// <summary>
    /// Converts RSA key material between PEM text, DER structures, key blobs and KeyParameters;
    /// every array is read and written most significant byte first except inside the blobs.
    /// </summary>
    public class KeyParameterConverter
    {
        /// <summary>
        /// Both blob readers check the info's Magic against these; FromPublicKeyBlob accepts
        /// either, FromPrivateKeyBlob only the private one.
        /// </summary>
        private const uint PrivateKeyBlobMagic = 0x32415352;
        private const uint PublicKeyBlobMagic = 0x31415352;

        /// <summary>
        /// Prints every field as colon-separated hex with its byte count. Modulus and Exponent must
        /// be non-null, and when D is non-empty the five CRT fields must be too.
        /// </summary>
        public static void Dump(KeyParameters parameters)
        {
            Console.WriteLine(parameters.PrivateExponent != null ? "[PRIVATE KEY]" : "[PUBLIC KEY]");
            Console.Write("  MODULUS({0})=", parameters.Modulus.Length); DumpByte(parameters.Modulus); Console.WriteLine();
            Console.Write("EXPONENT({0})=", parameters.Exponent.Length); DumpByte(parameters.Exponent); Console.WriteLine();

            // A null or empty D ends the dump after the public part, although the label above
            // checks only for null.
            if (parameters.PrivateExponent == null || parameters.PrivateExponent.Length == 0)
                return;

            Console.Write("         D({0})=", parameters.PrivateExponent.Length); DumpByte(parameters.PrivateExponent); Console.WriteLine();
            Console.Write("         P({0})=", parameters.PrimeP.Length); DumpByte(parameters.PrimeP); Console.WriteLine();
            Console.Write("         Q({0})=", parameters.PrimeQ.Length); DumpByte(parameters.PrimeQ); Console.WriteLine();
            Console.Write("        DP({0})=", parameters.PrimeExponentP.Length); DumpByte(parameters.PrimeExponentP); Console.WriteLine();
            Console.Write("        DQ({0})=", parameters.PrimeExponentQ.Length); DumpByte(parameters.PrimeExponentQ); Console.WriteLine();
            Console.Write("  InverseQ({0})=", parameters.InverseQ.Length); DumpByte(parameters.InverseQ); Console.WriteLine();
        }

        /// <summary>
        /// Prints "AB:CD" with no trailing colon; an empty array prints nothing.
        /// </summary>
        private static void DumpByte(byte[] input)
        {
            for (var i = 0; i < input.Length; i++) {
                Console.Write("{0:X2}", input[i]);
                if (i < input.Length - 1) {
                    Console.Write(":");
                }
            }
        }

        /// <summary>
        /// Accepts armoured PEM or bare Base64. Null, empty, an unknown type or an unmatched length
        /// throws InvalidDataException.
        /// </summary>
        public static KeyParameters FromPem(string input)
        {
            if (string.IsNullOrEmpty(input))
                throw new InvalidDataException();

            var str = input.Trim();
            // The BEGIN marker is matched case-insensitively after trimming, so leading blank
            // lines are tolerated.
            if (string.Compare(str, 0, "-----BEGIN", 0, "-----BEGIN".Length, true) == 0) {
                str = str.Substring("-----BEGIN".Length);

                var i = str.IndexOf("-----");
                if (i == -1)
                    throw new InvalidDataException();

                // The type is the text between BEGIN and the next dashes.
                var type = str.Substring(0, i).Trim();
                str = str.Substring(i + "-----".Length).Trim();
                // The body stops at the next dashes, the END line, or runs to the end of the
                // string if there is none.
                i = str.IndexOf("-----");
                if (i != -1) {
                    str = str.Substring(0, i);
                }
                var buffer = Encoding.UTF8.GetBytes(str);
                var value = Base64Encoder.Decode(buffer, 0, buffer.Length);
                // Each type test is a case-insensitive prefix match. None of the four names is a
                // prefix of another, so the order of the tests does not matter.
                if (string.Compare(type, 0, "PRIVATE KEY", 0, "PRIVATE KEY".Length, true) == 0) {
                    return FromPkcs8PrivateKey(value);
                } else if (string.Compare(type, 0, "RSA PRIVATE KEY", 0, "RSA PRIVATE KEY".Length, true) == 0) {
                    return FromPkcs1PrivateKey(value);
                } else if (string.Compare(type, 0, "PUBLIC KEY", 0, "PUBLIC KEY".Length, true) == 0) {
                    return FromPkcs8PublicKey(value);
                } else if (string.Compare(type, 0, "RSA PUBLIC KEY", 0, "RSA PUBLIC KEY".Length, true) == 0) {
                    return FromPkcs1PublicKey(value);
                } else {
                    throw new InvalidDataException();
                }
            } else {
                // Without armour the format is chosen only from the decoded byte count.
                var buffer = Encoding.UTF8.GetBytes(str);
                var value = Base64Encoder.Decode(buffer, 0, buffer.Length);
                var len = value.Length;
                // The four groups of ranges do not overlap, so a length picks at most one parser.
                // Any length outside them throws even if the data is well-formed.
                if (len >= 604 && len <= 611 || len >= 1187 && len <= 1194 || len >= 2344 && len <= 2351) {
                    return FromPkcs1PrivateKey(value);
                } else if (len >= 139 && len <= 140 || len >= 269 && len <= 270 || len >= 525 && len <= 526) {
                    return FromPkcs1PublicKey(value);
                } else if (len >= 630 && len <= 637 || len >= 1213 && len <= 1220 || len >= 2370 && len <= 2377) {
                    return FromPkcs8PrivateKey(value);
                } else if (len >= 161 && len <= 162 || len >= 293 && len <= 294 || len >= 549 && len <= 550) {
                    return FromPkcs8PublicKey(value);
                } else {
                    throw new InvalidDataException();
                }
            }
        }

        /// <summary>
        /// Needs at least 10 parsed elements. The first two are skipped and 2..9 are taken as n, e,
        /// d, p, q, dp, dq, qinv.
        /// </summary>
        public static KeyParameters FromPkcs8PrivateKey(byte[] input)
        {
            var tlv = new BerReader();
            tlv.Parse(input, 10);
            if (tlv.Elements.Count < 10) {
                throw new InvalidDataException();
            }

            return new KeyParameters()
            {
                Modulus = tlv.Elements[2],
                Exponent = tlv.Elements[3],
                PrivateExponent = tlv.Elements[4],
                PrimeP = tlv.Elements[5],
                PrimeQ = tlv.Elements[6],
                PrimeExponentP = tlv.Elements[7],
                PrimeExponentQ = tlv.Elements[8],
                InverseQ = tlv.Elements[9],
                HasPrivateKey = true
            };
        }

        /// <summary>
        /// Leaves the private fields null and HasPrivateKey false.
        /// </summary>
        public static KeyParameters FromPkcs8PublicKey(byte[] input)
        {
            var tlv = new BerReader();
            tlv.Parse(input, 2);
            if (tlv.Elements.Count < 2) {
                throw new InvalidDataException();
            }

            return new KeyParameters()
            {
                Modulus = tlv.Elements[0],
                Exponent = tlv.Elements[1],
            };
        }

        /// <summary>
        /// Needs at least 9 elements. The first is skipped and 1..8 are taken in the same order as
        /// the PKCS#8 reader.
        /// </summary>
        public static KeyParameters FromPkcs1PrivateKey(byte[] input)
        {
            var tlv = new BerReader();
            tlv.Parse(input, 9);
            if (tlv.Elements.Count < 9) {
                throw new InvalidDataException();
            }

            return new KeyParameters()
            {
                Modulus = tlv.Elements[1],
                Exponent = tlv.Elements[2],
                PrivateExponent = tlv.Elements[3],
                PrimeP = tlv.Elements[4],
                PrimeQ = tlv.Elements[5],
                PrimeExponentP = tlv.Elements[6],
                PrimeExponentQ = tlv.Elements[7],
                InverseQ = tlv.Elements[8],
                HasPrivateKey = true
            };
        }

        public static KeyParameters FromPkcs1PublicKey(byte[] input)
        {
            var tlv = new BerReader();
            tlv.Parse(input, 2);
            if (tlv.Elements.Count < 2) {
                throw new InvalidDataException();
            }

            return new KeyParameters()
            {
                Modulus = tlv.Elements[0],
                Exponent = tlv.Elements[1],
            };
        }

        /// <summary>
        /// Layout: 8-byte header, 12-byte info, then n, p, q, dp, dq, qinv, d, each little-endian.
        /// n and d are BitLength/8 bytes; the rest are BitLength/16 bytes.
        /// </summary>
        public static KeyParameters FromPrivateKeyBlob(byte[] input)
        {
            // Both fixed parts must fit before any pointer is dereferenced.
            if (input.Length < Marshal.SizeOf(typeof(KeyBlobHeader)) + Marshal.SizeOf(typeof(RsaKeyBlobInfo))) {
                throw new InvalidDataException();
            }

            unsafe {
                fixed (byte* p = input) {
                    var ptr = p;
                    var header = (KeyBlobHeader*)ptr;
                    ptr += Marshal.SizeOf(typeof(KeyBlobHeader));

                    var key = (RsaKeyBlobInfo*)ptr;
                    ptr += Marshal.SizeOf(typeof(RsaKeyBlobInfo));

                    // The header key type must be 7, the value ToPrivateKeyBlob writes.
                    if (header->KeyType != 7) {
                        throw new InvalidDataException();
                    }

                    if (key->Magic != PrivateKeyBlobMagic) {
                        throw new InvalidDataException();
                    }

                    // Computed in long so a large BitLength from the input cannot wrap when added
                    // to the header sizes. For 2048 bits the body is 256*2 + 128*5 = 1152, so 1172
                    // bytes are needed.
                    var sizeOfBody = (long)(key->BitLength / 8) * 2 + (long)(key->BitLength / 16) * 5;
                    var neededSpaceLen =
                        sizeOfBody +
                        Marshal.SizeOf(typeof(KeyBlobHeader)) + Marshal.SizeOf(typeof(RsaKeyBlobInfo));
                    if (neededSpaceLen > input.Length) {
                        throw new InvalidDataException();
                    }

                    // Converts the exponent to big-endian and keeps its low three bytes: 65537
                    // gives 01 00 01.
                    var b = BitConverter.GetBytes(key->PublicExponent);
                    if (BitConverter.IsLittleEndian) {
                        Array.Reverse(b);
                    }
                    var exponent = new byte[3];
                    for (var i = 0; i < exponent.Length && i < b.Length - 1; i++) {
                        exponent[i] = b[i + 1];
                    }

                    // Fills each array from its end, turning the blob's little-endian order into
                    // big-endian.
                    var modulus = new byte[key->BitLength / 8];
                    for (var i = modulus.Length - 1; i >= 0; i--) {
                        modulus[i] = *ptr;
                        ptr += 1;
                    }

                    var p1 = new byte[key->BitLength / 16];
                    for (var i = p1.Length - 1; i >= 0; i--) {
                        p1[i] = *ptr;
                        ptr += 1;
                    }

                    var p2 = new byte[key->BitLength / 16];
                    for (var i = p2.Length - 1; i >= 0; i--) {
                        p2[i] = *ptr;
                        ptr += 1;
                    }

                    var e1 = new byte[key->BitLength / 16];
                    for (var i = e1.Length - 1; i >= 0; i--) {
                        e1[i] = *ptr;
                        ptr += 1;
                    }

                    var e2 = new byte[key->BitLength / 16];
                    for (var i = e2.Length - 1; i >= 0; i--) {
                        e2[i] = *ptr;
                        ptr += 1;
                    }

                    var crt = new byte[key->BitLength / 16];
                    for (var i = crt.Length - 1; i >= 0; i--) {
                        crt[i] = *ptr;
                        ptr += 1;
                    }

                    var pexp = new byte[key->BitLength / 8];
                    for (var i = pexp.Length - 1; i >= 0; i--) {
                        pexp[i] = *ptr;
                        ptr += 1;
                    }

                    if (!BitConverter.IsLittleEndian) {
                        Array.Reverse(modulus);
                        Array.Reverse(pexp);
                        Array.Reverse(p1);
                        Array.Reverse(p2);
                        Array.Reverse(e1);
                        Array.Reverse(e2);
                        Array.Reverse(crt);
                    }

                    return new KeyParameters()
                    {
                        Modulus = modulus,
                        Exponent = exponent,
                        PrivateExponent = pexp,
                        PrimeP = p1,
                        PrimeQ = p2,
                        PrimeExponentP = e1,
                        PrimeExponentQ = e2,
                        InverseQ = crt,
                        HasPrivateKey = true
                    };
                }
            }
        }

        /// <summary>
        /// Accepts a public or a private blob and reads only the modulus, so a private blob yields
        /// its public part.
        /// </summary>
        public static KeyParameters FromPublicKeyBlob(byte[] input)
        {
            if (input.Length < Marshal.SizeOf(typeof(KeyBlobHeader)) + Marshal.SizeOf(typeof(RsaKeyBlobInfo))) {
                throw new InvalidDataException();
            }

            unsafe {
                fixed (byte* p = input) {
                    var ptr = p;
                    var header = (KeyBlobHeader*)ptr;
                    ptr += Marshal.SizeOf(typeof(KeyBlobHeader));
                    var key = (RsaKeyBlobInfo*)ptr;
                    ptr += Marshal.SizeOf(typeof(RsaKeyBlobInfo));

                    if (header->KeyType != 6
                            && header->KeyType != 7) {
                        throw new InvalidDataException();
                    }

                    if (key->Magic != PublicKeyBlobMagic && key->Magic != PrivateKeyBlobMagic) {
                        throw new InvalidDataException();
                    }

                    // Only the modulus has to fit: 20 + BitLength/8 bytes, for example 276 for
                    // 2048 bits.
                    var len = key->BitLength / 8;
                    if (len + Marshal.SizeOf(typeof(KeyBlobHeader)) + Marshal.SizeOf(typeof(RsaKeyBlobInfo)) > input.Length) {
                        throw new InvalidDataException();
                    }

                    var modulus = new byte[len];
                    for (var i = modulus.Length - 1; i >= 0; i--) {
                        modulus[i] = *ptr;
                        ptr += 1;
                    }

                    var b = BitConverter.GetBytes(key->PublicExponent);
                    if (BitConverter.IsLittleEndian) {
                        Array.Reverse(b);
                    }
                    var exponent = new byte[3];
                    for (var i = 0; i < exponent.Length && i < b.Length - 1; i++) {
                        exponent[i] = b[i + 1];
                    }

                    if (!BitConverter.IsLittleEndian) {
                        Array.Reverse(modulus);
                    }

                    return new KeyParameters()
                    {
                        Modulus = modulus,
                        Exponent = exponent,
                    };
                }
            }
        }

        public static byte[] ToPkcs8PrivateKey(KeyParameters parameters)
        {
            return RsaKeyEncoder.ExportPkcs8PrivateKey(parameters);
        }

        public static byte[] ToPkcs8PublicKey(KeyParameters parameters)
        {
            return RsaKeyEncoder.ExportPublicKeyInfo(parameters);
        }

        public static byte[] ToPkcs1PrivateKey(KeyParameters parameters)
        {
            return RsaKeyEncoder.ExportPkcs1Private(parameters);
        }

        public static byte[] ToPkcs1PublicKey(KeyParameters parameters)
        {
            return RsaKeyEncoder.ExportPkcs1Public(parameters);
        }

        /// <summary>
        /// Writes fields in the order FromPrivateKeyBlob reads them. BitLength comes from the
        /// modulus length: 256 bytes gives 2048.
        /// </summary>
        public static byte[] ToPrivateKeyBlob(KeyParameters parameter)
        {
            var saBlobHeader = new KeyBlobHeader()
            {
                KeyType = 7,
                Version = 2,
                Reserved = 0,
                AlgorithmId = 0x0000A400
            };

            var rsaPubKey = new RsaKeyBlobInfo()
            {
                Magic = PrivateKeyBlobMagic,
                BitLength = (uint)(parameter.Modulus.Length * 8),
                PublicExponent = ByteArrayToInt(parameter.Exponent)
            };

            var header = RawSerialize(saBlobHeader);
            var key = RawSerialize(rsaPubKey);
            // Copies are reversed instead of the caller's arrays, so the parameters stay
            // big-endian.
            var modulus = new byte[parameter.Modulus.Length];
            Buffer.BlockCopy(parameter.Modulus, 0, modulus, 0, modulus.Length);
            var p1 = new byte[parameter.PrimeP.Length];
            Buffer.BlockCopy(parameter.PrimeP, 0, p1, 0, p1.Length);
            var p2 = new byte[parameter.PrimeQ.Length];
            Buffer.BlockCopy(parameter.PrimeQ, 0, p2, 0, p2.Length);
            var e1 = new byte[parameter.PrimeExponentP.Length];
            Buffer.BlockCopy(parameter.PrimeExponentP, 0, e1, 0, e1.Length);
            var e2 = new byte[parameter.PrimeExponentQ.Length];
            Buffer.BlockCopy(parameter.PrimeExponentQ, 0, e2, 0, e2.Length);
            var crt = new byte[parameter.InverseQ.Length];
            Buffer.BlockCopy(parameter.InverseQ, 0, crt, 0, crt.Length);
            var pexp = new byte[parameter.PrivateExponent.Length];
            Buffer.BlockCopy(parameter.PrivateExponent, 0, pexp, 0, pexp.Length);

            if (BitConverter.IsLittleEndian) {
                Array.Reverse(modulus);
                Array.Reverse(p1);
                Array.Reverse(p2);
                Array.Reverse(e1);
                Array.Reverse(e2);
                Array.Reverse(crt);
                Array.Reverse(pexp);
            }

            // Field lengths are written as given. The reader expects p, q, dp, dq and qinv at
            // exactly half the modulus length and d at the full length, so other lengths will not
            // read back in place.
            var bytes = new byte[header.Length + key.Length + modulus.Length + p1.Length + p2.Length + e1.Length + e2.Length + crt.Length + pexp.Length];
            var destinationIndex = 0;
            Buffer.BlockCopy(header, 0, bytes, destinationIndex, header.Length);
            destinationIndex += header.Length;
            Buffer.BlockCopy(key, 0, bytes, destinationIndex, key.Length);
            destinationIndex += key.Length;
            Buffer.BlockCopy(modulus, 0, bytes, destinationIndex, modulus.Length);
            destinationIndex += modulus.Length;
            Buffer.BlockCopy(p1, 0, bytes, destinationIndex, p1.Length);
            destinationIndex += p1.Length;
            Buffer.BlockCopy(p2, 0, bytes, destinationIndex, p2.Length);
            destinationIndex += p2.Length;
            Buffer.BlockCopy(e1, 0, bytes, destinationIndex, e1.Length);
            destinationIndex += e1.Length;
            Buffer.BlockCopy(e2, 0, bytes, destinationIndex, e2.Length);
            destinationIndex += e2.Length;
            Buffer.BlockCopy(crt, 0, bytes, destinationIndex, crt.Length);
            destinationIndex += crt.Length;
            Buffer.BlockCopy(pexp, 0, bytes, destinationIndex, pexp.Length);

            return bytes;
        }

        /// <summary>
        /// Key type 6 with the public magic. The body is only the little-endian modulus.
        /// </summary>
        public static byte[] ToPublicKeyBlob(KeyParameters parameter)
        {
            var saBlobHeader = new KeyBlobHeader()
            {
                KeyType = 6,
                Version = 2,
                Reserved = 0,
                AlgorithmId = 0x0000A400
            };

            var rsaPubKey = new RsaKeyBlobInfo()
            {
                Magic = PublicKeyBlobMagic,
                BitLength = (uint)(parameter.Modulus.Length * 8),
                PublicExponent = ByteArrayToInt(parameter.Exponent)
            };

            var header = RawSerialize(saBlobHeader);
            var key = RawSerialize(rsaPubKey);

            // Copied before reversing so the caller's Modulus is not changed.
            var modulus = new byte[parameter.Modulus.Length];
            Buffer.BlockCopy(parameter.Modulus, 0, modulus, 0, modulus.Length);
            if (BitConverter.IsLittleEndian) {
                Array.Reverse(modulus);
            }
            var bytes = new byte[header.Length + key.Length + parameter.Modulus.Length];
            var destinationIndex = 0;
            Buffer.BlockCopy(header, 0, bytes, destinationIndex, header.Length);
            destinationIndex += header.Length;
            Buffer.BlockCopy(key, 0, bytes, destinationIndex, key.Length);
            destinationIndex += key.Length;
            Buffer.BlockCopy(modulus, 0, bytes, destinationIndex, modulus.Length);
            return bytes;
        }

        /// <summary>
        /// On little-endian hosts the array is read as big-endian: 01 00 01 gives 65537. The
        /// exponent must fit in four bytes.
        /// </summary>
        private static uint ByteArrayToInt(byte[] b)
        {
            var b0 = 0;
            var a = 0;
            if (BitConverter.IsLittleEndian) {
                for (var i = b.Length - 1; i >= 0; i--) {
                    a += (b[i] << b0);
                    b0 += 8;
                }
            } else {
                for (var i = 0; i < 4 && i < b.Length; i++) {
                    a += (b[i] << b0);
                    b0 += 8;
                }
            }
            return (uint)a;
        }

        /// <summary>
        /// The size comes from the marshalled layout: 8 bytes for the header and 12 for the info,
        /// since Pack = 1 leaves no padding.
        /// </summary>
        private static byte[] RawSerialize(object anything)
        {
            var rawsize = Marshal.SizeOf(anything);
            var rawdata = new byte[rawsize];
            var buffer = Marshal.AllocHGlobal(rawsize);
            Marshal.StructureToPtr(anything, buffer, true);
            Marshal.Copy(buffer, rawdata, 0, rawdata.Length);
            Marshal.FreeHGlobal(buffer);
            return rawdata;
        }

        /// <summary>
        /// Sequential layout with Pack = 1 keeps the fields packed in declaration order, which the
        /// pointer casts and RawSerialize rely on.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct KeyBlobHeader
        {
            public byte KeyType;
            public byte Version;
            public ushort Reserved;
            public uint AlgorithmId;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct RsaKeyBlobInfo
        {
            public uint Magic;			//0x31415352 or 0x32415352
            public uint BitLength;		//modulus length in bits;
            public uint PublicExponent;	//public exponent
        }
    }
}
