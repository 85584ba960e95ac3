/*
 * Computes the SHA-256 of a byte array, and checks a file's SHA-256 against expected hex, throwing
 * on mismatch.
 */
using System.Security.Cryptography;

namespace Setup.Crypto;

public static class Hashing
{
    public static byte[] ComputeSha256(byte[] data)
    {
        return SHA256.HashData(data);
    }

    public static void VerifySha256(string filePath, string expectedHex)
    {
        using var stream = File.OpenRead(filePath);
        var actualHex = Convert.ToHexString(SHA256.HashData(stream));
        // ToHexString yields uppercase, so ignoring case also accepts lowercase expected hex.
        if (!string.Equals(actualHex, expectedHex, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Hash mismatch");
    }
}
