/*
 * Decrypts a byte array to text with AES, using a key and IV that are fixed in the class and
 * shared by every call.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TowBill.Services;

public static class ImpoundTrackerCrypto
{
    private static readonly byte[] Key = Encoding.UTF8.GetBytes("KEY_PLACEHOLDER_");
    private static readonly byte[] Iv = Encoding.UTF8.GetBytes("IV_PLACEHOLDER__");

    public static string Decrypt(byte[] cipherData)
    {
        using var aes = Aes.Create();
        aes.Key = Key;
        aes.IV = Iv;
        using var ms = new MemoryStream(cipherData);
        using var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read);
        using var reader = new StreamReader(cs);
        // Aes defaults apply (CBC mode with PKCS7 padding), and the plaintext is read as UTF-8
        // text.
        return reader.ReadToEnd();
    }
}
