/*
 * Verifies Ed25519 signatures, passing (message, signature, key) to Ed25519Compat in its argument
 * order.
 */
using Setup.Crypto.NaClCompat;

namespace Setup.Crypto;

public static class ManifestSigner
{
    public static bool VerifyEd25519(byte[] message, byte[] signature, byte[] publicKey32)
        => Ed25519Compat.Verify(signature, message, publicKey32);
}
