/*
 * Keeps per-table item cache dictionaries as JSON files under the application folder, in
 * cache/item_cache/<version>/<instance id>. The version segment comes from the low byte of a .data
 * file header or, failing that, from the newest existing version folder. Every public method
 * recomputes that folder through GetCachePath, so the location follows whatever the data path
 * resolves to at the moment of the call. Reads and writes log errors and fall back to empty
 * results or null, except ResetStore, which lets IO exceptions reach the caller. Cleanup methods
 * delete the current instance folder or stale sibling instance folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text;

namespace DalsaLix.Services
{
    /// <summary>
    /// JSON file-based item cache store for production use
    /// Provides persistent caching between application sessions
    /// </summary>
    public sealed class JsonItemCacheStore : IItemCacheStore
    {
        /// <summary>
        /// Last path segment of the cache folder. Each store reads and writes only under its own
        /// instance folder, and CleanupCurrentInstance logs this value.
        /// </summary>
        private readonly string _instanceId;

        public JsonItemCacheStore(string instanceId)
        {
            _instanceId = instanceId;
        }

        /// <summary>
        /// Load all cached items from all table cache files
        /// </summary>
        public Dictionary<int, ItemCacheEntry> LoadAll(string dataPath)
        {
            // Merged result across all table files, keyed by item id. If the same id appears in
            // two files, the file read later wins, and Directory.GetFiles does not promise any
            // particular order.
            var cache = new Dictionary<int, ItemCacheEntry>();

            var cachePath = GetCachePath(dataPath);
            if (!Directory.Exists(cachePath))
            {
                System.Diagnostics.Debug.WriteLine($"Item cache not found at {cachePath}. Will be created on first build.");
                return cache;
            }

            var tableFiles = Directory.GetFiles(cachePath, "table_*.json");
            foreach (var tableFile in tableFiles)
            {
                try
                {
                    var json = File.ReadAllText(tableFile);
                    // System.Text.Json writes integer dictionary keys as JSON strings such as "42"
                    // and parses them back to int here, so these files share one format with
                    // SaveTable and TryGetItemFromTable.
                    var tableCache = System.Text.Json.JsonSerializer.Deserialize<Dictionary<int, ItemCacheEntry>>(json);
                    if (tableCache != null)
                    {
                        foreach (var kvp in tableCache)
                        {
                            cache[kvp.Key] = kvp.Value;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A bad file is skipped and logged while the other tables still load, so a
                    // partial cache can be returned without any signal to the caller.
                    System.Diagnostics.Debug.WriteLine($"Error loading cache file {tableFile}: {ex.Message}");
                }
            }

            System.Diagnostics.Debug.WriteLine($"Loaded item cache for {_instanceId}: {cache.Count} items from {tableFiles.Length} tables");
            return cache;
        }

        /// <summary>
        /// Load cache for a specific table
        /// </summary>
        public Dictionary<int, ItemCacheEntry> LoadTable(int tableId, string dataPath)
        {
            try
            {
                var cachePath = GetCachePath(dataPath);
                var tableFile = Path.Combine(cachePath, $"table_{tableId}.json");
                
                // A missing file, a JSON null literal or any read or parse error all give a fresh
                // empty dictionary, so callers never receive null.
                if (File.Exists(tableFile))
                {
                    var json = File.ReadAllText(tableFile);
                    var tableCache = System.Text.Json.JsonSerializer.Deserialize<Dictionary<int, ItemCacheEntry>>(json);
                    return tableCache ?? new Dictionary<int, ItemCacheEntry>();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error loading table cache {tableId}: {ex.Message}");
            }

            return new Dictionary<int, ItemCacheEntry>();
        }

        /// <summary>
        /// Save cache for a specific table
        /// </summary>
        public void SaveTable(int tableId, Dictionary<int, ItemCacheEntry> tableCache, string dataPath)
        {
            try
            {
                var cachePath = GetCachePath(dataPath);
                // Recreates the instance folder if ResetStore or CleanupCurrentInstance removed it
                // or it never existed; does nothing when it is already present.
                Directory.CreateDirectory(cachePath);
                
                var tableFile = Path.Combine(cachePath, $"table_{tableId}.json");
                var options = new System.Text.Json.JsonSerializerOptions 
                { 
                    WriteIndented = true,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };
                
                var json = System.Text.Json.JsonSerializer.Serialize(tableCache, options);
                // Overwrites the whole table file. Failures are only logged, so the caller is not
                // told when a save is lost.
                File.WriteAllText(tableFile, json);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error saving table cache {tableId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Lazy load an item from its table cache file
        /// </summary>
        /// <param name="itemId">The item element ID</param>
        /// <param name="tableId">The table ID to load</param>
        /// <param name="dataPath">Path to Data folder</param>
        public ItemCacheEntry? TryGetItemFromTable(int itemId, int tableId, string dataPath)
        {
            try
            {
                var cachePath = GetCachePath(dataPath);
                var tableFile = Path.Combine(cachePath, $"table_{tableId}.json");
                
                // A missing file, a missing id and any read or parse error all yield null, so null
                // alone does not tell the caller which case occurred.
                if (!File.Exists(tableFile))
                {
                    System.Diagnostics.Debug.WriteLine($"[Cache] Table cache file not found: {tableFile}");
                    return null;
                }

                var json = File.ReadAllText(tableFile);
                // Parses the entire table file on every call using string keys, so the id is
                // looked up as its decimal text (42 becomes "42"). Nothing is retained between
                // calls.
                var tableCache = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, ItemCacheEntry>>(json);
                
                if (tableCache != null && tableCache.TryGetValue(itemId.ToString(), out var entry))
                {
                    return entry;
                }
                
                System.Diagnostics.Debug.WriteLine($"[Cache] Item ID={itemId} not found in table {tableId} cache");
                return null;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Cache] Error loading item from table {tableId}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Empties the instance folder by deleting and recreating it. Unlike the other members it
        /// has no try/catch, so locked files or access errors propagate to the caller.
        /// </summary>
        public void ResetStore(string dataPath)
        {
            var cachePath = GetCachePath(dataPath);
            if (Directory.Exists(cachePath))
                Directory.Delete(cachePath, recursive: true);

            Directory.CreateDirectory(cachePath);
        }

        /// <summary>
        /// Clean up cache instances that are older than 12 hours (except current one)
        /// </summary>
        public void CleanupOldInstances(string dataPath, string currentInstanceId)
        {
            try
            {
                // Only instance folders under the version folder resolved from this data path are
                // examined; other version folders are left alone.
                var version = GetVersionFromPath(dataPath);
                var appDir = AppDomain.CurrentDomain.BaseDirectory;
                var versionCacheDir = Path.Combine(appDir, "cache", "item_cache", version);

                if (!Directory.Exists(versionCacheDir))
                    return;

                // Only folders whose names start with instance_ are candidates for deletion.
                var instanceDirs = Directory.GetDirectories(versionCacheDir, "instance_*");
                var cleanedCount = 0;

                foreach (var instanceDir in instanceDirs)
                {
                    var instanceName = Path.GetFileName(instanceDir);

                    // Don't clean up the current instance
                    if (string.Equals(instanceName, currentInstanceId, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Check if instance is older than 12 hours
                    var lastWriteTime = Directory.GetLastWriteTimeUtc(instanceDir);
                    // Uses the folder's own last-write time. A folder last written 11.5 hours ago
                    // survives this pass, while one written 13 hours ago is deleted.
                    if ((DateTime.UtcNow - lastWriteTime).TotalHours < 12)
                        continue;

                    // Recursive delete. An exception here leaves the loop through the outer catch,
                    // so the remaining folders wait for a later call.
                    Directory.Delete(instanceDir, recursive: true);
                    cleanedCount++;
                    Debug.WriteLine($"Cleaned old item cache instance: {instanceName}");
                }

                if (cleanedCount > 0)
                {
                    Debug.WriteLine($"Cleaned {cleanedCount} old item cache instance(s)");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error during item cache instance cleanup: {ex.Message}");
            }
        }

        /// <summary>
        /// Clean up the current instance's cache when it closes
        /// </summary>
        public void CleanupCurrentInstance(string dataPath)
        {
            try
            {
                var cachePath = GetCachePath(dataPath);
                if (Directory.Exists(cachePath))
                {
                    // Removes the whole instance folder. Afterwards LoadAll returns an empty
                    // cache, and the next SaveTable recreates the folder.
                    Directory.Delete(cachePath, recursive: true);
                    Debug.WriteLine($"Cleaned current item cache instance: {_instanceId}");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error cleaning current item cache instance: {ex.Message}");
            }
        }

        private string GetCachePath(string dataPath)
        {
            // Resolved on every call, so adding data files or version folders between calls can
            // move later reads and writes to a different folder.
            var version = GetVersionFromPath(dataPath);
            var appDir = AppDomain.CurrentDomain.BaseDirectory;
            return Path.Combine(appDir, "cache", "item_cache", version, _instanceId);
        }

        /// <summary>
        /// Read version number from a .data file header.
        /// Header format: int32 LE (version + magic&lt;&lt;8).
        /// </summary>
        private static int ReadVersionFromDataFile(string dataFilePath)
        {
            try
            {
                if (!File.Exists(dataFilePath))
                    return 0;

                // Opened read-only with FileShare.Read, so the file can be open elsewhere for
                // reading at the same time.
                using var stream = new FileStream(dataFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var reader = new BinaryReader(stream);
                // BinaryReader reads the int32 little-endian. A file shorter than four bytes
                // throws, and the catch turns that into 0.
                int headerValue = reader.ReadInt32();
                // Keeps only the lowest byte; for example, a header value of 0x0305 gives 5. A 0
                // result makes GetVersionFromPath use the cache-folder fallback.
                return headerValue & 0xFF;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error reading version from data file: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Get version string from data path. If the path doesn't contain .data files
        /// (e.g. just the Data folder was selected), scan existing cache for version directories.
        /// </summary>
        private string GetVersionFromPath(string dataPath)
        {
            try
            {
                // Accepts either a folder or a direct file path. Empty input goes straight to the
                // cache-folder fallback.
                if (string.IsNullOrWhiteSpace(dataPath))
                    return GetVersionFromExistingCache();

                var dataFilePath = dataPath;

                if (Directory.Exists(dataPath))
                {
                    // elements.data is preferred; otherwise the first *.data file that
                    // Directory.GetFiles returns is used.
                    var elementsData = Path.Combine(dataPath, "elements.data");
                    if (File.Exists(elementsData))
                    {
                        dataFilePath = elementsData;
                    }
                    else
                    {
                        var dataFiles = Directory.GetFiles(dataPath, "*.data");
                        if (dataFiles.Length > 0)
                            dataFilePath = dataFiles[0];
                        else
                            return GetVersionFromExistingCache();
                    }
                }
                else if (!File.Exists(dataPath))
                {
                    // A path that is neither an existing folder nor an existing file also falls
                    // back to the existing cache folders.
                    return GetVersionFromExistingCache();
                }

                // An existing file path given directly is read as is, whatever its extension.
                var version = ReadVersionFromDataFile(dataFilePath);
                // Only a positive version becomes a folder name such as v5. Zero, from an
                // unreadable header or a low byte of 0, defers to existing cache folders.
                if (version > 0)
                    return $"v{version}";

                return GetVersionFromExistingCache();
            }
            catch
            {
                return GetVersionFromExistingCache();
            }
        }

        /// <summary>
        /// Fallback: discover version from existing cache directories (e.g. "v1", "v2").
        /// </summary>
        private static string GetVersionFromExistingCache()
        {
            try
            {
                var appDir = AppDomain.CurrentDomain.BaseDirectory;
                var cacheRoot = Path.Combine(appDir, "cache", "item_cache");
                if (!Directory.Exists(cacheRoot))
                    return "unknown";

                // Folders matching v* are ranked by the number after the first character, and
                // non-numeric suffixes rank as -1. With v9, v10 and vx present, the order is v10,
                // v9, vx, so v10 is returned.
                var versionDirs = Directory.GetDirectories(cacheRoot, "v*");
                // Newest by number, so "v10" comes before "v9".
                foreach (var dir in versionDirs.OrderByDescending(d => int.TryParse(Path.GetFileName(d)[1..], out var n) ? n : -1))
                {
                    var name = Path.GetFileName(dir);
                    // The digit check skips names such as vx or a bare v. If nothing qualifies,
                    // the result is unknown, which is then used as a folder name itself.
                    if (!string.IsNullOrEmpty(name) && name.Length > 1 && char.IsDigit(name[1]))
                        return name;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error discovering version from cache: {ex.Message}");
            }
            return "unknown";
        }
    }
}
