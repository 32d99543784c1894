using System.Security.Cryptography;
using System.Text;

namespace WebApi.Helpers;

public static class Crypto
{
    public static string ComputeSha256Hash(string text)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        return Convert.ToHexString(bytes).ToLower();
    }

    public static bool Verify(string password, string hash)
    {
        return password != null && ComputeSha256Hash(password) == hash;
    }
}
