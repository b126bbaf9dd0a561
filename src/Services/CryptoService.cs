using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DalsaLix.Services;

/// <summary>
/// AES with a fixed key hashed by SHA-256 into 32 bytes, so AES-256, and a fresh random IV per
/// message.
/// </summary>
public static class CryptoService
{
    private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("YOUR_SECRET_KEY"));
    private const int IvSize = 16;

    /// <summary>
    /// Encrypt data using AES with the static key and a random IV,
    /// which is stored in front of the ciphertext.
    /// </summary>
    public static byte[] Encrypt(byte[] data)
    {
        using var aes = Aes.Create();
        aes.Key = Key;
        aes.IV = RandomNumberGenerator.GetBytes(IvSize);
        using var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
        using var output = new MemoryStream();
        // The output is the 16-byte IV followed by the ciphertext. Decrypt reads the IV back from
        // the first 16 bytes.
        output.Write(aes.IV, 0, aes.IV.Length);
        // Disposing the CryptoStream writes the final padded block, so output is read only after
        // this block ends.
        using (var cryptoStream = new CryptoStream(output, encryptor, CryptoStreamMode.Write))
        {
            cryptoStream.Write(data, 0, data.Length);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Decrypt data using AES with the static key and the IV stored in front of the ciphertext.
    /// </summary>
    public static byte[] Decrypt(byte[] encryptedData)
    {
        // Input too short to hold the IV is rejected here. A wrong key or corrupt data throws from
        // the crypto stream instead.
        if (encryptedData.Length < IvSize)
            throw new CryptographicException("Encrypted data is too short.");

        using var aes = Aes.Create();
        aes.Key = Key;
        var iv = new byte[IvSize];
        System.Array.Copy(encryptedData, 0, iv, 0, IvSize);
        aes.IV = iv;
        using var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
        using var output = new MemoryStream();
        using (var cryptoStream = new CryptoStream(output, decryptor, CryptoStreamMode.Write))
        {
            cryptoStream.Write(encryptedData, IvSize, encryptedData.Length - IvSize);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Cached config files are stored encrypted; a config the user picks is plain UTF-8 text,
    /// which the random IV and ciphertext of an encrypted file never are.
    /// </summary>
    public static bool IsEncrypted(string filePath)
    {
        if (!File.Exists(filePath))
            return false;
        try
        {
            // throwOnInvalidBytes makes invalid UTF-8 throw instead of being replaced, and that
            // exception is the encrypted signal.
            new UTF8Encoding(false, true).GetString(File.ReadAllBytes(filePath));
            return false;
        }
        catch (DecoderFallbackException)
        {
            return true;
        }
    }
}
