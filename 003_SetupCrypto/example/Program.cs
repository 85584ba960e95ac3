/*
 * Command-line front end for the crypto library. It loads options from setup-crypto.json in the
 * program's own folder and matches the arguments against three job shapes. It then maps the
 * outcome to an exit code: success gives 0, a failed check or one of the caught exception types
 * gives 1, and arguments that fit no shape print the usage text and give 2.
 */
using System.Text.Json;

namespace Setup.Crypto.Example;

/// <summary>
/// Runs the library's jobs from the command line with the options in setup-crypto.json beside the
/// program; the Vault token comes from VAULT_TOKEN.
/// </summary>
public static class Program
{
    private const string Usage =
        "usage: license <file.crlic> | manifest <file> <signature-file> | sha256 <file> [expected-hex]";

    public static async Task<int> Main(string[] args)
    {
        var options = JsonSerializer.Deserialize<SetupCryptoOptions>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "setup-crypto.json")))!;
        try
        {
            switch (args)
            {
                case ["license", var file]:
                    // The result can be valid while unsigned (legacy) and still carries the parsed
                    // File when invalid, so both flags and the details are printed.
                    var result = CrlicReader.Verify(File.ReadAllBytes(file), Convert.FromBase64String(options.StorePublicKeyBase64));
                    Console.WriteLine($"valid: {result.IsValid}, legacy unsigned: {result.IsLegacyUnsigned}, reason: {result.Reason ?? "-"}");
                    if (result.File is { } crlic)
                        Console.WriteLine($"version: {crlic.Version}, created: {DateTimeOffset.FromUnixTimeMilliseconds(crlic.CreatedAtUnixMs):O}, grace days: {crlic.GraceDays}");
                    return result.IsValid ? 0 : 1;

                case ["manifest", var file, var signatureFile]:
                    using (var http = new HttpClient())
                    {
                        // The provider reads the key from Vault or from its configured fallback;
                        // the HttpClient is disposed when this block ends.
                        var key = await new VaultSignerKeyProvider(http, options).GetPublicKeyAsync(CancellationToken.None);
                        if (key is null)
                        {
                            Console.WriteLine("no signer key: neither Vault nor the fallback key gave one");
                            return 1;
                        }
                        var holds = ManifestSigner.VerifyEd25519(File.ReadAllBytes(file), File.ReadAllBytes(signatureFile), key);
                        Console.WriteLine($"signature valid: {holds}");
                        return holds ? 0 : 1;
                    }

                // The list pattern takes the file and at most one trailing hash; two or more extra
                // arguments fail the guard and fall to the usage text.
                case ["sha256", var file, .. var expected] when expected.Length <= 1:
                    Console.WriteLine(Convert.ToHexStringLower(Hashing.ComputeSha256(File.ReadAllBytes(file))));
                    if (expected.Length == 1)
                    {
                        // VerifySha256 reads the file again by path and throws
                        // InvalidOperationException on a mismatch, which the catch below turns
                        // into exit code 1.
                        Hashing.VerifySha256(file, expected[0]);
                        Console.WriteLine("matches the expected hash");
                    }
                    return 0;

                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                       or FormatException or InvalidOperationException)
        {
            Console.Error.WriteLine($"error: {ex.Message}");
            return 1;
        }
    }
}
