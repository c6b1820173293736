/*
 * Creates and checks Base64 tokens built with HMAC-SHA256. CreateToken hashes a string under a
 * freshly generated random key and serializes a version byte, then the key, then the hash.
 * VerifyToken decodes that layout, recomputes the HMAC of the challenge under the stored key and
 * compares the two hashes. Any decoding or length failure yields false instead of an exception.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

internal class HmacToken
{
    byte[] _key;
    byte[] _Hash;

    private HmacToken(string Password)
    {
        // The parameterless HMACSHA256 generates a random 64-byte key, which matches the 64-byte
        // slot VerifyToken reads back.
        HMACSHA256 hmac = new HMACSHA256();
        _key = hmac.Key;
        _Hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(Password));
    }

    private HmacToken(string Challenge, byte[] Key)
    {
        HMACSHA256 hmac = new HMACSHA256(Key);
        _key = Key;
        _Hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(Challenge));
    }

    public static string CreateToken(string Password)
    {
        return new HmacToken(Password).Serialize();
    }

    public static bool VerifyToken(string hashedPassword, string Challenge)
    {
        try
        {
            byte[] data = Convert.FromBase64String(hashedPassword); //convert from base 64 string to byte data

            // A token shorter than the 97-byte layout makes BlockCopy throw, and the catch turns
            // that into false.
            if (data[0] != SaltedHashVersion)
                return false;

            int index = 1;

            byte[] key = new byte[64];

            Buffer.BlockCopy(data, index, key, 0, key.Length);
            index += key.Length;

            byte[] hash = new byte[32];

            Buffer.BlockCopy(data, index, hash, 0, hash.Length);

            return new HmacToken(Challenge, key).Hash.SequenceEqual(hash);
        }
        catch
        {
            return false;
        }
    }

    public byte[] Key { get { return _key; } set { _key = value; } }
    public byte[] Hash { get { return _Hash; } set { _Hash = value; } }

    //note version #
    const int SaltedHashVersion = 0x01;

    /// <summary>
    /// Layout: 1 version byte + 64 key bytes + 32 hash bytes = 97 bytes, which Base64-encodes to
    /// 132 characters.
    /// </summary>
    public string Serialize()
    {
        // 1 version
        // 64 key
        // 32 hash
        // combine all
        byte[] data = new byte[_key.Length + _Hash.Length + 1];
        data[0] = SaltedHashVersion;
        int index = 1;
        Buffer.BlockCopy(_key, 0, data, index, _key.Length);
        index += _key.Length;
        Buffer.BlockCopy(_Hash, 0, data, index, _Hash.Length);

        //convert to base 64
        return Convert.ToBase64String(data);
    }
}
