/*
 * Checks the session-key round trip. A worker key wrapped with the master's public key and
 * unwrapped with the private key decrypts the worker's buffer, also when 1000 zero bytes trail it.
 * A newly made key does not give the message back.
 */
using System.Linq;
using System.Text;
using EVVOLOR.Base.Core;
using Xunit;

namespace EVVOLOR.Tests
{
    public class CryptoTests
    {
        [Fact]
        public void TheSessionKeyTravelsUnderTheMastersKeysAndDecryptsTheBuffer()
        {
            var master = CryptoHelper.GenerateAsymmetricKeys();
            var workerKey = CryptoHelper.GenerateSymmetricKey();
            var masterKey = workerKey.Encrypt(master.PublicKey).Decrypt(master.PrivateKey);
            var message = Encoding.UTF8.GetBytes("a network command");

            var sent = CryptoHelper.EncryptWithSymmetricKey(workerKey, message);
            var received = sent.Concat(new byte[1000]).ToArray();

            Assert.Equal(message, CryptoHelper.DecryptWithSymmetricKey(masterKey, sent));
            Assert.Equal(message, CryptoHelper.DecryptWithSymmetricKey(masterKey, received));
            // This holds whether the wrong key gives null or the meaningless bytes of a padding
            // that passes by chance.
            Assert.NotEqual(message, CryptoHelper.DecryptWithSymmetricKey(CryptoHelper.GenerateSymmetricKey(), received));
        }
    }
}
