/*
 * Resolves a 32-byte signer public key through a cache guarded by _gate. A fresh cached key
 * returns at once. Otherwise Vault is queried when enabled, and the configured fallback is decoded
 * when Vault yields nothing. Any key found is stored with its timestamp. Both sources reject keys
 * that are not valid base-64 or not 32 bytes, logging to standard error instead of throwing. The
 * constructor caps the injected HttpClient's timeout before any request.
 */
using System.Net.Http;
using System.Text.Json;

namespace Setup.Crypto;

/// <summary>
/// Fetches the framework Ed25519 signer public key from HashiCorp Vault
/// (KV-v2 HTTP API), caches it for 10 minutes, and falls back to
/// <see cref="SetupCryptoOptions.FallbackPublicKeyBase64"/> when Vault
/// is disabled, unreachable or returns an error.
///
/// <para>
/// URL shape: <c>{VaultAddress with trailing slash stripped}/v1/{VaultSecretPath with leading slash
/// stripped}</c>.
/// </para>
///
/// <para>
/// Token resolution (first non-empty wins):
/// <list type="number">
///   <item><see cref="SetupCryptoOptions.VaultToken"/></item>
///   <item>Process env <c>VAULT_TOKEN</c></item>
/// </list>
/// </para>
/// </summary>
public sealed class VaultSignerKeyProvider : ISignerKeyProvider
{
    /// <summary>
    /// The age check is a strict less-than, so a key cached at minute 0 is reused at minute 9 but
    /// refetched at exactly minute 10.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(10);

    private readonly HttpClient _http;
    private readonly SetupCryptoOptions _options;
    /// <summary>
    /// Key and store time are read and written only inside lock(_gate), so a reader never sees one
    /// updated without the other.
    /// </summary>
    private byte[]? _cachedKey;
    private DateTimeOffset _cachedAtUtc;
    private readonly object _gate = new();

    public VaultSignerKeyProvider(HttpClient http, SetupCryptoOptions options)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // The timeout is only ever lowered: infinite or 30 s becomes 10 s, while 5 s stays. This
        // mutates the caller's HttpClient instance, so its other users get the cap too.
        if (_http.Timeout == Timeout.InfiniteTimeSpan || _http.Timeout > HttpTimeout)
        {
            _http.Timeout = HttpTimeout;
        }
    }

    /// <inheritdoc />
    public async Task<byte[]> GetPublicKeyAsync(CancellationToken ct)
    {
        // In-process cache hit.
        lock (_gate)
        {
            if (_cachedKey is not null &&
                (DateTimeOffset.UtcNow - _cachedAtUtc) < CacheTtl)
            {
                // The cached array itself is returned, so a caller that modifies it changes the
                // key later callers get.
                return _cachedKey;
            }
        }

        // The lock is not held during the fetch, so concurrent cache misses may each query Vault,
        // and the last to finish sets the cache.
        byte[]? fetched = null;

        if (_options.UseVault)
        {
            // An OperationCanceledException raised while ct is not cancelled, such as an
            // HttpClient timeout, is treated as an ordinary failure.
            try
            {
                fetched = await FetchFromVaultAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Vault unreachable etc → log and fall through to fallback; the caller's own
                // cancellation propagates.
                Console.Error.WriteLine(
                    $"[VaultSignerKeyProvider] Vault fetch failed: {ex.Message}. Falling back to embedded key.");
            }
        }

        // Also reached when Vault is disabled, or when it answered with a non-success status, a
        // missing field or a bad key.
        if (fetched is null)
        {
            fetched = TryDecodeFallback();
        }

        // A null result is not cached, so the next call retries both sources.
        if (fetched is not null)
        {
            lock (_gate)
            {
                _cachedKey = fetched;
                _cachedAtUtc = DateTimeOffset.UtcNow;
            }
        }
        // Null when neither Vault nor the fallback yields a key.
        return fetched!;
    }

    /// <summary>
    /// Returns null for a non-success status or a malformed body. Transport and JSON parse errors
    /// propagate to the catch in GetPublicKeyAsync.
    /// </summary>
    private async Task<byte[]?> FetchFromVaultAsync(CancellationToken ct)
    {
        var baseUrl = _options.VaultAddress.TrimEnd('/');
        var path = _options.VaultSecretPath.TrimStart('/');
        // An address ending in '/' and a path starting with '/' still join with exactly one slash
        // on each side of v1.
        var uri = $"{baseUrl}/v1/{path}";

        var token = !string.IsNullOrWhiteSpace(_options.VaultToken)
            ? _options.VaultToken
            : Environment.GetEnvironmentVariable("VAULT_TOKEN") ?? string.Empty;

        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        // With no token from either source, the request goes out without an X-Vault-Token header.
        if (!string.IsNullOrWhiteSpace(token))
        {
            req.Headers.TryAddWithoutValidation("X-Vault-Token", token);
        }

        // ResponseContentRead buffers the whole body before returning, so the client timeout
        // covers the body download too.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct)
            .ConfigureAwait(false);

        if (!resp.IsSuccessStatusCode)
        {
            Console.Error.WriteLine(
                $"[VaultSignerKeyProvider] Vault GET {uri} returned {(int)resp.StatusCode}.");
            return null;
        }

        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct)
            .ConfigureAwait(false);

        // KV-v2 shape: { "data": { "data": { "public_key": "..." } } }
        if (!doc.RootElement.TryGetProperty("data", out var outer) ||
            !outer.TryGetProperty("data", out var inner) ||
            !inner.TryGetProperty("public_key", out var pkEl) ||
            pkEl.ValueKind != JsonValueKind.String)
        {
            Console.Error.WriteLine(
                "[VaultSignerKeyProvider] Vault response missing data.data.public_key.");
            return null;
        }

        var b64 = pkEl.GetString();
        // A present but blank public_key returns null without any log line.
        if (string.IsNullOrWhiteSpace(b64)) return null;
        byte[] key;
        try
        {
            key = Convert.FromBase64String(b64);
        }
        catch (FormatException)
        {
            Console.Error.WriteLine("[VaultSignerKeyProvider] public_key is not valid base-64.");
            return null;
        }

        // A raw Ed25519 public key is 32 bytes, which is 44 base-64 characters including one '='
        // pad.
        if (key.Length != 32)
        {
            Console.Error.WriteLine(
                $"[VaultSignerKeyProvider] public_key length {key.Length} != 32.");
            return null;
        }

        return key;
    }

    private byte[]? TryDecodeFallback()
    {
        // An unset fallback returns null silently. Malformed values are logged.
        if (string.IsNullOrWhiteSpace(_options.FallbackPublicKeyBase64)) return null;
        try
        {
            var bytes = Convert.FromBase64String(_options.FallbackPublicKeyBase64);
            if (bytes.Length != 32)
            {
                Console.Error.WriteLine(
                    $"[VaultSignerKeyProvider] Fallback key length {bytes.Length} != 32; ignored.");
                return null;
            }
            return bytes;
        }
        catch (FormatException)
        {
            Console.Error.WriteLine("[VaultSignerKeyProvider] Fallback key is not valid base-64.");
            return null;
        }
    }
}
