using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DalsaLix.Services
{
    /// <summary>
    /// Hỗ trợ mã hóa/giải mã dữ liệu với key được sinh từ máy chủ (Machine-specific)
    /// Mỗi máy sẽ có key khác nhau dựa trên hardware info
    /// </summary>
    public static class EncryptionHelper
    {
        // Lazy initialization để đảm bảo key được sinh khi dùng lần đầu
        /// <summary>
        /// The key is derived once per process. Each Encrypt draws a fresh random IV and stores it
        /// before the ciphertext, so equal plaintexts give different Base64 output.
        /// </summary>
        private static readonly Lazy<byte[]> _key = new(() => DeriveKey());

        private static byte[] Key => _key.Value;

        /// <summary>
        /// Tạo key từ hardware identifiers (CPU ID, Motherboard Serial, Machine Name)
        /// </summary>
        private static byte[] DeriveKey()
        {
            // If derivation throws, the key falls back to a SHA-256 of the machine name. Data
            // written under one path cannot be decrypted under the other.
            try
            {
                // Lấy machine fingerprint
                string fingerprint = GetMachineFingerprint();
                
                // Derive key using PBKDF2
                using var pbkdf2 = new Rfc2898DeriveBytes(
                    password: fingerprint,
                    salt: Encoding.UTF8.GetBytes("DalsaLix.Salt.2025"),
                    iterations: 10000,
                    hashAlgorithm: HashAlgorithmName.SHA256);
                
                // 32 bytes matches the KeySize of 256 set in Encrypt and Decrypt.
                return pbkdf2.GetBytes(32); // 256 bits
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Encryption] Error deriving key: {ex.Message}");
                // Fallback key (should not happen in production)
                using var sha = SHA256.Create();
                // SHA-256 yields 32 bytes, so the fallback still fits an AES-256 key.
                return sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName));
            }
        }

        /// <summary>
        /// Tạo fingerprint từ hardware info
        /// </summary>
        private static string GetMachineFingerprint()
        {
            // Changing any part, such as renaming the computer or replacing the board, changes the
            // key. Data stored earlier then decrypts to an empty string.
            try
            {
                // Kết hợp CPU ID + Motherboard Serial + Machine Name
                string cpuId = GetCpuId();
                string motherboardSerial = GetMotherboardSerial();
                
                // Both helpers catch their own errors and return placeholders, so a failed WMI
                // query gives "UNKNOWN_CPU|UNKNOWN_MB|NAME" rather than the fallback below.
                return $"{cpuId}|{motherboardSerial}|{Environment.MachineName}";
            }
            catch
            {
                // Fallback: Machine Name + User Name
                return Environment.MachineName + "|" + Environment.UserName;
            }
        }

        private static string GetCpuId()
        {
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
                // Only the first processor WMI returns is used.
                var cpu = searcher.Get().Cast<System.Management.ManagementObject>().FirstOrDefault();
                return cpu?["ProcessorId"]?.ToString() ?? "UNKNOWN_CPU";
            }
            catch
            {
                return "UNKNOWN_CPU";
            }
        }

        private static string GetMotherboardSerial()
        {
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
                // Only the first baseboard WMI returns is used.
                var mb = searcher.Get().Cast<System.Management.ManagementObject>().FirstOrDefault();
                return mb?["SerialNumber"]?.ToString() ?? "UNKNOWN_MB";
            }
            catch
            {
                return "UNKNOWN_MB";
            }
        }

        /// <summary>
        /// Mã hóa chuỗi plain text thành Base64
        /// </summary>
        public static string Encrypt(string plainText)
        {
            // Null and empty input both give an empty string without encrypting; Decrypt does the
            // same, so "" round-trips.
            if (string.IsNullOrEmpty(plainText))
                return string.Empty;

            try
            {
                using var aes = Aes.Create();
                aes.KeySize = 256;
                aes.Key = Key;
                aes.GenerateIV();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using var encryptor = aes.CreateEncryptor();
                using var ms = new MemoryStream();
                ms.Write(aes.IV, 0, aes.IV.Length);
                using var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write);
                
                byte[] bytes = Encoding.UTF8.GetBytes(plainText);
                cs.Write(bytes, 0, bytes.Length);
                // FlushFinalBlock writes the PKCS7-padded last block and must run before
                // ms.ToArray(). For example, 5 UTF-8 bytes pad to 16 and, after the 16-byte IV,
                // encode to 44 Base64 characters.
                cs.FlushFinalBlock();

                return Convert.ToBase64String(ms.ToArray());
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Encryption] Error encrypting: {ex.Message}");
                // Unlike Decrypt, failures here are thrown to the caller.
                throw new CryptographicException("Failed to encrypt data. Please check system security settings.", ex);
            }
        }

        /// <summary>
        /// Giải mã chuỗi Base64 thành plain text
        /// </summary>
        public static string Decrypt(string encryptedText)
        {
            // Decrypt never throws. Bad Base64, a wrong key and corrupt data all return an empty
            // string, the same result as empty plaintext.
            if (string.IsNullOrEmpty(encryptedText))
                return string.Empty;

            try
            {
                using var aes = Aes.Create();
                aes.KeySize = 256;
                aes.Key = Key;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                byte[] cipherBytes = Convert.FromBase64String(encryptedText);
                // The first block is the IV that Encrypt drew.
                aes.IV = cipherBytes[..16];
                using var decryptor = aes.CreateDecryptor();
                
                using var ms = new MemoryStream(cipherBytes, 16, cipherBytes.Length - 16);
                using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
                // StreamReader defaults to UTF-8, matching the UTF8.GetBytes used in Encrypt.
                using var reader = new StreamReader(cs);
                
                return reader.ReadToEnd();
            }
            catch (FormatException ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Encryption] Invalid Base64 format: {ex.Message}");
                return string.Empty;
            }
            catch (CryptographicException ex)
            {
                // Data encrypted under a different fingerprint usually fails here, at the padding
                // check.
                System.Diagnostics.Debug.WriteLine($"[Encryption] Decryption failed (wrong key or corrupted data): {ex.Message}");
                return string.Empty;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Encryption] Error decrypting: {ex.Message}");
                return string.Empty;
            }
        }
    }
}
