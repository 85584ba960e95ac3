namespace Setup.Crypto;

/// <summary>
/// Provides the framework Ed25519 signer public key (raw, 32 bytes).
/// </summary>
public interface ISignerKeyProvider
{
    /// <summary>
    /// Resolves the current framework signer public key.
    /// </summary>
    Task<byte[]> GetPublicKeyAsync(CancellationToken ct);
}
