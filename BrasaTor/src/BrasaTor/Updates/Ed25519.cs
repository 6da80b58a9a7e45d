namespace BrasaTor.Updates
{
    /// <summary>Pure Ed25519 (RFC 8032) signature checks, through BouncyCastle.</summary>
    internal static class Ed25519
    {
        /// <summary>False for a bad signature and for a key or signature of the wrong length.</summary>
        public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
        {
            if (publicKey == null || publicKey.Length != 32 || signature == null || signature.Length != 64 || message == null)
                return false;
            try
            {
                return Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(signature, 0, publicKey, 0, message, 0, message.Length);
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }
}
