/*
 * Checks the server for a newer release and downloads and launches its installer.
 * CheckForUpdatesAsync reads the local version (first promoting a pending version file), fetches
 * version.json, and reports failures through ErrorMessage instead of throwing.
 * DownloadAndInstallUpdateAsync streams the installer into a uniquely named temp file, reports
 * percent progress, then starts it. Both methods share one HttpClient.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace DalsaLix.Services
{
    /// <summary>
    /// Kiểm tra phiên bản mới qua {API_BASE_URL}/version.json và tải bộ cài về. Phiên bản hiện tại
    /// nằm trong version.txt cạnh file chạy: MainWindow ghi phiên bản mới vào version.txt.tmp trước
    /// khi thoát để cài, lần kiểm tra sau file đó trở thành version.txt.
    /// </summary>
    public static class UpdateChecker
    {
        /// <summary>
        /// One shared client for every request here, with a 30-second timeout instead of the
        /// default.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Used when version.txt is absent, and as the starting CurrentVersion, so a failed check
        /// still reports a version.
        /// </summary>
        private const string DefaultVersion = "1.0.0";

        public class VersionInfo
        {
            [JsonPropertyName("version")]
            public string Version { get; set; } = string.Empty;

            [JsonPropertyName("release_date")]
            public DateTime ReleaseDate { get; set; }

            [JsonPropertyName("changelog")]
            public string ChangeLog { get; set; } = string.Empty;

            [JsonPropertyName("download_url")]
            public string DownloadUrl { get; set; } = string.Empty;
        }

        public class UpdateCheckResult
        {
            public bool UpdateAvailable { get; set; }
            public string CurrentVersion { get; set; } = DefaultVersion;
            public VersionInfo? LatestVersion { get; set; }
            public string? ErrorMessage { get; set; }
        }

        public static async Task<UpdateCheckResult> CheckForUpdatesAsync()
        {
            var result = new UpdateCheckResult();
            try
            {
                // Reading the version first means a pending version.txt.tmp is promoted even when
                // the network request below fails.
                result.CurrentVersion = ReadCurrentVersion();
                var json = await _httpClient.GetStringAsync(AppConstants.API_BASE_URL + "/version.json");
                result.LatestVersion = JsonSerializer.Deserialize<VersionInfo>(json)
                    ?? throw new InvalidDataException("version.json rỗng");
                // System.Version compares each part numerically, so "1.10.0" is newer than
                // "1.2.0". If either string fails to parse, no update is reported.
                result.UpdateAvailable = Version.TryParse(result.LatestVersion.Version, out var latest) &&
                    Version.TryParse(result.CurrentVersion, out var current) && latest > current;
            }
            catch (Exception ex)
            {
                // Network, JSON and file errors all end here. UpdateAvailable then stays false,
                // and LatestVersion stays null if parsing failed.
                result.ErrorMessage = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Tải bộ cài vào file tạm (báo tiến độ 0–100) rồi chạy nó; false khi có lỗi. Không tự tắt ứng dụng.
        /// </summary>
        public static async Task<bool> DownloadAndInstallUpdateAsync(string downloadUrl, IProgress<int> progress)
        {
            try
            {
                progress.Report(0);
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                // below rather than buffered whole in memory.
                using var response = await _httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                // When the server sends no length, total is -1. Only 0 and 100 are then reported.
                long total = response.Content.Headers.ContentLength ?? -1;
                // The extension comes from the URL path alone, ignoring any query:
                // ".../setup.msi?x=1" gives ".msi". A path without one falls back to ".exe".
                string extension = Path.GetExtension(new Uri(downloadUrl).AbsolutePath);
                string installerPath = Path.Combine(Path.GetTempPath(), $"DalsaLix_Update_{Guid.NewGuid():N}{(extension.Length > 0 ? extension : ".exe")}");

                // The using blocks close the file before Process.Start, so the installer is fully
                // written and not held open.
                using (var source = await response.Content.ReadAsStreamAsync())
                using (var target = File.Create(installerPath))
                {
                    var buffer = new byte[81920];
                    long received = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read));
                        received += read;
                        // Long arithmetic keeps received * 100 from overflowing. For example,
                        // 40960 of 81920 bytes reports 50.
                        if (total > 0)
                            progress.Report((int)(received * 100 / total));
                    }
                }
                progress.Report(100);

                // Shell execute lets Windows choose the program by extension, so an .msi or .exe
                // both start.
                Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[Update] Tải/cài đặt thất bại: {ex.Message}");
                return false;
            }
        }

        private static string ReadCurrentVersion()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string versionFile = Path.Combine(baseDir, "version.txt");
            string pendingFile = versionFile + ".tmp";
            // Any pending file replaces version.txt, overwriting the old one.
            if (File.Exists(pendingFile))
                File.Move(pendingFile, versionFile, overwrite: true);
            return File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : DefaultVersion;
        }
    }
}
