using System;

namespace BrasaTor.Updates
{
    // The public key that verifies signed update catalogs (Base64).
    internal static class UpdateKey
    {
        public const string PublicKeyBase64 = "1FDBR27+EFaUd6IFgDwnOf3R0gQYXcOci8uWkdXDR2A=";

        /// <summary>
        /// Decoded on every read, so each caller gets its own array.
        /// </summary>
        public static byte[] PublicKey => Convert.FromBase64String(PublicKeyBase64);
    }
}
