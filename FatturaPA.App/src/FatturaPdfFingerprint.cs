using System.Security.Cryptography;

namespace FatturaPA.App;

public static class FatturaPdfFingerprint
{
    /// <summary>
    /// SHA-256 of the bytes as 64 lowercase hex characters.
    /// </summary>
    public static string Sha256Hex(byte[] data)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
    }
}
