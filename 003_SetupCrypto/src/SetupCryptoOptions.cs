namespace Setup.Crypto;

/// <summary>
/// Configuration surface for <see cref="VaultSignerKeyProvider"/>.
/// </summary>
public sealed class SetupCryptoOptions
{
    /// <summary>
    /// When <c>true</c>, the provider attempts to fetch the public key
    /// from HashiCorp Vault before falling back to <see cref="FallbackPublicKeyBase64"/>.
    /// Defaults to <c>false</c>.
    /// </summary>
    public bool UseVault { get; set; } = false;

    /// <summary>Vault server base URL. Default: <c>http://localhost:8200</c>.</summary>
    public string VaultAddress { get; set; } = "http://localhost:8200";

    /// <summary>
    /// Vault token. If empty, the provider reads <c>VAULT_TOKEN</c>
    /// from the process environment at request time.
    /// </summary>
    public string VaultToken { get; set; } = string.Empty;

    /// <summary>
    /// Path to the KV-v2 secret containing the framework signer
    /// public key, in HTTP <c>/data</c> form: <c>kv/data/lorsalin/framework-signer</c>.
    /// A leading <c>/</c> is stripped, and <c>v1/</c> is prepended
    /// in the request URL.
    /// </summary>
    public string VaultSecretPath { get; set; } = "kv/data/lorsalin/framework-signer";

    /// <summary>
    /// Embedded fallback key, base-64 encoded (raw Ed25519, 32 bytes).
    /// </summary>
    public string FallbackPublicKeyBase64 { get; set; } = string.Empty;

    /// <summary>
    /// STORE root public key (32 bytes, base64-encoded).
    /// </summary>
    public string StorePublicKeyBase64 { get; set; } = string.Empty;

    /// <summary>
    /// Vault path under which the framework bearer token resides.
    /// </summary>
    public string BearerTokenVaultPath { get; set; } = string.Empty;

    /// <summary>
    /// Inline fallback for the framework bearer token.
    /// </summary>
    public string FallbackFrameworkBearerToken { get; set; } = string.Empty;
}
