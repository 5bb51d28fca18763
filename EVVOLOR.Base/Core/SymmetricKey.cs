using System;
using System.Security.Cryptography;

namespace EVVOLOR.Base.Core
{
    /// <summary>
    /// An AES session key. The worker makes it and sends it encrypted for the master's public key;
    /// the master decrypts it with its private key.
    /// </summary>
    [Serializable]
    public class SymmetricKey
    {
        public SymmetricKey(byte[] key)
        {
            Key = key;
        }

        internal byte[] Key { get; }

        /// <summary>
        /// Returns the key encrypted for the given public key.
        /// </summary>
        public SymmetricKey Encrypt(string publicKey)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publicKey);
                return new SymmetricKey(rsa.Encrypt(Key, true));
            }
        }

        /// <summary>
        /// Returns the usable key from one that Encrypt produced.
        /// </summary>
        public SymmetricKey Decrypt(string privateKey)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(privateKey);
                return new SymmetricKey(rsa.Decrypt(Key, true));
            }
        }
    }
}
