using System.Buffers.Binary;
using System.Security.Cryptography;

namespace CrossScreen.Core.Protocol;

/// <summary>Hashes, hex and the short authentication string used by pairing.</summary>
public static class PairingCrypto
{
    public const int NonceBytes = 32;
    public const int TokenBytes = 32;

    public static byte[] CertificateFingerprint(byte[] rawData) => SHA256.HashData(rawData);

    public static string ToHex(byte[] bytes) => Convert.ToHexStringLower(bytes);

    public static bool TryFromHex(string? hex, int expectedLength, out byte[] bytes)
    {
        bytes = [];
        if (hex is null || hex.Length != expectedLength * 2) return false;
        try
        {
            bytes = Convert.FromHexString(hex);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>The stored form of a pairing token: the SHA-256 of its bytes.</summary>
    public static byte[] TokenHash(byte[] token) => SHA256.HashData(token);

    /// <summary>Hashes the presented token and compares it with the stored hash in fixed time.</summary>
    public static bool VerifyToken(string tokenHex, byte[] storedSha256) =>
        TryFromHex(tokenHex, TokenBytes, out var token)
        && CryptographicOperations.FixedTimeEquals(TokenHash(token), storedSha256);

    /// <summary>
    /// Six decimal digits from SHA-256(fingerprint | clientNonce | serverNonce); both peers show it,
    /// so a man in the middle, with another certificate, makes them differ.
    /// </summary>
    public static string ShortAuthenticationString(byte[] certFingerprint, byte[] clientNonce, byte[] serverNonce)
    {
        var hash = SHA256.HashData([.. certFingerprint, .. clientNonce, .. serverNonce]);
        return (BinaryPrimitives.ReadUInt32BigEndian(hash) % 1_000_000).ToString("D6");
    }
}
