namespace EVVOLOR.Base.Core
{
    /// <summary>
    /// The master's RSA pair, each half as the XML that RSACryptoServiceProvider reads. The public
    /// half travels in NetworkCommandSearch; the private half stays with the master.
    /// </summary>
    public class AsymmetricKeys
    {
        public string PublicKey { get; set; }

        public string PrivateKey { get; set; }
    }
}
