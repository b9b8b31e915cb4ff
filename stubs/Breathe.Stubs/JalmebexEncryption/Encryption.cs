// Stand-in for the JalmebexEncryption package, which no registry here serves.
// An AES round trip: AESEncrypt returns base64 of a random IV followed by the cipher text.
using System.Security.Cryptography;
using System.Text;

namespace JalmebexEncryption;

public static class Encryption
{
    private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("Breathe application settings"));

    public static string AESEncrypt(string plainText)
    {
        using var aes = Aes.Create();
        aes.Key = Key;
        aes.GenerateIV();
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
        return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
    }

    public static string AESDecrypt(string cipherText)
    {
        var data = Convert.FromBase64String(cipherText);
        using var aes = Aes.Create();
        aes.Key = Key;
        var plain = aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
        return Encoding.UTF8.GetString(plain);
    }
}
