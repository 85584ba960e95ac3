using NSec.Cryptography;

namespace Setup.Crypto.NaClCompat;

/// <summary>
/// NaCl-style Ed25519 verification adapter over <see cref="NSec.Cryptography"/>.
///
/// Offers the NaCl crypto.sign.detached.verify(signature, message, publicKey)
/// argument shape as a static class, wrapping NSec's
/// SignatureAlgorithm.Ed25519.Verify(publicKey, message, signature).
/// </summary>
public static class Ed25519Compat
{
    /// <summary>
    /// One shared instance for all calls; no per-call state is kept in fields.
    /// </summary>
    private static readonly SignatureAlgorithm Algorithm = SignatureAlgorithm.Ed25519;

    /// <summary>
    /// Verify an Ed25519 signature for a message using a 32-byte public key.
    /// Signature argument order matches NaCl: (signature, message, publicKey).
    /// </summary>
    ///
    /// <exception cref="ArgumentNullException">When any argument is null.</exception>
    /// <exception cref="ArgumentException">When the signature is not exactly 64 bytes or the public key is not exactly 32 bytes.</exception>
    public static bool Verify(byte[] signature, byte[] message, byte[] publicKey)
    {
        if (signature is null) throw new ArgumentNullException(nameof(signature));
        if (message is null) throw new ArgumentNullException(nameof(message));
        if (publicKey is null) throw new ArgumentNullException(nameof(publicKey));

        // Validate byte counts before invoking NSec for a clearer error.
        if (signature.Length == 0)
            throw new ArgumentException("Signature must not be empty.", nameof(signature));
        if (signature.Length != 64)
            throw new ArgumentException($"Ed25519 signature must be exactly 64 bytes, got {signature.Length}.", nameof(signature));
        // NSec's raw Ed25519 import expects exactly 32 bytes; checking first gives a message that
        // names the actual length.
        if (publicKey.Length != 32)
            throw new ArgumentException($"Ed25519 public key must be exactly 32 bytes, got {publicKey.Length}.", nameof(publicKey));

        // The key is imported again on every call; nothing is cached between verifications.
        var key = PublicKey.Import(Algorithm, publicKey, KeyBlobFormat.RawPublicKey);
        // A signature that does not match returns false rather than throwing.
        return Algorithm.Verify(key, message, signature);
    }
}
