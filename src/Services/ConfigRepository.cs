/*
 * Downloads config files and mapping files from the remote API into cache folders beside the
 * executable, and returns the local path, or an empty string for any failure. A config goes into a
 * per-instance folder under cache/config. It is encrypted with CryptoService before writing, and
 * the folder is recorded so CleanupDownloadedConfigs can delete it later. Mapping files are
 * written unchanged into cache/json under fixed names, so each download overwrites the previous
 * copy. The first config download in the process deletes every existing folder under cache/config.
 * A shared lock guards that one-shot flag and the list of created folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace DalsaLix.Services;

/// <summary>
/// Remote-only config/json access.
/// All files are downloaded from the server into the app's cache folder,
/// after which they are read normally.
/// </summary>
public class ConfigRepository
{
    /// <summary>
    /// One static client is shared by every download.
    /// </summary>
    private static readonly HttpClient _httpClient = new();
    /// <summary>
    /// These URLs are computed on each access rather than stored.
    /// </summary>
    private static string RemoteConfigsBaseUrl =>
        AppConstants.API_BASE_URL + "/configs";
    private static string RemoteFieldMappingsUrl =>
        AppConstants.API_BASE_URL + "/json/field_mappings.json";
    private static string RemoteTableReferencesUrl =>
        AppConstants.API_BASE_URL + "/json/table_references.json";
    private static string RemotePointMappingUrl =>
        AppConstants.API_BASE_URL + "/json/point_mapping.txt";

    private static readonly string ConfigCacheRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache", "config");
    private static readonly string JsonCacheRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache", "json");

    private static readonly object _lock = new();
    /// <summary>
    /// Set once per process, so stale cleanup happens only before the first config download.
    /// </summary>
    private static bool _cleanedStale = false;
    /// <summary>
    /// Holds only folders this process created, which are the only ones CleanupDownloadedConfigs
    /// removes.
    /// </summary>
    private static readonly List<string> _createdConfigDirs = new();

    /// <summary>
    /// Download a config from the remote server.
    /// Returns the local path, or an empty string on failure.
    /// </summary>
    public static async Task<string> DownloadConfigForVersionAsync(int versionNumber, string? instanceId = null)
    {
        // Cleanup runs before the instance folder is created, so the folder made by this call is
        // not deleted by it.
        EnsureStaleCleanup();
        return await DownloadConfigInternalAsync(versionNumber, instanceId);
    }

    /// <summary>
    /// Download and cache field_mappings.json from the remote server.
    /// </summary>
    public static async Task<string> DownloadFieldMappingsAsync()
    {
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(JsonCacheRoot);
        var localPath = Path.Combine(JsonCacheRoot, "field_mappings.json");
        return await DownloadSingleFileAsync(localPath, RemoteFieldMappingsUrl);
    }

    /// <summary>
    /// Download and cache table_references.json from the remote server.
    /// </summary>
    public static async Task<string> DownloadTableReferencesAsync()
    {
        Directory.CreateDirectory(JsonCacheRoot);
        var localPath = Path.Combine(JsonCacheRoot, "table_references.json");
        return await DownloadSingleFileAsync(localPath, RemoteTableReferencesUrl);
    }

    /// <summary>
    /// Download and cache point_mapping.txt from the remote server.
    /// </summary>
    public static async Task<string> DownloadPointMappingAsync()
    {
        Directory.CreateDirectory(JsonCacheRoot);
        var localPath = Path.Combine(JsonCacheRoot, "point_mapping.txt");
        return await DownloadSingleFileAsync(localPath, RemotePointMappingUrl);
    }

    // --- internals ---

    private static async Task<string> DownloadConfigInternalAsync(int versionNumber, string? instanceId)
    {
        // With no id, a new GUID in "N" format (32 hex digits) makes a unique folder. An id of
        // "abc" becomes "instance_abc", and reusing an id reuses its folder and overwrites the
        // file.
        var id = instanceId ?? $"instance_{Guid.NewGuid():N}";
        if (!id.StartsWith("instance_"))
            id = "instance_" + id;

        var cacheDir = Path.Combine(ConfigCacheRoot, id);
        Directory.CreateDirectory(cacheDir);

        lock (_lock)
        {
            // The Contains check keeps a reused id from being listed twice.
            if (!_createdConfigDirs.Contains(cacheDir))
                _createdConfigDirs.Add(cacheDir);
        }

        // For version 5 this gives "JD_v5.cfg", fetched from the configs URL plus "/JD_v5.cfg".
        var fileName = $"JD_v{versionNumber}.cfg";
        var localPath = Path.Combine(cacheDir, fileName);
        var url = RemoteConfigsBaseUrl + "/" + fileName;

        try
        {
            var response = await _httpClient.GetAsync(url);
            if (response.IsSuccessStatusCode)
            {
                var bytes = await response.Content.ReadAsByteArrayAsync();
                // ENCRYPT the downloaded config before saving to cache
                var encrypted = CryptoService.Encrypt(bytes);
                // ConfigParser recognises this file as encrypted through CryptoService.IsEncrypted
                // and decrypts it before parsing.
                await File.WriteAllBytesAsync(localPath, encrypted);
                
                System.Diagnostics.Debug.WriteLine("Downloaded + encrypted config from remote: " + url + " -> " + localPath);
                return localPath;
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine("Remote config fetch failed for " + url + ": " + ex.Message);
        }

        // A non-success status and an exception both end here. The created folder stays recorded
        // for later cleanup.
        return string.Empty;
    }

    private static async Task<string> DownloadSingleFileAsync(string localPath, string url)
    {
        try
        {
            var response = await _httpClient.GetAsync(url);
            // On failure, any earlier copy at localPath is left in place, but the caller still
            // gets an empty string.
            if (!response.IsSuccessStatusCode) return string.Empty;

            var bytes = await response.Content.ReadAsByteArrayAsync();
            await File.WriteAllBytesAsync(localPath, bytes);
            System.Diagnostics.Debug.WriteLine("Downloaded config/json from remote: " + url + " -> " + localPath);
            return localPath;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine("Remote fetch failed for " + url + ": " + ex.Message);
            return string.Empty;
        }
    }

    /// <summary>
    /// Clean up downloaded config folders.
    /// </summary>
    public static void CleanupDownloadedConfigs()
    {
        lock (_lock)
        {
            // Iterates a copy of the list.
            foreach (var dir in _createdConfigDirs.ToList())
            {
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
                catch { }
            }
            // The list is cleared even for folders whose deletion failed, so those are not retried
            // by a later call.
            _createdConfigDirs.Clear();
        }
    }

    private static void EnsureStaleCleanup()
    {
        lock (_lock)
        {
            // The flag is set before deleting, so a failed deletion is not retried later in the
            // process.
            if (_cleanedStale) return;
            _cleanedStale = true;

            // Under the lock, so a download that starts meanwhile creates its folder only after
            // the cleanup.
            try
            {
                if (Directory.Exists(ConfigCacheRoot))
                {
                    foreach (var dir in Directory.GetDirectories(ConfigCacheRoot))
                    {
                        try { Directory.Delete(dir, true); }
                        catch { }
                    }
                }
            }
            catch { }
        }
    }
}
