/*
 * Persists remembered login credentials as JSON encrypted with Windows DPAPI in current-user
 * scope, in a single credentials.dat file in the local application data .security folder. Saving
 * with rememberMe off deletes that file. Any load failure also deletes it and returns null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DalsaLix.Services
{
    /// <summary>
    /// Helper class để lưu trữ Email/Password an toàn bằng Windows DPAPI.
    /// </summary>
    public static class SecureStorage
    {
        private static readonly string STORAGE_DIR = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DalsaLix",
            ".security"
        );

        private static readonly string CREDENTIALS_FILE = Path.Combine(STORAGE_DIR, "credentials.dat");

        public class StoredCredentials
        {
            public string Email { get; set; } = string.Empty;
            public string Password { get; set; } = string.Empty;
            public bool RememberMe { get; set; }
        }

        public static void SaveCredentials(string email, string password, bool rememberMe)
        {
            try
            {
                if (!Directory.Exists(STORAGE_DIR))
                {
                    Directory.CreateDirectory(STORAGE_DIR);
                }

                if (rememberMe)
                {
                    var creds = new StoredCredentials { Email = email, Password = password, RememberMe = true };
                    var json = JsonSerializer.Serialize(creds);
                    var bytes = Encoding.UTF8.GetBytes(json);
                    // CurrentUser scope means only the same Windows user account can decrypt the
                    // file; no extra entropy is supplied.
                    var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
                    File.WriteAllBytes(CREDENTIALS_FILE, encrypted);
                }
                else
                {
                    // Turning remember-me off removes any credentials saved earlier.
                    ClearCredentials();
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[SecureStorage] Error saving credentials: {ex.Message}");
            }
        }

        public static StoredCredentials? LoadCredentials()
        {
            try
            {
                if (!File.Exists(CREDENTIALS_FILE)) return null;
                var bytes = File.ReadAllBytes(CREDENTIALS_FILE);
                var decrypted = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(decrypted);
                // Returns null for a JSON null body. RememberMe is always true in files written by
                // SaveCredentials.
                return JsonSerializer.Deserialize<StoredCredentials>(json);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[SecureStorage] Error loading credentials: {ex.Message}");
                // A file that cannot be read, decrypted or parsed, such as one copied from another
                // user account, is deleted so the next load starts clean.
                ClearCredentials();
                return null;
            }
        }

        public static void ClearCredentials()
        {
            try
            {
                // Deletion errors are ignored, so callers cannot tell whether the file remains.
                if (File.Exists(CREDENTIALS_FILE))
                {
                    File.Delete(CREDENTIALS_FILE);
                }
            }
            catch
            {
            }
        }
    }
}
