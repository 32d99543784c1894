/*
 * New hashes get a random 16-byte salt, so the same password hashes differently each time; Verify
 * picks the scheme from the shape of the stored string.
 */
using System.Security.Cryptography;
using System.Text;

namespace WebApi.Helpers;

/// <summary>
/// Passwords are kept as "salt.hash", a salted PBKDF2-HMAC-SHA256; an older plain SHA-256 hash still verifies.
/// </summary>
public static class Crypto
{
    private const int Iterations = 600000;

    public static string ComputeSha256Hash(string text)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return Convert.ToHexString(salt).ToLower() + "." + pbkdf2(text, salt);
    }

    public static bool Verify(string password, string hash)
    {
        if (password == null || hash == null)
        {
            return false;
        }
        var parts = hash.Split('.');
        // Exactly one dot means salt.hash: "ab12.cd34" is rederived from the salt bytes ab12 and
        // compared with cd34. Any other shape falls back to unsalted SHA-256, checked against the
        // last dot-separated part.
        var computed = parts.Length == 2 ? pbkdf2(password, Convert.FromHexString(parts[0])) : sha256(password);
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(computed), Encoding.ASCII.GetBytes(parts[parts.Length - 1]));
    }

    private static string pbkdf2(string text, byte[] salt)
    {
        return Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(text), salt, Iterations, HashAlgorithmName.SHA256, 32)).ToLower();
    }

    private static string sha256(string text)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLower();
    }
}
