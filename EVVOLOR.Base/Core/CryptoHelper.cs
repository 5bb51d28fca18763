/*
 * Makes the master's 2048-bit RSA pair and the AES session keys, and wraps a message under a
 * session key as a 4-byte cipher length, the IV, then the cipher text. The decrypting side reads
 * the length first, so trailing bytes in a larger receive buffer are skipped. It returns null
 * rather than throwing when the header or the key does not fit.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace EVVOLOR.Base.Core
{
    public static class CryptoHelper
    {
        public static AsymmetricKeys GenerateAsymmetricKeys()
        {
            // ToXmlString(false) leaves out the private parameters and ToXmlString(true) includes
            // them, so each half comes from the same pair.
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                return new AsymmetricKeys
                {
                    PublicKey = rsa.ToXmlString(false),
                    PrivateKey = rsa.ToXmlString(true)
                };
            }
        }

        public static SymmetricKey GenerateSymmetricKey()
        {
            using (var aes = Aes.Create())
            {
                // The key keeps the default size of the Aes instance.
                aes.GenerateKey();
                return new SymmetricKey(aes.Key);
            }
        }

        /// <summary>
        /// Gives the length of the cipher text (4 bytes), the IV, then the cipher text, so that the
        /// message can be found again in a receive buffer that zero bytes fill up.
        /// </summary>
        public static byte[] EncryptWithSymmetricKey(SymmetricKey key, byte[] data)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key.Key;
                // A fresh IV is made for each message, so it is written out ahead of the cipher
                // text for the receiver.
                aes.GenerateIV();
                byte[] cipher;
                using (var encryptor = aes.CreateEncryptor())
                {
                    cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
                }
                using (var stream = new MemoryStream())
                {
                    // BitConverter uses the machine's byte order, and the reader uses ToInt32 on
                    // the same order. Example: a 17-byte message pads to 32 bytes of cipher, so
                    // the output is 4 + 16 + 32 = 52 bytes.
                    stream.Write(BitConverter.GetBytes(cipher.Length), 0, 4);
                    stream.Write(aes.IV, 0, aes.IV.Length);
                    stream.Write(cipher, 0, cipher.Length);
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Reads what EncryptWithSymmetricKey gave, bytes after it ignored. A buffer that does not
        /// decrypt with this key gives null.
        /// </summary>
        public static byte[] DecryptWithSymmetricKey(SymmetricKey key, byte[] data)
        {
            using (var aes = Aes.Create())
            {
                // AES blocks are 128 bits, so the IV takes 16 bytes and the shortest buffer
                // accepted is 20 bytes.
                var ivLength = aes.BlockSize / 8;
                if (data == null || data.Length < 4 + ivLength)
                {
                    return null;
                }
                var length = BitConverter.ToInt32(data, 0);
                // A zero-filled buffer reads as length 0 and is refused here.
                if (length <= 0 || length > data.Length - 4 - ivLength)
                {
                    return null;
                }
                try
                {
                    aes.Key = key.Key;
                    var iv = new byte[ivLength];
                    Array.Copy(data, 4, iv, 0, ivLength);
                    aes.IV = iv;
                    using (var decryptor = aes.CreateDecryptor())
                    {
                        // Only the stated length after the IV is decrypted, so the zeros after the
                        // message never reach the decryptor.
                        return decryptor.TransformFinalBlock(data, 4 + ivLength, length);
                    }
                }
                catch (CryptographicException)
                {
                    // A wrong key mostly shows up as invalid padding and ends here as null. When
                    // the padding passes by chance, meaningless bytes come back instead.
                    return null;
                }
            }
        }
    }
}
