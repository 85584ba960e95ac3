/*
 * Unit tests for the crypto library. CrlicReader gets files assembled byte by byte, and
 * ManifestSigner and Hashing are checked with a fresh Ed25519 key and a temporary file.
 * VaultSignerKeyProvider runs against an HTTP handler that records its requests.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;
using NSec.Cryptography;
using Setup.Crypto;

namespace Program.Tests;

public sealed class CrlicReaderTests
{
    private const long CreatedAt = 1_780_000_000_000;
    /// <summary>
    /// Only the public half of this key is kept, so every signature made in these tests fails
    /// against it.
    /// </summary>
    private static readonly byte[] StoreKey = NewKey().PublicKey.Export(KeyBlobFormat.RawPublicKey);

    private static Key NewKey() => Key.Create(SignatureAlgorithm.Ed25519);

    /// <summary>A file per the layout in CrlicFile.cs, version 3, 14 grace days.</summary>
    private static byte[] Build(byte[] pubSig, string magic = "CRLIC\0")
    {
        var stream = new MemoryStream();
        // Writes the low size bytes of the big-endian 64-bit value, so Write(2, 3) emits 00 03 and
        // Write(4, 18) emits 00 00 00 12 in hex.
        void Write(int size, ulong value)
        {
            var field = new byte[8];
            BinaryPrimitives.WriteUInt64BigEndian(field, value);
            stream.Write(field, 8 - size, size);
        }
        stream.Write(Encoding.ASCII.GetBytes(magic));
        Write(2, 3);
        Write(8, CreatedAt);
        Write(2, 14);
        stream.Write(new byte[14]);
        foreach (var text in new[] { "header.payload.sig", "{\"kid\":\"k1\"}" })
        {
            Write(4, (ulong)Encoding.UTF8.GetByteCount(text));
            stream.Write(Encoding.UTF8.GetBytes(text));
        }
        stream.Write(pubSig);
        return stream.ToArray();
    }

    private static byte[] PubSig(byte[] signature)
    {
        var block = new byte[256];
        // Byte 1 holds the signature length 64 and the signature starts at offset 2; the rest of
        // the 256-byte block stays zero.
        block[1] = 64;
        signature.CopyTo(block, 2);
        return block;
    }

    [Fact]
    public void AnUnsignedFileParsesIntoItsFieldsAndIsAcceptedAsLegacy()
    {
        var result = CrlicReader.Verify(Build(new byte[256]), StoreKey);

        Assert.True(result.IsValid);
        Assert.True(result.IsLegacyUnsigned);
        var file = result.File!;
        Assert.Equal((3, CreatedAt, 14), (file.Version, file.CreatedAtUnixMs, file.GraceDays));
        Assert.Equal(("header.payload.sig", "{\"kid\":\"k1\"}"), (file.Jwt, file.PubkeySnapshotJson));
        Assert.Null(file.SnapshotSignature);
        // The expected 48 adds the widths of magic, version, timestamp and grace days to the 18
        // and 12 bytes of the two strings.
        Assert.Equal(6 + 2 + 8 + 2 + 18 + 12, file.SignedRegion.Length);
    }

    [Fact]
    public void ASignatureThatDoesNotHoldForTheStoreKeyIsRefused()
    {
        var signedRegion = CrlicReader.Parse(Build(new byte[256])).SignedRegion;
        // Signing the correct region with another key leaves only the signer wrong, isolating the
        // key check.
        var otherSignature = SignatureAlgorithm.Ed25519.Sign(NewKey(), signedRegion);

        var result = CrlicReader.Verify(Build(PubSig(otherSignature)), StoreKey);

        Assert.False(result.IsValid);
        Assert.False(result.IsLegacyUnsigned);
        // The parsed file comes back even when the check fails.
        Assert.Equal(otherSignature, result.File!.SnapshotSignature);
        Assert.Equal("Ed25519 pubkeySnapshotSig verify failed.", result.Reason);
    }

    /// <summary>
    /// A 200-byte block in place of 256 bytes makes the file too short, and CRLIX fails the magic
    /// check; both give an invalid result, not an exception.
    /// </summary>
    [Theory]
    [InlineData(200, "CRLIC\0", ".crlic file is too short.")]
    [InlineData(256, "CRLIX\0", ".crlic magic bytes mismatch.")]
    public void AMalformedFileIsInvalidWithTheParsersMessage(int pubSigLength, string magic, string reason)
    {
        var result = CrlicReader.Verify(Build(new byte[pubSigLength], magic), StoreKey);

        Assert.False(result.IsValid);
        Assert.Equal(reason, result.Reason);
    }

    /// <summary>
    /// A wrong-sized store key, unlike a malformed file, makes Verify throw.
    /// </summary>
    [Fact]
    public void AStoreKeyNotOf32BytesThrows() =>
        Assert.Throws<ArgumentException>(() => CrlicReader.Verify(Build(new byte[256]), new byte[31]));
}

public sealed class ManifestAndHashingTests
{
    [Fact]
    public void AnEd25519SignatureHoldsOnlyForTheSignedMessage()
    {
        using var key = Key.Create(SignatureAlgorithm.Ed25519);
        var publicKey = key.PublicKey.Export(KeyBlobFormat.RawPublicKey);
        var manifest = Encoding.UTF8.GetBytes("{\"files\":[\"setup.exe\"]}");
        var signature = SignatureAlgorithm.Ed25519.Sign(key, manifest);

        Assert.True(ManifestSigner.VerifyEd25519(manifest, signature, publicKey));
        // Appending one space to the message breaks the signature, while a signature one byte
        // short of 64 is rejected with an exception instead of false.
        Assert.False(ManifestSigner.VerifyEd25519([.. manifest, (byte)' '], signature, publicKey));
        Assert.Throws<ArgumentException>(() => ManifestSigner.VerifyEd25519(manifest, signature[..63], publicKey));
    }

    [Fact]
    public void AFileMatchesItsSha256InEitherCaseAndAMismatchThrows()
    {
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, "abc");
            var hex = Convert.ToHexString(Hashing.ComputeSha256(Encoding.ASCII.GetBytes("abc")));

            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", hex);
            Hashing.VerifySha256(file, hex);
            Hashing.VerifySha256(file, hex.ToLowerInvariant());
            // Replacing the last hex digit, D, with 0 gives a different hash, which VerifySha256
            // reports by throwing.
            Assert.Throws<InvalidOperationException>(() => Hashing.VerifySha256(file, hex[..^1] + "0"));
        }
        finally
        {
            File.Delete(file);
        }
    }
}

public sealed class VaultSignerKeyProviderTests
{
    private static readonly byte[] VaultKey = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
    private static readonly byte[] FallbackKey = Enumerable.Repeat((byte)7, 32).ToArray();

    /// <summary>
    /// The address ends in a slash and the secret path starts with one; the first test expects them
    /// joined under /v1/ with no doubled slash.
    /// </summary>
    private static SetupCryptoOptions Options() => new()
    {
        UseVault = true,
        VaultAddress = "http://localhost:8200/",
        VaultSecretPath = "/kv/data/lorsalin/framework-signer",
        VaultToken = "token-1",
        FallbackPublicKeyBase64 = Convert.ToBase64String(FallbackKey),
    };

    [Fact]
    public async Task TheKeyIsReadFromVaultWithTheTokenAndCached()
    {
        var handler = new VaultHandler(HttpStatusCode.OK,
            $"{{\"data\":{{\"data\":{{\"public_key\":\"{Convert.ToBase64String(VaultKey)}\"}}}}}}");
        var provider = new VaultSignerKeyProvider(new HttpClient(handler), Options());

        Assert.Equal(VaultKey, await provider.GetPublicKeyAsync(CancellationToken.None));
        Assert.Equal(VaultKey, await provider.GetPublicKeyAsync(CancellationToken.None));

        // Two calls but a single recorded request show the key is cached after the first
        // successful read.
        var request = Assert.Single(handler.Requests);
        Assert.Equal("http://localhost:8200/v1/kv/data/lorsalin/framework-signer", request.RequestUri!.ToString());
        Assert.Equal(["token-1"], request.Headers.GetValues("X-Vault-Token"));
    }

    /// <summary>
    /// An error status, a body without public_key and a public_key the provider does not accept
    /// each lead to the fallback key instead of an exception.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Forbidden, "{\"errors\":[\"permission denied\"]}")]
    [InlineData(HttpStatusCode.OK, "{\"data\":{\"data\":{\"other\":\"x\"}}}")]
    [InlineData(HttpStatusCode.OK, "{\"data\":{\"data\":{\"public_key\":\"AAAAAAAAAAAAAAAAAAAAAA==\"}}}")]
    public async Task AFailedOrUnusableAnswerFallsBackToTheEmbeddedKey(HttpStatusCode status, string body)
    {
        var provider = new VaultSignerKeyProvider(new HttpClient(new VaultHandler(status, body)), Options());

        Assert.Equal(FallbackKey, await provider.GetPublicKeyAsync(CancellationToken.None));
    }

    /// <summary>
    /// Answers every request with the same status and body and keeps each request so tests can
    /// inspect its URI and headers.
    /// </summary>
    private sealed class VaultHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
        }
    }
}
