using System;
using System.IO;
using System.Text;

namespace Setup.Crypto;

/// <summary>
/// Parses a binary .crlic license file.
///
/// Binary layout (all multi-byte integers are Big-Endian):
///
///   Magic       : 6 bytes fixed  {0x43, 0x52, 0x4C, 0x49, 0x43, 0x00}   ("CRLIC\0")
///   Version     : 2 bytes  (UInt16)
///   CreatedAt   : 8 bytes  (Int64 Unix-ms) stored as uint64
///   GraceDays   : 2 bytes  (UInt16)
///   Reserved    : 14 bytes
///   JwtLen      : 4 bytes  (UInt32) byte count of JWT string
///   JwtBytes    : JwtLen   (UTF-8 JWT)
///   SnapshotLen : 4 bytes  (UInt32) byte count of pubkeySnapshotJson
///   SnapshotBytes: SnapshotLen (UTF-8 JSON)
///   PubSig      : 256 bytes zero-padded (UInt16 len=64 + 64 bytes signature)
///
/// Total minimum: 6 + 2 + 8 + 2 + 14 + 4 + 0 + 4 + 0 + 256 = 296 bytes.
///
/// The signed region is the magic, version, creation time, grace days,
/// JWT bytes and snapshot bytes, concatenated without length fields or
/// the reserved block. A PubSig block that is all zero means the file is
/// unsigned; Verify() then returns IsValid=true + IsLegacyUnsigned=true.
/// </summary>
public sealed class CrlicFile
{
    public ushort Version { get; init; }
    public long CreatedAtUnixMs { get; init; }
    public ushort GraceDays { get; init; }
    public string Jwt { get; init; } = string.Empty;
    public string PubkeySnapshotJson { get; init; } = string.Empty;
    /// <summary>
    /// Exact bytes the signature covers, rebuilt by Parse rather than sliced from the file.
    /// </summary>
    public byte[] SignedRegion { get; init; } = Array.Empty<byte>();
    /// <summary>
    /// Null when the file carries no 64-byte signature; otherwise always 64 bytes.
    /// </summary>
    public byte[]? SnapshotSignature { get; init; }
}

/// <summary>Reads and verifies .crlic binary files.</summary>
public static class CrlicReader
{
    /// <summary>
    /// Six bytes including the trailing NUL, so a file that starts with "CRLIC" but has no zero
    /// byte after it fails the magic check.
    /// </summary>
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("CRLIC\0");

    /// <summary>Result sentinel from <see cref="Verify"/>.</summary>
    public sealed class VerifyResult
    {
        public bool IsValid { get; init; }
        public bool IsLegacyUnsigned { get; init; }
        public string? Reason { get; init; }
        public CrlicFile? File { get; init; }
    }

    /// <summary>Parse a .crlic binary into a CrlicFile. Throws FormatException on corruption.</summary>
    public static CrlicFile Parse(byte[] bytes)
    {
        if (bytes is null) throw new ArgumentNullException(nameof(bytes));
        // Checks only the fixed part; the variable lengths are checked against the remaining bytes
        // below.
        if (bytes.Length < Magic.Length + 2 + 8 + 2 + 14 + 4 + 4 + 256)
            throw new FormatException(".crlic file is too short.");

        int o = 0;
        for (int i = 0; i < Magic.Length; i++)
        {
            if (bytes[o] != Magic[i]) throw new FormatException(".crlic magic bytes mismatch.");
            o++;
        }

        var version = ReadUInt16BE(bytes, o); o += 2;
        // Values above long.MaxValue become negative here; the cast back when building the signed
        // region restores the same eight bytes.
        var createdAt = (long)ReadUInt64BE(bytes, o); o += 8;
        var graceDays = ReadUInt16BE(bytes, o); o += 2;
        o += 14; // reserved

        var jwtLen = ReadUInt32BE(bytes, o); o += 4;
        // int plus uint is evaluated as long, so a huge jwtLen cannot wrap around. The check keeps
        // room for SnapshotLen and PubSig, and it makes the int cast below lossless.
        if (o + jwtLen + 4 + 256 > bytes.Length)
            throw new FormatException(".crlic JWT length overflows file.");
        var jwt = Encoding.UTF8.GetString(bytes, o, (int)jwtLen);
        o += (int)jwtLen;

        var snapLen = ReadUInt32BE(bytes, o); o += 4;
        // Keeps room for the 256-byte PubSig block that follows.
        if (o + snapLen + 256 > bytes.Length)
            throw new FormatException(".crlic snapshot length overflows file.");
        var snapshotJson = Encoding.UTF8.GetString(bytes, o, (int)snapLen);
        o += (int)snapLen;

        var pubSigBlock = new byte[256];
        Buffer.BlockCopy(bytes, o, pubSigBlock, 0, 256);

        // Field order and big-endian encoding here must match the signer byte for byte, or every
        // signature check fails.
        using var ms = new MemoryStream();
        ms.Write(Magic, 0, Magic.Length);
        WriteUInt16BE(ms, version);
        WriteUInt64BE(ms, (ulong)createdAt);
        WriteUInt16BE(ms, graceDays);
        ms.Write(Encoding.UTF8.GetBytes(jwt), 0, (int)jwtLen);
        ms.Write(Encoding.UTF8.GetBytes(snapshotJson), 0, (int)snapLen);

        byte[]? snapshotSignature = null;
        // An all-zero block marks an unsigned file; the first two bytes hold the signature length,
        // which must be 64.
        if (!IsAllZero(pubSigBlock) && ReadUInt16BE(pubSigBlock, 0) == 64 && pubSigBlock.Length >= 66)
        {
            snapshotSignature = new byte[64];
            Buffer.BlockCopy(pubSigBlock, 2, snapshotSignature, 0, 64);
        }

        return new CrlicFile
        {
            Version = version,
            CreatedAtUnixMs = createdAt,
            GraceDays = graceDays,
            Jwt = jwt,
            PubkeySnapshotJson = snapshotJson,
            SignedRegion = ms.ToArray(),
            SnapshotSignature = snapshotSignature,
        };
    }

    /// <summary>Verify the 64-byte Ed25519 signature over <see cref="CrlicFile.SignedRegion"/> against <paramref name="storePublicKey32"/>.</summary>
    public static VerifyResult Verify(byte[] bytes, byte[] storePublicKey32)
    {
        if (storePublicKey32 is null) throw new ArgumentNullException(nameof(storePublicKey32));
        if (storePublicKey32.Length != 32)
            throw new ArgumentException("Ed25519 public key must be 32 bytes.", nameof(storePublicKey32));

        CrlicFile file;
        // Any parse failure, including a null array, becomes IsValid=false with the exception
        // message instead of an exception.
        try { file = Parse(bytes); }
        catch (Exception ex) { return new VerifyResult { IsValid = false, Reason = ex.Message }; }

        // Unsigned files pass, so callers must read IsLegacyUnsigned to tell them apart from
        // verified ones.
        if (file.SnapshotSignature is null)
        {
            return new VerifyResult
            {
                IsValid = true,
                IsLegacyUnsigned = true,
                Reason = "Legacy unsigned .crlic accepted; will be rejected in 2026.07.",
                File = file,
            };
        }

        bool valid;
        // The length checks in Ed25519Compat already hold here; any exception still becomes an
        // invalid result that carries File.
        try { valid = NaClCompat.Ed25519Compat.Verify(file.SnapshotSignature, file.SignedRegion, storePublicKey32); }
        catch (Exception ex) { return new VerifyResult { IsValid = false, Reason = ex.Message, File = file }; }
        return new VerifyResult { IsValid = valid, Reason = valid ? null : "Ed25519 pubkeySnapshotSig verify failed.", File = file };
    }

    private static bool IsAllZero(byte[] b)
    {
        for (int i = 0; i < b.Length; i++) if (b[i] != 0) return false;
        return true;
    }

    /// <summary>
    /// Operands are promoted to int before shifting, so b[o] &lt;&lt; 8 keeps the high byte.
    /// </summary>
    private static ushort ReadUInt16BE(byte[] b, int o) => (ushort)((b[o] << 8) | b[o + 1]);
    private static uint ReadUInt32BE(byte[] b, int o) =>
        ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3];
    private static ulong ReadUInt64BE(byte[] b, int o) =>
        ((ulong)b[o] << 56) | ((ulong)b[o + 1] << 48) | ((ulong)b[o + 2] << 40) | ((ulong)b[o + 3] << 32)
        | ((ulong)b[o + 4] << 24) | ((ulong)b[o + 5] << 16) | ((ulong)b[o + 6] << 8) | b[o + 7];

    private static void WriteUInt16BE(Stream s, ushort v) { s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)(v & 0xFF)); }
    private static void WriteUInt64BE(Stream s, ulong v)
    {
        s.WriteByte((byte)(v >> 56)); s.WriteByte((byte)(v >> 48)); s.WriteByte((byte)(v >> 40));
        s.WriteByte((byte)(v >> 32)); s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16));
        s.WriteByte((byte)(v >> 8));  s.WriteByte((byte)(v & 0xFFUL));
    }
}
