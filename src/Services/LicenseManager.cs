/*
 * Authenticates a user against a remote API and keeps a per-device license snapshot in a local
 * SQLite database for offline use. The singleton creates the database table on first access.
 * LoginAsync posts credentials and a hardware id; on a successful, active response it records the
 * display name and upserts the snapshot. When the server is unreachable, times out or returns
 * unparseable data, it instead accepts the cached row for the same device and email, if that row
 * is under 24 hours old and its expiry has not passed by the estimated server clock. An explicit
 * rejection from the server never falls back to the cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using DalsaLix.Models;

using CSharpSQLite = Microsoft.Data.Sqlite.SqliteConnection;
using CSharpSQLitePath = Microsoft.Data.Sqlite.SqliteConnectionStringBuilder;

namespace DalsaLix.Services
{
    /// <summary>
    /// Quản lý logic liên quan đến bản quyền phần mềm JD Element Editor.
    /// </summary>
    public class LicenseManager
    {
        /// <summary>
        /// Created lazily by Instance; the private constructor leaves no other way to construct the
        /// manager.
        /// </summary>
        private static LicenseManager? _instance;
        /// <summary>
        /// One HttpClient shared by all calls. Its 30-second timeout is set in the constructor,
        /// before any request is sent.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        
        // Đường dẫn Cache SQLite chống offline bypass
        private static readonly string CACHE_DIR = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalsaLix", ".security");
        /// <summary>
        /// Lives in the same .security folder under local application data that SecureStorage uses.
        /// </summary>
        private static readonly string DB_PATH = Path.Combine(CACHE_DIR, "license_cache.db");

        /// <summary>
        /// Set only by a successful online or offline login; null until then.
        /// </summary>
        private string? _currentUserName;
        /// <summary>
        /// Maximum age of a cached row, measured from cached_at, for an offline login to succeed.
        /// </summary>
        private const int CACHE_VALIDITY_HOURS = 24;

        private LicenseManager()
        {
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
            InitializeDatabase();
        }

        public static LicenseManager Instance => _instance ?? (_instance = new LicenseManager());

        public string? GetCurrentUserName() => _currentUserName;

        private void InitializeDatabase()
        {
            try
            {
                if (!Directory.Exists(CACHE_DIR))
                    Directory.CreateDirectory(CACHE_DIR);

                // Opening the connection creates the database file if it does not exist yet.
                using var connection = new CSharpSQLite($"Data Source={DB_PATH}");
                connection.Open();
                var command = connection.CreateCommand();
                // One row per hardware id. Dates are stored as round-trip ISO text written by
                // SaveOfflineCache.
                command.CommandText = @"
                    CREATE TABLE IF NOT EXISTS license_cache (
                        hwid TEXT PRIMARY KEY,
                        name TEXT,
                        email TEXT NOT NULL,
                        active INTEGER NOT NULL,
                        expiry_date TEXT,
                        days_left INTEGER,
                        server_time TEXT NOT NULL,
                        cached_at TEXT NOT NULL
                    );";
                command.ExecuteNonQuery();

                try
                {
                    // Adds the name column to a table that lacks it. When the column already
                    // exists, SQLite reports an error that the empty catch ignores.
                    command.CommandText = "ALTER TABLE license_cache ADD COLUMN name TEXT;";
                    command.ExecuteNonQuery();
                }
                catch { /* Đã tồn tại */ }
            }
            catch (Exception ex)
            {
                // Setup failures are only logged; later cache reads and writes then fail inside
                // their own catches.
                Debug.WriteLine($"[LicenseManager] Lỗi tạo database cache: {ex.Message}");
            }
        }

        /// <summary>
        /// Đăng ký tài khoản người dùng mới
        /// </summary>
        public async Task<(bool success, string message)> RegisterAsync(string name, string email, string password, string hwid)
        {
            try
            {
                string url = AppConstants.API_BASE_URL + "/register.php";
                
                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("name", name),
                    new KeyValuePair<string, string>("email", email),
                    new KeyValuePair<string, string>("password", password),
                    new KeyValuePair<string, string>("hwid", hwid)
                });

                var response = await _httpClient.PostAsync(url, content);
                // The HTTP status code is not checked, so the body is parsed whatever the status.
                string responseString = await response.Content.ReadAsStringAsync();
                
                // Uses the lowercase JsonPropertyName mappings. A body that is not JSON throws and
                // is reported through the catch as a connection error.
                var result = JsonSerializer.Deserialize<ApiResponse>(responseString);
                if (result != null)
                {
                    return (result.Success, result.Message);
                }
                return (false, "Phản hồi từ máy chủ không hợp lệ.");
            }
            catch (Exception ex)
            {
                return (false, "Lỗi kết nối: " + ex.Message);
            }
        }

        /// <summary>
        /// Đăng nhập với Email và Mật khẩu, liên kết thiết bị
        /// </summary>
        public async Task<(bool success, string message, int daysLeft)> LoginAsync(string email, string password, string hwid)
        {
            Debug.WriteLine($"[License] Bắt đầu đăng nhập Online: {email}");

            try
            {
                string url = AppConstants.API_BASE_URL + "/login.php";
                
                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("email", email),
                    new KeyValuePair<string, string>("password", password),
                    new KeyValuePair<string, string>("hwid", hwid)
                });

                var httpResponse = await _httpClient.PostAsync(url, content);
                string responseString = await httpResponse.Content.ReadAsStringAsync();

                // Case-insensitive matching covers LicenseData property names that differ from the
                // JSON only in casing.
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var result = JsonSerializer.Deserialize<ApiResponse<LicenseData>>(responseString, options);

                // Deserialize returns null only for a JSON null body. Malformed JSON throws
                // instead and reaches the general catch, which also falls back to the cache.
                if (result == null)
                {
                    return TryUseOfflineCache(hwid, email, password, "Không thể phân tích phản hồi từ máy chủ.");
                }

                // An explicit failure from the server is final: there is no offline fallback, and
                // the cache is not written.
                if (!result.Success || result.Data == null)
                {
                    return (false, result.Message ?? "Đăng nhập thất bại.", 0);
                }

                var licenseData = result.Data;

                // Checked before the name is recorded or the cache is written.
                if (!licenseData.Active)
                {
                    return (false, "Tài khoản của bạn đã bị khóa.", 0);
                }

                // Uses the email as the display name when the server sends no name.
                _currentUserName = !string.IsNullOrEmpty(licenseData.Name) ? licenseData.Name : licenseData.Email;

                SaveOfflineCache(hwid, email, password, licenseData);

                // A null expiry is shown with the permanent label, and daysLeft is passed through
                // from the server.
                return (true, $"Đăng nhập thành công!\nTài khoản: {licenseData.Email}\nThời gian hết hạn: {(licenseData.ExpiryDate.HasValue ? licenseData.ExpiryDate.Value.ToString("dd/MM/yyyy") : "Vĩnh viễn")}", licenseData.DaysLeft);
            }
            catch (HttpRequestException ex)
            {
                Debug.WriteLine($"[License] Lỗi mạng: {ex.Message}");
                return TryUseOfflineCache(hwid, email, password, "Lỗi kết nối đến máy chủ.");
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its own timeout as TaskCanceledException, so this branch
                // covers the 30-second limit.
                Debug.WriteLine("[License] Timeout.");
                return TryUseOfflineCache(hwid, email, password, "Thời gian phản hồi quá lâu (Timeout).");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[License] Lỗi không xác định: {ex.Message}");
                return TryUseOfflineCache(hwid, email, password, "Lỗi: " + ex.Message);
            }
        }

        private void SaveOfflineCache(string hwid, string email, string rawPassword, LicenseData data)
        {
            try
            {
                using var connection = new CSharpSQLite($"Data Source={DB_PATH}");
                connection.Open();
                var command = connection.CreateCommand();
                // Upsert keyed on hwid: a later online login on the same device replaces the row,
                // including the email. Only the last account to log in online can then use the
                // offline path on that device.
                command.CommandText = @"
                    INSERT INTO license_cache (hwid, name, email, active, expiry_date, days_left, server_time, cached_at)
                    VALUES ($hwid, $name, $email, $active, $expiry, $days, $server_time, $cached_at)
                    ON CONFLICT(hwid) DO UPDATE SET
                        name=excluded.name,
                        email=excluded.email,
                        active=excluded.active,
                        expiry_date=excluded.expiry_date,
                        days_left=excluded.days_left,
                        server_time=excluded.server_time,
                        cached_at=excluded.cached_at;";
                
                command.Parameters.AddWithValue("$hwid", hwid);
                command.Parameters.AddWithValue("$name", data.Name ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("$email", email);
                command.Parameters.AddWithValue("$active", data.Active ? 1 : 0);
                // Dates use the "O" round-trip format so the offline reader can parse them back; a
                // missing expiry is stored as NULL.
                command.Parameters.AddWithValue("$expiry", data.ExpiryDate.HasValue ? (object)data.ExpiryDate.Value.ToString("O") : DBNull.Value);
                command.Parameters.AddWithValue("$days", data.DaysLeft);
                command.Parameters.AddWithValue("$server_time", data.ServerTime.ToString("O"));
                // cached_at comes from the local UTC clock, while server_time is the server's
                // value; TryUseOfflineCache combines both.
                command.Parameters.AddWithValue("$cached_at", DateTime.UtcNow.ToString("O"));

                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // A failed write is only logged, and the online login still succeeds.
                Debug.WriteLine($"[LicenseManager] Failed to update offline cache: {ex.Message}");
            }
        }

        private (bool success, string message, int daysLeft) TryUseOfflineCache(string hwid, string email, string password, string offlineReason)
        {
            try
            {
                Debug.WriteLine("[LicenseManager] Kích hoạt Offline Phallback...");

                using var connection = new CSharpSQLite($"Data Source={DB_PATH}");
                connection.Open();
                var command = connection.CreateCommand();
                // Both the device id and the email must match the stored row.
                command.CommandText = "SELECT * FROM license_cache WHERE hwid = $hwid AND email = $email LIMIT 1;";
                command.Parameters.AddWithValue("$hwid", hwid);
                command.Parameters.AddWithValue("$email", email);

                using var reader = command.ExecuteReader();
                if (reader.Read())
                {
                    bool isActive = reader.GetInt32(reader.GetOrdinal("active")) == 1;
                    // RoundtripKind keeps the UTC kind written by SaveOfflineCache, so the
                    // subtraction from DateTime.UtcNow below compares UTC with UTC.
                    DateTime cachedAt = DateTime.Parse(reader.GetString(reader.GetOrdinal("cached_at")), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    DateTime? expiryDate = !reader.IsDBNull(reader.GetOrdinal("expiry_date")) ? DateTime.Parse(reader.GetString(reader.GetOrdinal("expiry_date"))) : (DateTime?)null;
                    DateTime serverTimeAtCache = DateTime.Parse(reader.GetString(reader.GetOrdinal("server_time")));
                    int nameOrdinal = reader.GetOrdinal("name");
                    string? cachedName = reader.IsDBNull(nameOrdinal) ? null : reader.GetString(nameOrdinal);

                    // Checks run in order: inactive flag, then cache age, then expiry.
                    if (!isActive)
                        return (false, "Tài khoản của bạn đã bị khóa hoặc vô hiệu hóa trong phiên làm việc trước.", 0);

                    double hoursSinceCache = (DateTime.UtcNow - cachedAt).TotalHours;
                    // For example, a row cached 25 hours ago fails here even if its license
                    // expires next year.
                    if (hoursSinceCache > CACHE_VALIDITY_HOURS)
                    {
                        return (false, $"⚠️ Cache đăng nhập đã hết hạn (quá {CACHE_VALIDITY_HOURS}h).\n\n{offlineReason}\n\nVui lòng kết nối mạng để đăng nhập lại.", 0);
                    }

                    // Expiry is judged against the server time at caching plus the local elapsed
                    // hours. With a server time of 10:00 and 5 hours elapsed, the estimate is
                    // 15:00, so an expiry of 14:00 is rejected.
                    DateTime estimatedCurrentTime = serverTimeAtCache.AddHours(hoursSinceCache);
                    if (expiryDate.HasValue && expiryDate.Value <= estimatedCurrentTime)
                    {
                        return (false, $"Bản quyền/Gói dùng thử đã hết hạn vào {expiryDate.Value:dd/MM/yyyy}.", 0);
                    }

                    _currentUserName = !string.IsNullOrEmpty(cachedName) ? cachedName : email;

                    // Offline success always returns 0 days left. The message reports the
                    // remaining cache window: 5.0 hours elapsed shows 19.0 hours left.
                    return (true, $"📡 OFFLINE MODE - Máy chủ không phản hồi\n\n{offlineReason}\n\nĐang dùng số liệu Cache lưu cách đây {hoursSinceCache:F1} giờ.\nCache còn hiệu lực trong {CACHE_VALIDITY_HOURS - hoursSinceCache:F1} giờ nữa.", 0);
                }
                else
                {
                    // Reached when no row matches, such as on a first login or after a different
                    // email has logged in online on this device.
                    return (false, "⚠️ Không thể kết nối với máy chủ và chưa có bộ nhớ đệm xác thực.\n\n" + offlineReason, 0);
                }
            }
            catch (Exception ex)
            {
                // Any database or parse error denies the login rather than granting it.
                return (false, "⚠️ Offline System Error: " + ex.Message, 0);
            }
        }

        public Task<(bool isValid, string message, int daysLeft)> CheckLicenseAsync(string hwid)
        {
            return Task.FromResult((true, "Sử dụng LoginWindow Authentication", 0));
        }

        // --- Các Data Models ---

        private class ApiResponse
        {
            /// <summary>
            /// Lowercase JSON names are mapped explicitly, so RegisterAsync can parse responses
            /// without case-insensitive options.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("success")]
            public bool Success { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("message")]
            public string Message { get; set; } = string.Empty;
        }

        /// <summary>
        /// Adds the typed data payload, which LoginAsync reads as LicenseData.
        /// </summary>
        private class ApiResponse<T> : ApiResponse
        {
            [System.Text.Json.Serialization.JsonPropertyName("data")]
            public T? Data { get; set; }
        }
    }
}
