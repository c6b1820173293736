using System.Security.Cryptography;

namespace DravaZo.Pem
{
    /// <summary>
    /// Holds RSA parameters as big-endian byte arrays. The setters store the caller's arrays
    /// without copying, so later changes to those arrays show through.
    /// </summary>
    public class KeyParameters
    {
        private byte[] _modulus;
        public byte[] Modulus
        {
            get
            {
                return _modulus;
            }
            set
            {
                _modulus = value;
            }
        }

        private byte[] _exponent;
        public byte[] Exponent
        {
            get
            {
                return _exponent;
            }
            set
            {
                _exponent = value;
            }
        }

        private byte[] _privateExponent;
        public byte[] PrivateExponent
        {
            get
            {
                return _privateExponent;
            }
            set
            {
                _privateExponent = value;
            }
        }

        private byte[] _primeP;
        public byte[] PrimeP
        {
            get
            {
                return _primeP;
            }
            set
            {
                _primeP = value;
            }
        }

        private byte[] _primeQ;
        public byte[] PrimeQ
        {
            get
            {
                return _primeQ;
            }
            set
            {
                _primeQ = value;
            }
        }

        private byte[] _primeExponentP;
        public byte[] PrimeExponentP
        {
            get
            {
                return _primeExponentP;
            }
            set
            {
                _primeExponentP = value;
            }
        }

        private byte[] _primeExponentQ;
        public byte[] PrimeExponentQ
        {
            get
            {
                return _primeExponentQ;
            }
            set
            {
                _primeExponentQ = value;
            }
        }

        private byte[] _inverseQ;
        public byte[] InverseQ
        {
            get
            {
                return _inverseQ;
            }
            set
            {
                _inverseQ = value;
            }
        }

        /// <summary>
        /// Set by the private-key readers and by Generate; public-only readers leave it false.
        /// </summary>
        private bool _hasPrivateKey;
        public bool HasPrivateKey
        {
            get
            {
                return _hasPrivateKey;
            }
            set
            {
                _hasPrivateKey = value;
            }
        }

        /// <summary>
        /// Creates a fresh key pair including its private parts. An unsupported keySize makes the
        /// provider throw.
        /// </summary>
        public static KeyParameters Generate(int keySize)
        {
            // The provider is disposed on return; the exported arrays stay valid after that.
            using var provider = new RSACryptoServiceProvider(keySize);
            var value = provider.ExportParameters(true);
            return new KeyParameters()
            {
                Modulus = value.Modulus,
                Exponent = value.Exponent,
                PrivateExponent = value.D,
                PrimeP = value.P,
                PrimeQ = value.Q,
                PrimeExponentP = value.DP,
                PrimeExponentQ = value.DQ,
                InverseQ = value.InverseQ,
                HasPrivateKey = true
            };
        }
    }
}
