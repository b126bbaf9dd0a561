/*
 * Keeps a per-instance SQLite cache of element table rows as JSON under the executable's
 * cache/editor_cache/<version>/<instance id> folder, where the version comes from the data file
 * header or its folder name. Edits are upserted into that database and their IDs tracked in an
 * in-memory dirty map. A save copies dirty rows back onto the in-memory tables, writes the file
 * through ElementDataPatcher, stores the written rows in the cache and only then clears the map.
 * An MD5 map of the .data files tells whether the cache still matches them, a metadata JSON
 * records row counts, and a per-version lock file picks the first instance.
 */
using DalsaLix.Models;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;

namespace DalsaLix.Services
{
    /// <summary>
    /// The dirty map lives only in this object's memory. Every database method opens its own
    /// connection through OpenVersionCacheDb and disposes it before returning, and the cache folder
    /// is derived afresh from dataPath on each call, so callers must pass the same dataPath every
    /// time to reach the same cache.
    /// </summary>
    public class VersionCacheManager
    {
        private readonly string _baseCachePath;
        /// <summary>
        /// In the code here the reader is used only by CompleteListOnlyRow, to parse list-only
        /// rows.
        /// </summary>
        private readonly ElementDataReaderV2 _dataReader;
        /// <summary>
        /// Names this instance's own folder under each version folder, so two editors open on the
        /// same data keep separate databases, hash maps and metadata on disk.
        /// </summary>
        private readonly string _instanceId; // Unique ID for this instance

        /// <summary>
        /// Converts an object to int ID, handling both int and long types from SQLite
        /// </summary>
        private static int ConvertToRecordId(object idObj)
        {
            // A null ID maps to record 0 instead of throwing.
            if (idObj == null) return 0;
            
            // SQLite hands integers back as long, so that case is narrowed with a range check: 42L
            // gives 42, while 3000000000L throws OverflowException. Any other type, such as the
            // string "42", goes through Convert.ToInt32 and throws there if it cannot be
            // converted.
            return idObj switch
            {
                int intId => intId,
                long longId => longId <= int.MaxValue ? (int)longId : throw new OverflowException($"ID value {longId} exceeds int32 range"),
                _ => Convert.ToInt32(idObj)
            };
        }

        // Track which records have been modified: tableId -> Set of recordIds
        private readonly Dictionary<int, HashSet<int>> _dirtyRecords = new Dictionary<int, HashSet<int>>();

        /// <summary>
        /// CleanupOldInstanceCaches treats a folder as another process's cache only when it is
        /// named instance_ followed by an integer.
        /// </summary>
        public string InstanceId => _instanceId;

        /// <summary>
        /// Only stores its arguments and picks an ID; no folder or file is touched here. When no ID
        /// is passed, the generated one is "instance_" followed by the GUID's 32 hex digits without
        /// hyphens, so it differs on every construction.
        /// </summary>
        public VersionCacheManager(ElementDataReaderV2 dataReader, string baseCachePath = "cache", string? instanceId = null)
        {
            _dataReader = dataReader;
            _baseCachePath = baseCachePath;
            
            // Generate unique instance ID if not provided
            _instanceId = instanceId ?? $"instance_{Guid.NewGuid():N}";

            Debug.WriteLine($"VersionCacheManager initialized with instance ID: {_instanceId}");
        }

        /// <summary>
        /// The database file sits directly in the instance folder from GetVersionCachePath, next to
        /// data_md5.json and metadata.json.
        /// </summary>
        private string GetVersionCacheDbPath(string dataPath)
        {
            string versionPath = GetVersionCachePath(dataPath);
            return Path.Combine(versionPath, "editor_cache.db");
        }

        /// <summary>
        /// Returns an open connection that the caller owns and must dispose.
        /// </summary>
        private SqliteConnection OpenVersionCacheDb(string dataPath)
        {
            // The instance folder is created on demand, so the first write for a new version or
            // instance creates the whole cache/editor_cache/<version>/<instance> chain.
            string dbPath = GetVersionCacheDbPath(dataPath);
            string? dir = Path.GetDirectoryName(dbPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            // ReadWriteCreate lets SQLite create the database file if it is absent; shared cache
            // mode lets connections to the same file in this process share one page cache.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = dbPath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Shared
            };
            var conn = new SqliteConnection(builder.ConnectionString);
            conn.Open();
            using (var cmd = conn.CreateCommand())
            {
                // Write-ahead logging keeps a -wal file beside the database, which is why
                // GetCacheStats adds its size; readers can run while a write transaction is open.
                cmd.CommandText = "PRAGMA journal_mode=WAL;";
                cmd.ExecuteNonQuery();
            }
            using (var cmd = conn.CreateCommand())
            {
                // With WAL, NORMAL syncs to disk less often than FULL; a just-committed
                // transaction can be lost on power failure, but the database stays consistent.
                cmd.CommandText = "PRAGMA synchronous=NORMAL;";
                cmd.ExecuteNonQuery();
            }
            using (var cmd = conn.CreateCommand())
            {
                // IF NOT EXISTS runs on every open, so an existing cache keeps its rows. The
                // composite primary key is what the ON CONFLICT upserts target, so each (table_id,
                // record_id) pair holds at most one JSON row.
                cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS records (
    table_id   INTEGER NOT NULL,
    record_id  INTEGER NOT NULL,
    data       TEXT NOT NULL,
    PRIMARY KEY (table_id, record_id)
);
CREATE INDEX IF NOT EXISTS idx_records_table ON records(table_id);";
                cmd.ExecuteNonQuery();
            }
            return conn;
        }
        /// <summary>
        /// Mark a record as modified (dirty)
        /// </summary>
        public void MarkRecordDirty(int tableId, int recordId)
        {
            // A table's set is created on its first dirty record; adding an ID already present
            // changes nothing, since the HashSet ignores duplicates.
            if (!_dirtyRecords.ContainsKey(tableId))
                _dirtyRecords[tableId] = new HashSet<int>();

            _dirtyRecords[tableId].Add(recordId);
        }

        /// <summary>
        /// Check if a record is dirty (modified)
        /// </summary>
        public bool IsRecordDirty(int tableId, int recordId)
        {
            // Returns false both for a table that has no set and for an ID outside its set.
            return _dirtyRecords.TryGetValue(tableId, out var dirtySet) && dirtySet.Contains(recordId);
        }

        /// <summary>
        /// Clear all dirty flags
        /// </summary>
        public void ClearDirtyFlags()
        {
            // Once cleared, SyncCacheWithDataFile no longer skips these records and may overwrite
            // their cached rows with whatever rows it is given.
            _dirtyRecords.Clear();
        }

        /// <summary>
        /// Get count of dirty records
        /// </summary>
        public int GetDirtyRecordCount()
        {
            // Sums the set sizes across tables: {3: {1, 2}, 5: {9}} gives 3. The same record ID in
            // two tables counts twice.
            return _dirtyRecords.Sum(x => x.Value.Count);
        }

        /// <summary>
        /// Reads the base version directly from the element data file header.
        /// Reads int32 header and masks low 8 bits for the base version (0x10, 0x13, etc.).
        /// Returns 0 if the file is missing or cannot be read.
        /// </summary>
        private int ReadVersionFromDataFile(string dataFilePath)
        {
            // Every failure path returns 0, which GetVersionFromPath reads as no header version
            // before trying the folder name.
            try
            {
                if (!File.Exists(dataFilePath))
                {
                    return 0;
                }

                // BinaryReader reads the first four bytes as a little-endian int32; a file shorter
                // than four bytes throws EndOfStreamException, caught below and returned as 0.
                using (FileStream fs = new FileStream(dataFilePath, FileMode.Open, FileAccess.Read))
                using (BinaryReader reader = new BinaryReader(fs))
                {
                    // Read header int32: low byte = base version
                    int headerVal = reader.ReadInt32();
                    // Only the low byte is kept: a header of 0x00000113 gives 0x13, that is 19. A
                    // header whose low byte is zero also yields 0, the same as a missing file.
                    return headerVal & 0xFF;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error reading version from data file: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Returns "v" plus the decimal header version, else a lowercased folder name starting with
        /// "v", else "unknown". The result becomes a folder name under editor_cache, so changing
        /// this order moves every cache, hash map, metadata file and lock to a new folder.
        /// </summary>
        private string GetVersionFromPath(string dataPath)
        {
            try
            {
                // Path can be either a directory containing .data files or a specific file
                string versionSourcePath = dataPath;

                // A directory is resolved to one data file. If it has no .data files at all,
                // versionSourcePath stays the directory, ReadVersionFromDataFile finds no file
                // there and returns 0.
                if (Directory.Exists(dataPath))
                {
                    // Prefer elements.data, otherwise use the first .data file in the directory
                    string elementsDataPath = Path.Combine(dataPath, "elements.data");
                    if (File.Exists(elementsDataPath))
                    {
                        versionSourcePath = elementsDataPath;
                    }
                    else
                    {
                        // Directory.GetFiles returns no guaranteed order, so with several .data
                        // files and no elements.data the file chosen, and thus the version, is
                        // whichever the file system lists first.
                        string[] dataFiles = Directory.GetFiles(dataPath, "*.data");
                        if (dataFiles.Length > 0)
                        {
                            versionSourcePath = dataFiles[0];
                        }
                    }
                }
                else if (!File.Exists(dataPath))
                {
                    // Path doesn't exist
                    Debug.WriteLine($"Warning: Data path does not exist: {dataPath}");
                    return "unknown";
                }

                // Read version header from the data file
                int headerVersion = ReadVersionFromDataFile(versionSourcePath);
                if (headerVersion > 0)
                {
                    // Formatted in decimal: 0x10 becomes "v16" and 0x13 becomes "v19".
                    string version = $"v{headerVersion}";
                    Debug.WriteLine($"Detected version from data file header: {version} (0x{headerVersion:X})");
                    return version;
                }

                // Fallback: use the folder name (e.g. v1.0.0.13)
                string extractionPath = File.Exists(versionSourcePath) ? (Path.GetDirectoryName(versionSourcePath) ?? versionSourcePath) : versionSourcePath;
                string folderName = Path.GetFileName(extractionPath);
                if (!string.IsNullOrEmpty(folderName) && folderName.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                {
                    // The second character must be a digit, or the name must contain a dot: "v2"
                    // and "vx.y" pass, while "vault" does not and falls through to "unknown".
                    if (folderName.Length > 1 && (char.IsDigit(folderName[1]) || folderName.Contains(".")))
                    {
                        Debug.WriteLine($"Using version from directory name: {folderName}");
                        return folderName.ToLowerInvariant();
                    }
                }

                Debug.WriteLine($"Warning: Could not detect version from '{dataPath}', using 'unknown'");
                return "unknown";
            }
            catch (Exception ex)
            {
                // Errors also yield "unknown", so every data path that cannot be versioned shares
                // the one "unknown" folder.
                Debug.WriteLine($"Error extracting version: {ex.Message}");
                return "unknown";
            }
        }

        /// <summary>
        /// Builds &lt;executable folder&gt;/cache/editor_cache/&lt;version&gt;/&lt;instance id&gt;.
        /// The version is read from the data file on each call, so if the header byte changes
        /// between calls the same dataPath maps to another folder.
        /// </summary>
        private string GetVersionCachePath(string dataPath)
        {
            string version = GetVersionFromPath(dataPath);
            // Get the directory where the executable is located
            string executableDir = AppDomain.CurrentDomain.BaseDirectory;
            // Editor binaries (json/state/server-cache) live under cache/editor_cache
            // NOTE: _baseCachePath is the game (ElementData) cache; keep them separate.
            return Path.Combine(executableDir, "cache", "editor_cache", version, _instanceId);
        }

        /// <summary>
        /// CleanupOldInstanceCaches and IsFirstInstance build the version part of this path the
        /// same way and must stay in step with it.
        /// </summary>
        private string GetMD5CachePath(string dataPath)
        {
            string version = GetVersionFromPath(dataPath);
            // Get the directory where the executable is located
            string executableDir = AppDomain.CurrentDomain.BaseDirectory;
            // Editor binaries live under cache/editor_cache
            return Path.Combine(executableDir, "cache", "editor_cache", version, _instanceId, "data_md5.json");
        }

        /// <summary>
        /// Attempts to load table data from version-specific cache
        /// Returns true if cache hit, false if cache miss
        /// </summary>
        public bool LoadTableFromCache(ElementTable table, string dataPath)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Checked before opening, so a cache miss never creates an empty database.
            string dbPath = GetVersionCacheDbPath(dataPath);
            if (!File.Exists(dbPath))
            {
                Debug.WriteLine($"⚠ Version cache DB not found at {dbPath}");
                return false;
            }

            // Check if cache is valid by verifying file hashes
            string md5CachePath = GetMD5CachePath(dataPath);
            // Only the presence of data_md5.json is required here; comparing its hashes with the
            // current files is left to IsCacheValid.
            if (!File.Exists(md5CachePath))
            {
                Debug.WriteLine($"⚠ MD5 cache file not found at {md5CachePath}");
                return false;
            }

            try
            {
                using (var conn = OpenVersionCacheDb(dataPath))
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = @"SELECT record_id, data FROM records WHERE table_id = $tableId;";
                        cmd.Parameters.AddWithValue("$tableId", table.Id);
                        // The table's rows are replaced before reading starts, so a read that
                        // throws partway leaves the rows read so far in place while the method
                        // returns false.
                        table.Rows = new List<Dictionary<string, object>>();
                        int totalCount = 0;
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string json = reader.GetString(1);
                                // Deserializing to object leaves every value as a JsonElement;
                                // ConvertJsonElements turns them back into int, long, double,
                                // string or bool.
                                var row = JsonSerializer.Deserialize<Dictionary<string, object>>(json);
                                if (row != null)
                                {
                                    var convertedRow = ConvertJsonElements(row);
                                    table.Rows.Add(convertedRow);
                                    totalCount++;
                                }
                            }
                            // IsDataLoaded is set by reflection: through its setter when one is
                            // writable, else through the auto-property's backing field looked up
                            // by name. If neither is found, the flag is left unchanged without
                            // error.
                            var isDataLoadedProp = typeof(ElementTable).GetProperty("IsDataLoaded");
                            if (isDataLoadedProp != null && isDataLoadedProp.CanWrite)
                            {
                                isDataLoadedProp.SetValue(table, true);
                            }
                            else
                            {
                                var fieldInfo = typeof(ElementTable).GetField("<IsDataLoaded>k__BackingField",
                                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                fieldInfo?.SetValue(table, true);
                            }
                            watch.Stop();
                            Debug.WriteLine($"✓ Loaded table {table.Id} from SQLite cache: {table.Rows.Count} records in {watch.ElapsedMilliseconds}ms");
                            // An empty result still marks the table loaded but reports a miss, so
                            // SyncCacheToMemory skips a table whose cache holds no rows.
                            return totalCount > 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                watch.Stop();
                Debug.WriteLine($"⚠ Error loading table {table.Id} from SQLite cache after {watch.ElapsedMilliseconds}ms: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Load a single record from version-specific cache by ID
        /// Returns null if not found in cache
        /// </summary>
        public Dictionary<string, object>? LoadSingleRecordFromCache(ElementTable table, int recordId, string dataPath)
        {
            // Same lookup as LoadRecordFromCache but keyed by the table object; a missing database
            // gives null without creating one, which OpenVersionCacheDb would otherwise do.
            try
            {
                string dbPath = GetVersionCacheDbPath(dataPath);
                if (!File.Exists(dbPath)) return null;
                using (var conn = OpenVersionCacheDb(dataPath))
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT data FROM records WHERE table_id = $tableId AND record_id = $recordId LIMIT 1;";
                    cmd.Parameters.AddWithValue("$tableId", table.Id);
                    cmd.Parameters.AddWithValue("$recordId", recordId);
                    object? dataObj = cmd.ExecuteScalar();
                    // ExecuteScalar returns null when no row matches, so that case falls through
                    // to null like any non-string value.
                    if (dataObj is string json)
                    {
                        var row = JsonSerializer.Deserialize<Dictionary<string, object>>(json);
                        return row != null ? ConvertJsonElements(row) : null;
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("LoadSingleRecordFromCache: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The whole record of a list-only row, as the details pane loads it: the cached copy
        /// first, which holds the unsaved edits, else the row's own bytes, with the values the row
        /// holds laid over either; null for any other row.
        /// </summary>
        public Dictionary<string, object?>? CompleteListOnlyRow(ElementTable table, Dictionary<string, object?> row, string dataPath)
        {
            // Returns null when the reader does not parse the row as list-only.
            if (_dataReader.ParseListOnlyRow(table, row) is not { } full) return null;
            // Cached values fill only the keys the caller's row lacks: row {ID:5, Name:"A"},
            // parsed {ID:5, Name:"A", Level:1} and cached {ID:5, Name:"B", Level:3} give {ID:5,
            // Name:"A", Level:3}. Without an ID or a cached copy the parse result is returned as
            // is.
            if (full.GetValueOrDefault("ID") is { } id && LoadSingleRecordFromCache(table, ConvertToRecordId(id), dataPath) is { } cached)
                foreach (var kvp in cached.Where(c => !row.ContainsKey(c.Key))) full[kvp.Key] = kvp.Value;
            return full;
        }

        /// <summary>
        /// Converts JsonElement values back to proper C# types
        /// </summary>
        private Dictionary<string, object> ConvertJsonElements(Dictionary<string, object> row)
        {
            // Builds a new dictionary instead of changing the input; values that are not
            // JsonElement pass through unchanged.
            var converted = new Dictionary<string, object>();

            foreach (var kvp in row)
            {
                if (kvp.Value is JsonElement element)
                {
                    converted[kvp.Key] = ConvertJsonElement(element);
                }
                else
                {
                    converted[kvp.Key] = kvp.Value;
                }
            }

            return converted;
        }

        /// <summary>
        /// Maps one JSON value to a CLR value; arrays and objects come back as their raw JSON text,
        /// not as nested collections.
        /// </summary>
        private object ConvertJsonElement(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Number:
                    // Numbers try int first, then long, then double: 7 gives int 7, 5000000000
                    // gives long, 1.5 gives double. A row stored with a long ID of 5 therefore
                    // reads back with an int ID of 5.
                    if (element.TryGetInt32(out int intVal))
                        return intVal;
                    if (element.TryGetInt64(out long longVal))
                        return longVal;
                    if (element.TryGetDouble(out double doubleVal))
                        return doubleVal;
                    return element.GetRawText();

                case JsonValueKind.String:
                    return element.GetString()!;

                case JsonValueKind.True:
                    return true;

                case JsonValueKind.False:
                    return false;

                case JsonValueKind.Null:
                    // JSON null becomes a null reference despite the non-nullable return type, so
                    // row values read from the cache may be null.
                    return null!;

                default:
                    return element.GetRawText();
            }
        }

        /// <summary>
        /// Calculate MD5 checksums for all .data files
        /// </summary>
        public Dictionary<string, string> CalculateDataFilesMD5(string dataPath, Action<string>? logCallback = null)
        {
            logCallback?.Invoke("🔐 Đang tính MD5 checksum...");
            var md5Map = new Dictionary<string, string>();

            try
            {
                // A file path is hashed together with every other .data file in its folder, so
                // passing elements.data or its folder gives the same map.
                string folderPath;
                if (File.Exists(dataPath))
                {
                    folderPath = Path.GetDirectoryName(dataPath) ?? dataPath;
                }
                else
                {
                    folderPath = dataPath;
                }

                if (!Directory.Exists(folderPath))
                {
                    logCallback?.Invoke($"⚠ Thư mục không tồn tại: {folderPath}");
                    return md5Map;
                }

                // Find all .data files
                string[] dataFiles = Directory.GetFiles(folderPath, "*.data");

                // Keys are bare file names, so maps from two folders holding identical files
                // compare equal. A file that cannot be read throws out of the loop, and the
                // entries gathered so far are returned.
                foreach (string dataFile in dataFiles)
                {
                    string fileName = Path.GetFileName(dataFile);
                    string md5Hash = CalculateFileMD5(dataFile);
                    md5Map[fileName] = md5Hash;
                }

                logCallback?.Invoke($"   ✓ Đã tính MD5 cho {md5Map.Count} file data");
            }
            catch (Exception ex)
            {
                logCallback?.Invoke($"⚠ Lỗi khi tính MD5: {ex.Message}");
            }

            // An empty map comes back for a missing folder, a folder with no .data files or an
            // early failure; IsCacheValid compares it like any other map.
            return md5Map;
        }

        /// <summary>
        /// Hashes the whole file as a stream and formats the 16 bytes as 32 lowercase hex
        /// characters without separators: bytes AB 01 become "ab01".
        /// </summary>
        private string CalculateFileMD5(string filePath)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(filePath))
            {
                byte[] hash = md5.ComputeHash(stream);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Save MD5 cache with version information.
        /// Creates cache directory lazily on first save (not in constructor).
        /// </summary>
        public void SaveMD5Cache(Dictionary<string, string> md5Map, string dataPath)
        {
            try
            {
                // Overwrites any earlier map in full. Errors are only logged, so a failed write
                // leaves the previous map or none, and the next validity check sees that.
                string md5Path = GetMD5CachePath(dataPath);
                string? dir = Path.GetDirectoryName(md5Path);

                // Ensure cache directory exists before writing
                // Only created when actually needed (not on startup)
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var options = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(md5Map, options);
                File.WriteAllText(md5Path, json);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error saving MD5 cache: {ex.Message}");
            }
        }

        /// <summary>
        /// Check if current cache is valid
        /// </summary>
        public bool IsCacheValid(string dataPath)
        {
            // A missing map means the cache was never synced for this instance and version, so it
            // counts as stale.
            string md5Path = GetMD5CachePath(dataPath);
            if (!File.Exists(md5Path))
            {
                return false;
            }

            try
            {
                // Read cached MD5
                string cachedJson = File.ReadAllText(md5Path);
                var cachedMD5 = JsonSerializer.Deserialize<Dictionary<string, string>>(cachedJson);

                if (cachedMD5 == null)
                {
                    return false;
                }

                // Calculate current MD5
                var currentMD5 = CalculateDataFilesMD5(dataPath);

                // Compare
                if (cachedMD5.Count != currentMD5.Count)
                {
                    // Equal counts plus every current file matching by name and hash makes the
                    // maps equal: cached {a.data, b.data} against current {a.data} fails on count,
                    // and a renamed file fails on the name lookup.
                    return false;
                }

                foreach (var kvp in currentMD5)
                {
                    if (!cachedMD5.TryGetValue(kvp.Key, out string? cachedValue) || cachedValue != kvp.Value)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error validating cache: {ex.Message}");
                // Unreadable or malformed JSON makes the cache count as invalid instead of
                // throwing.
                return false;
            }
        }

        /// <summary>
        /// Clear cache for specific version or all versions
        /// </summary>
        public void ClearCache(string? dataPath = null)
        {
            try
            {
                // With a path, only this instance's folder for that version is removed, with its
                // database, hash map and metadata; other instances and the version's .build_lock
                // stay.
                if (dataPath != null)
                {
                    // Clear specific version
                    string cachePath = GetVersionCachePath(dataPath);
                    if (Directory.Exists(cachePath))
                    {
                        Directory.Delete(cachePath, true);
                        Debug.WriteLine($"✓ Cleared cache for instance {_instanceId}");
                    }
                }
                else
                {
                    // Clear all versions
                    string executableDir = AppDomain.CurrentDomain.BaseDirectory;
                    // Only clear editor binary cache; never remove the game (ElementData) cache
                    string editorCachePath = Path.Combine(executableDir, "cache", "editor_cache");
                    // Without a path the whole editor_cache tree goes: every version, every
                    // instance folder and each .build_lock file.
                    if (Directory.Exists(editorCachePath))
                    {
                        Directory.Delete(editorCachePath, true);
                        Debug.WriteLine($"✓ Cleared all cache versions");
                    }
                }
            }
            catch (Exception ex)
            {
                // A delete that fails partway, such as on a file still held open, may leave the
                // tree partly removed; the error is only logged.
                Debug.WriteLine($"Error clearing cache: {ex.Message}");
            }
        }

        /// <summary>
        /// Cleanup cache from other instances (keep only current instance)
        /// Only removes caches from processes that are NO LONGER RUNNING
        /// </summary>
        public void CleanupOldInstanceCaches(string dataPath)
        {
            try
            {
                // Only the version folder of dataPath is visited; caches for other versions are
                // left alone.
                string version = GetVersionFromPath(dataPath);
                string executableDir = AppDomain.CurrentDomain.BaseDirectory;
                // Pattern must match GetVersionCachePath exactly
                string versionCachePath = Path.Combine(executableDir, "cache", "editor_cache", version);

                if (!Directory.Exists(versionCachePath)) return;

                // Find all instance_* folders
                var instanceDirs = Directory.GetDirectories(versionCachePath, "instance_*");
                int cleanedUp = 0;

                foreach (var dir in instanceDirs)
                {
                    // The nine characters of "instance_" are stripped and the rest must parse as
                    // an int process ID: "instance_1234" gives 1234. A default GUID suffix of 32
                    // hex digits can never parse as an int, so such folders are skipped.
                    string dirName = Path.GetFileName(dir);
                    // Format: instance_{12345}
                    if (dirName.StartsWith("instance_") && int.TryParse(dirName.Substring(9), out int processId))
                    {
                        // Skip current process
                        if (processId == Process.GetCurrentProcess().Id)
                        {
                            continue;
                        }

                        // Check if process is still running
                        try
                        {
                            // GetProcessById throws ArgumentException when no process has that ID,
                            // and only that exception leads to a delete. A process ID now held by
                            // an unrelated running process keeps the folder.
                            Process.GetProcessById(processId);
                            // Process is still running - keep cache!
                            Debug.WriteLine($"⚡ Process {processId} still running, keeping cache");
                        }
                        catch (ArgumentException)
                        {
                            // Process not found - safe to delete
                            try
                            {
                                // A folder still locked by another process fails here, is logged,
                                // and the loop moves on to the next folder.
                                Directory.Delete(dir, true);
                                cleanedUp++;
                                Debug.WriteLine($"🗑 Cleaned cache for terminated process {processId}");
                            }
                            catch (Exception ex)
                            {
                                Debug.WriteLine($"⚠️ Failed to delete {dir}: {ex.Message}");
                            }
                        }
                    }
                }

                if (cleanedUp > 0)
                {
                    Debug.WriteLine($"✓ Cleaned up {cleanedUp} old instance cache(s)");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error cleaning old caches: {ex.Message}");
            }
        }

        /// <summary>
        /// Cleanup ONLY current instance cache (called on EXIT or crash recovery)
        /// Cache stays available while app is running for fast access to all tables
        /// </summary>
        public void CleanupCurrentInstanceCache(string dataPath)
        {
            try
            {
                // Force GC and pool cleanup so SQLite file is not locked (IOException on delete)
            SqliteConnection.ClearAllPools();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            string cachePath = GetVersionCachePath(dataPath);
                if (Directory.Exists(cachePath))
                {
                    // Waits a fixed 50 ms after the pools are cleared and before the delete, with
                    // no retry.
                    Thread.Sleep(50);
                    Directory.Delete(cachePath, true);
                    // If no other instance folders remain under the version folder, that folder is
                    // deleted recursively too, taking the files in it, such as the version's
                    // .build_lock, with it.
                    if (Directory.GetDirectories(Path.GetDirectoryName(cachePath)!).Length == 0)
                    {
                        Directory.Delete(Path.GetDirectoryName(cachePath)!, true);
                    }
                    Debug.WriteLine($"✓ Cleaned current instance cache: {_instanceId}");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"⚠️ Error cleaning current instance cache: {ex.Message}");
            }
        }

        /// <summary>
        /// Clear ONLY current instance cache in memory (called after successful save)
        /// Do NOT delete disk cache - it's still in use!
        /// </summary>
        public void ClearCurrentInstanceCache()
        {
            // With the dirty map reset, later SyncCacheWithDataFile calls overwrite these records'
            // cached rows again.
            try
            {
                // Just clear dirty flags after save
                // Do NOT delete cache - it's still in use by this instance!
                ClearDirtyFlags();
                Debug.WriteLine($"✓ Cleared current instance cache in memory");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"⚠️ Error clearing cache: {ex.Message}");
            }
        }

        /// <summary>
        /// Checks if this is the FIRST instance using a lock file holding the owner's process ID.
        /// A lock left behind by a process that is no longer running is reclaimed.
        /// </summary>
        public bool IsFirstInstance(string dataPath)
        {
            try
            {
                string version = GetVersionFromPath(dataPath);
                string executableDir = AppDomain.CurrentDomain.BaseDirectory;
                // The lock sits in the version folder, above every instance folder, so all
                // instances opening the same version share one lock file.
                string lockFile = Path.Combine(executableDir, "cache", "editor_cache", version, ".build_lock");
                string? lockDir = Path.GetDirectoryName(lockFile);
                if (!string.IsNullOrEmpty(lockDir) && !Directory.Exists(lockDir))
                {
                    Directory.CreateDirectory(lockDir);
                }

                // No lock file: this process writes its own ID and becomes the first instance.
                if (!File.Exists(lockFile))
                {
                    File.WriteAllText(lockFile, Process.GetCurrentProcess().Id.ToString());
                    Debug.WriteLine($"✓ First instance detected: {_instanceId}");
                    return true;
                }

                string lockContent = File.ReadAllText(lockFile);
                // The file must hold a decimal process ID; text that does not parse makes the
                // caller a secondary instance.
                if (int.TryParse(lockContent, out int ownerProcessId))
                {
                    try
                    {
                        // A running owner keeps this call secondary, and that owner can be this
                        // same process after an earlier call that returned true.
                        Process.GetProcessById(ownerProcessId);
                        Debug.WriteLine($"⚡ Secondary instance: {_instanceId} (first: instance_{ownerProcessId})");
                        return false;
                    }
                    catch (ArgumentException)
                    {
                        // Owner process is gone - reclaim the lock
                        File.WriteAllText(lockFile, Process.GetCurrentProcess().Id.ToString());
                        Debug.WriteLine($"✓ First instance (reclaimed): {_instanceId}");
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                // Any I/O error also answers false, so on failure the caller acts as a secondary
                // instance.
                Debug.WriteLine($"⚠️ Error checking first instance: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Release the first-instance lock file if it is owned by this process.
        /// </summary>
        public void ReleaseFirstInstanceLock(string dataPath)
        {
            // Deletes the lock only when its content parses to this process's ID, so a lock
            // reclaimed by another instance survives this call.
            try
            {
                string version = GetVersionFromPath(dataPath);
                string executableDir = AppDomain.CurrentDomain.BaseDirectory;
                string lockFile = Path.Combine(executableDir, "cache", "editor_cache", version, ".build_lock");
                if (File.Exists(lockFile))
                {
                    string lockContent = File.ReadAllText(lockFile);
                    if (int.TryParse(lockContent, out int ownerProcessId))
                    {
                        if (ownerProcessId == Process.GetCurrentProcess().Id)
                        {
                            File.Delete(lockFile);
                            Debug.WriteLine($"✓ Released first instance lock: {_instanceId}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"⚠️ Error releasing lock: {ex.Message}");
            }
        }

        /// <summary>
        /// Get cache statistics from SQLite (DB size). dataPath optional for backward compat.
        /// </summary>
        public (int tableCount, int recordCount, long cacheSize) GetCacheStats(string? dataPath = null)
        {
            try
            {
                // Without a data path no cache folder can be located, so zeros are returned.
                if (dataPath == null)
                    return (0, 0, 0);
                string dbPath = GetVersionCacheDbPath(dataPath);
                // Checked before opening, since OpenVersionCacheDb would create an empty database
                // and its folder.
                if (!File.Exists(dbPath))
                    return (0, 0, 0);
                // The size is the main file plus the -wal file when present; no other companion
                // file is counted.
                long cacheSize = new FileInfo(dbPath).Length;
                if (File.Exists(dbPath + "-wal"))
                    cacheSize += new FileInfo(dbPath + "-wal").Length;
                using (var conn = OpenVersionCacheDb(dataPath))
                using (var cmd = conn.CreateCommand())
                {
                    // One query gives both counts: distinct table IDs and total rows across all
                    // tables in this instance's database.
                    cmd.CommandText = "SELECT COUNT(DISTINCT table_id), COUNT(*) FROM records;";
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            int tableCount = reader.GetInt32(0);
                            int recordCount = reader.GetInt32(1);
                            return (tableCount, recordCount, cacheSize);
                        }
                        return (0, 0, cacheSize);
                    }
                }
            }
            catch
            {
                // Any failure collapses to all zeros, dropping the size already measured as well.
                return (0, 0, 0);
            }
        }

        /// <summary>
        /// Update a single record in cache (SQLite upsert)
        /// </summary>
        public void UpdateRecordInCache(ElementTable table, Dictionary<string, object> row, string dataPath)
        {
            try
            {
                // A row with no ID or a null ID is skipped silently, since the ID is half of the
                // primary key.
                if (!row.TryGetValue("ID", out object? idObj) || idObj == null)
                    return;
                int recordId = ConvertToRecordId(idObj);
                // The stored JSON is read back through ConvertJsonElements, so value types can
                // come back narrower, such as long to int. Writing here does not mark the record
                // dirty; MarkRecordDirty is a separate call.
                string json = JsonSerializer.Serialize(row, _jsonWriteOptions);
                using (var conn = OpenVersionCacheDb(dataPath))
                using (var cmd = conn.CreateCommand())
                {
                    // Upsert: a new (table, record) pair is inserted, and an existing one has only
                    // its data replaced.
                    cmd.CommandText = @"
INSERT INTO records(table_id, record_id, data) VALUES($tableId, $recordId, $data)
ON CONFLICT(table_id, record_id) DO UPDATE SET data = excluded.data;";
                    cmd.Parameters.AddWithValue("$tableId", table.Id);
                    cmd.Parameters.AddWithValue("$recordId", recordId);
                    cmd.Parameters.AddWithValue("$data", json);
                    cmd.ExecuteNonQuery();
                    Debug.WriteLine($"✓ Updated record {recordId} in SQLite cache for table {table.Id}");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error updating SQLite cache: {ex.Message}");
            }
        }

        /// <summary>
        /// Delete a record from cache (when deleting from table). dataPath required for SQLite.
        /// </summary>
        public void DeleteRecordFromCache(int tableId, int recordId, string dataPath)
        {
            try
            {
                // Opening the connection creates an empty database if none exists, so deleting
                // from a missing cache leaves an empty one behind.
                using (var conn = OpenVersionCacheDb(dataPath))
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM records WHERE table_id = $tableId AND record_id = $recordId;";
                    cmd.Parameters.AddWithValue("$tableId", tableId);
                    cmd.Parameters.AddWithValue("$recordId", recordId);
                    // rows is 0 when the pair was not cached, and that case is not logged.
                    int rows = cmd.ExecuteNonQuery();
                    if (rows > 0)
                    {
                        Debug.WriteLine($"✓ Deleted record {recordId} in SQLite cache for table {tableId}");
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error deleting from SQLite cache: {ex.Message}");
            }
        }

        /// <summary>
        /// Batch update multiple records in a single transaction (faster than loop for many rows).
        /// </summary>
        public void UpdateRecordsInCacheBatch(int tableId, IEnumerable<Dictionary<string, object>> rows, string dataPath)
        {
            try
            {
                // One transaction and one command serve all rows, with only the parameter values
                // changing per row. If any row throws, the transaction is disposed without Commit
                // and none of the batch is stored.
                using (var conn = OpenVersionCacheDb(dataPath))
                using (var trans = conn.BeginTransaction())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = trans;
                    cmd.CommandText = @"
INSERT INTO records(table_id, record_id, data) VALUES($tableId, $recordId, $data)
ON CONFLICT(table_id, record_id) DO UPDATE SET data = excluded.data;";
                    var tableIdParam = cmd.Parameters.Add("$tableId", SqliteType.Integer);
                    var recordIdParam = cmd.Parameters.Add("$recordId", SqliteType.Integer);
                    var dataParam = cmd.Parameters.Add("$data", SqliteType.Text);
                    int count = 0;
                    foreach (var row in rows)
                    {
                        // Rows without an ID are skipped and not counted.
                        if (!row.TryGetValue("ID", out object? idObj) || idObj == null)
                            continue;
                        tableIdParam.Value = tableId;
                        recordIdParam.Value = ConvertToRecordId(idObj);
                        dataParam.Value = JsonSerializer.Serialize(row, _jsonWriteOptions);
                        cmd.ExecuteNonQuery();
                        count++;
                    }
                    trans.Commit();
                    Debug.WriteLine($"✓ Batch updated {count} records in SQLite cache for table {tableId}");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error batch updating SQLite cache: {ex.Message}");
            }
        }

        /// <summary>
        /// Delete a record from SQLite cache (legacy overload with table)
        /// </summary>
        public void DeleteRecordFromCache(ElementTable table, int recordId, string dataPath)
        {
            // Same delete as the overload that takes an ID, keyed here by table.Id.
            try
            {
                using (var conn = OpenVersionCacheDb(dataPath))
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM records WHERE table_id = $tableId AND record_id = $recordId;";
                    cmd.Parameters.AddWithValue("$tableId", table.Id);
                    cmd.Parameters.AddWithValue("$recordId", recordId);
                    int rows = cmd.ExecuteNonQuery();
                    if (rows > 0) Debug.WriteLine($"✓ Deleted record {recordId} from SQLite cache for table {table.Id}");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error deleting from SQLite cache: {ex.Message}");
            }
        }

        /// <summary>
        /// Add new record to SQLite cache (legacy overload with table)
        /// </summary>
        public void AddRecordToCache(ElementTable table, Dictionary<string, object> row, string dataPath)
        {
            // Adding and updating are the same upsert, so adding an ID already cached replaces its
            // row.
            UpdateRecordInCache(table, row, dataPath);
        }

        /// <summary>
        /// Invalidate cache for specific table (SQLite: delete all records for table_id)
        /// </summary>
        public void InvalidateTableCache(ElementTable table, string dataPath)
        {
            try
            {
                string dbPath = GetVersionCacheDbPath(dataPath);
                // Returns early without creating a database when none exists. Otherwise every
                // cached row of the table goes, dirty or not, while the dirty map keeps their IDs,
                // so LoadDirtyRecordsFromCache later finds nothing for them.
                if (!File.Exists(dbPath)) return;
                using (var conn = OpenVersionCacheDb(dataPath))
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM records WHERE table_id = $tableId;";
                    cmd.Parameters.AddWithValue("$tableId", table.Id);
                    int rows = cmd.ExecuteNonQuery();
                    Debug.WriteLine($"✓ Invalidated SQLite cache for table {table.Id} ({rows} records)");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error invalidating SQLite cache: {ex.Message}");
            }
        }

        /// <summary>
        /// Invalidate entire version cache (when structure changes)
        /// </summary>
        public void InvalidateVersionCache(string dataPath)
        {
            // Removes the same folder as ClearCache with a path: this instance's database, hash
            // map and metadata for the version. The dirty map is left as it is.
            try
            {
                // GetVersionCachePath is where the caches are actually stored.
                string cachePath = GetVersionCachePath(dataPath);
                
                if (Directory.Exists(cachePath))
                {
                    Directory.Delete(cachePath, true);
                    // The version in the log is read again from the data file, not from the
                    // deleted folder.
                    Debug.WriteLine($"✓ Invalidated version cache for {GetVersionFromPath(dataPath)}");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error invalidating version cache: {ex.Message}");
            }
        }

        /// <summary>
        /// Check if data file has been modified externally
        /// </summary>
        public bool HasExternalChanges(string dataPath)
        {
            // Runs the same comparison as IsCacheValid with the answer inverted, except that every
            // failure, including a null or missing map, answers true.
            try
            {
                string md5CachePath = GetMD5CachePath(dataPath);
                if (!File.Exists(md5CachePath)) return true;

                string json = File.ReadAllText(md5CachePath);
                var cachedMD5 = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                var currentMD5 = CalculateDataFilesMD5(dataPath);

                if (cachedMD5 == null || cachedMD5.Count != currentMD5.Count)
                    return true;

                foreach (var kvp in currentMD5)
                {
                    if (!cachedMD5.TryGetValue(kvp.Key, out var cachedValue) || cachedValue != kvp.Value)
                        return true;
                }

                return false;
            }
            catch
            {
                return true; // Assume changes if error
            }
        }

        /// <summary>
        /// Sync cache with data file - update cache with latest data from .data file
        /// This ensures version cache is always up-to-date
        /// </summary>
        public void SyncCacheWithDataFile(string dataPath, List<ElementTable> loadedTables, Action<string>? logCallback = null)
        {
            // Writes every loaded row into the cache in one transaction and then records the
            // current file hashes, so afterwards IsCacheValid holds until the .data files change.
            Stopwatch watch = Stopwatch.StartNew();
            logCallback?.Invoke("🔄 Syncing cache with data file...");

            try
            {
                int tableCount = 0;
                int recordCount = 0;
                using (var conn = OpenVersionCacheDb(dataPath))
                using (var trans = conn.BeginTransaction())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = trans;
                    cmd.CommandText = @"
INSERT INTO records(table_id, record_id, data) VALUES($tableId, $recordId, $data)
ON CONFLICT(table_id, record_id) DO UPDATE SET data = excluded.data;";
                    var tableIdParam = cmd.Parameters.Add("$tableId", SqliteType.Integer);
                    var recordIdParam = cmd.Parameters.Add("$recordId", SqliteType.Integer);
                    var dataParam = cmd.Parameters.Add("$data", SqliteType.Text);
                    foreach (var table in loadedTables)
                    {
                        // Tables with no rows are skipped and keep their cached rows. Rows are
                        // only upserted, never deleted, so cached IDs missing from memory stay in
                        // the database.
                        if (table.Rows == null || table.Rows.Count == 0)
                            continue;
                        foreach (var row in table.Rows)
                        {
                            if (!row.TryGetValue("ID", out object? idObj) || idObj == null)
                                continue;
                            // An ID that Convert.ToInt32 cannot convert throws, which leaves the
                            // transaction uncommitted and skips the hash write.
                            int recordId = Convert.ToInt32(idObj);
                            // Dirty records are skipped because their cached copy holds unsaved
                            // edits that the in-memory row may lack; overwriting it would lose
                            // them before SaveDirtyRecordsToDataFile copies them back.
                            if (IsRecordDirty(table.Id, recordId))
                                continue;
                            tableIdParam.Value = table.Id;
                            recordIdParam.Value = recordId;
                            dataParam.Value = JsonSerializer.Serialize(row, _jsonWriteOptions);
                            cmd.ExecuteNonQuery();
                            recordCount++;
                        }
                        tableCount++;
                        // The logged count is the table's full row count, including rows skipped
                        // as dirty or without an ID.
                        logCallback?.Invoke($"  ✓ Synced table {table.Id} ({table.Rows.Count} records)");
                    }
                    trans.Commit();
                    // Hashes are taken only after Commit, so if the transaction throws, no new map
                    // is written.
                    var currentMD5 = CalculateDataFilesMD5(dataPath);
                    SaveMD5Cache(currentMD5, dataPath);
                    watch.Stop();
                    logCallback?.Invoke($"✅ Sync complete: {tableCount} tables, {recordCount} records");
                }
            }
            catch (Exception ex)
            {
                logCallback?.Invoke($"❌ Sync error: {ex.Message}");
            }
        }

        /// <summary>
        /// Save dirty records from cache to data file.
        /// Syncs dirty records from cache into memory, then writes the entire data file.
        /// </summary>
        public bool SaveDirtyRecordsToDataFile(string dataPath, List<ElementTable> tables, Action<string>? logCallback = null)
        {
            Stopwatch watch = Stopwatch.StartNew();
            logCallback?.Invoke("💾 Saving changes...");

            // The count is taken before any work. The same dirty map is then handed to the
            // patcher, walked to refresh the cache, and cleared only after the written file is
            // verified.
            int dirtyCount = GetDirtyRecordCount();

            // Check for table structure changes
            var tablesWithStructureChanges = tables.Where(t =>
                t.IsDataLoaded &&
                (t.HasRowCountChanged || t.HasStructureChange))
                .ToList();

            // Trace what is about to be saved
            System.Diagnostics.Debug.WriteLine($"\\n===== SAVE OPERATION DEBUG =====");
            System.Diagnostics.Debug.WriteLine($"Dirty record count: {dirtyCount}");
            System.Diagnostics.Debug.WriteLine($"Tables with structure changes: {tablesWithStructureChanges.Count}");
            
            if (dirtyCount > 0)
            {
                System.Diagnostics.Debug.WriteLine($"Dirty records by table:");
                foreach (var kvp in _dirtyRecords)
                {
                    System.Diagnostics.Debug.WriteLine($"  Table {kvp.Key}: {kvp.Value.Count} dirty records");
                }
            }
            
            if (tablesWithStructureChanges.Any())
            {
                System.Diagnostics.Debug.WriteLine($"Structure changes:");
                foreach (var t in tablesWithStructureChanges)
                {
                    System.Diagnostics.Debug.WriteLine($"  Table {t.Id} ({t.Name}): Original={t.OriginalRowCount}, Current={t.Rows.Count}");
                }
            }
            System.Diagnostics.Debug.WriteLine($"================================\\n");

            // With nothing dirty and no table whose row count or structure changed, nothing is
            // written, not even metadata, and the call still reports success.
            if (dirtyCount == 0 && !tablesWithStructureChanges.Any())
            {
                logCallback?.Invoke("ℹ️ No changes to save");
                System.Diagnostics.Debug.WriteLine($"✓ No changes detected - skipping save");
                return true; // No changes to save is still a success
            }

            if (dirtyCount > 0)
            {
                logCallback?.Invoke($"  📝 Saving {dirtyCount} modified records...");
            }

            if (tablesWithStructureChanges.Any())
            {
                logCallback?.Invoke($"  ⚠️ Saving {tablesWithStructureChanges.Count} table(s) with structure changes...");
                foreach (var table in tablesWithStructureChanges)
                {
                    logCallback?.Invoke($"    - Table {table.Id} ({table.Name}): {table.OriginalRowCount} -> {table.Rows.Count} rows");
                }
            }

            try
            {
                // Sync cache to memory before saving
                if (dirtyCount > 0)
                {
                    logCallback?.Invoke("  🔄 Syncing cache to memory...");
                    // Dirty edits live in the cache database; they are copied onto the in-memory
                    // rows first because the patcher is given these tables to write.
                    SyncCacheToMemory(tables, dataPath);
                }

                // Save to data file (full-file write pipeline)
                ElementDataPatcher patcher = new ElementDataPatcher();

                // Pass dirty records info to allow cache-first record source selection
                patcher.SetDirtyRecords(_dirtyRecords);

                // A path with no directory part fails here without a log message, after the cache
                // has already been copied into memory.
                string? dataDir = Path.GetDirectoryName(dataPath);
                if (string.IsNullOrEmpty(dataDir))
                {
                    return false;
                }

                // dataPath is passed as both arguments, so the file is written in place; the
                // returned length is checked against the file on disk below.
                long fileSize = patcher.SaveData(tables, dataPath, dataPath);
                
                // Verify the written file exists and has the expected size
                var fileInfo = new FileInfo(dataPath);
                if (!fileInfo.Exists)
                {
                    logCallback?.Invoke($"❌ Save verification failed: File does not exist");
                    return false;
                }
                // A size mismatch fails the save while the dirty flags stay set, so a later save
                // covers the same records again.
                if (fileInfo.Length != fileSize)
                {
                    logCallback?.Invoke($"❌ Save verification failed: Size mismatch (Expected: {fileSize}, Actual: {fileInfo.Length})");
                    return false;
                }
                
                // The rows just written hold the bytes the save wrote (_RawData); their cached
                // copies take them too, so a row refilled from the cache starts later saves from
                // them, not from the bytes read at load.
                foreach (var (tableId, ids) in _dirtyRecords)
                {
                    // A dirty table missing from tables yields null and is skipped. This must run
                    // before the dirty flags are cleared, since it walks that same map to pick the
                    // rows.
                    var savedRows = tables.FirstOrDefault(t => t.Id == tableId)?.Rows
                        .Where(r => r.TryGetValue("ID", out var id) && id != null && ids.Contains(ConvertToRecordId(id)));
                    if (savedRows != null) UpdateRecordsInCacheBatch(tableId, savedRows, dataPath);
                }

                // Save successful - clear all dirty flags
                ClearDirtyFlags();
                
                // Reset tracking state after successful save
                // This allows subsequent saves to work correctly
                foreach (var table in tables.Where(t => t.IsDataLoaded))
                {
                    // The current row count becomes the new baseline and HasStructureChange is
                    // reset, so the next save does not treat these tables as changed again.
                    table.MarkOriginalRowCount();
                    table.HasStructureChange = false;
                }
                System.Diagnostics.Debug.WriteLine($"✓ Reset row count and structure-change flags after successful save");

                // Update metadata to reflect new structure - no full reload needed
                if (tablesWithStructureChanges.Any())
                {
                    // Both branches call UpdateMetadataAfterSave; only the log messages differ.
                    System.Diagnostics.Debug.WriteLine($"\\n⚡ Structure changes detected - updating metadata...");
                    logCallback?.Invoke("  ⚡ Updating cache metadata...");
                    
                    // Update metadata to reflect new row counts
                    UpdateMetadataAfterSave(tables, dataPath);
                    
                    logCallback?.Invoke("  ✅ Cache metadata updated - NO RELOAD NEEDED!");
                }
                else
                {
                    // Even without structure changes, update metadata with current row count
                    UpdateMetadataAfterSave(tables, dataPath);
                }

                watch.Stop();
                // Builds the summary text: 3 dirty records and 1 structure change give "3 modified
                // records + 1 structure change(s)".
                string saveInfo = dirtyCount > 0 ? $"{dirtyCount} modified records" : "";
                if (tablesWithStructureChanges.Any())
                {
                    if (!string.IsNullOrEmpty(saveInfo)) saveInfo += " + ";
                    saveInfo += $"{tablesWithStructureChanges.Count} structure change(s)";
                }

                logCallback?.Invoke($"✅ Saved {saveInfo} ({fileSize:N0} bytes) in {watch.ElapsedMilliseconds}ms");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the patcher, leaves the dirty flags set, so
                // the edits remain in the cache for another attempt.
                watch.Stop();
                logCallback?.Invoke($"❌ Save error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Get path to metadata file for a specific version
        /// </summary>
        private string GetMetadataPath(string dataPath)
        {
            // metadata.json sits in the same instance folder as the database, so clearing or
            // invalidating that folder removes it too.
            string versionPath = GetVersionCachePath(dataPath);
            return Path.Combine(versionPath, "metadata.json");
        }

        /// <summary>
        /// Load cache metadata from disk
        /// Returns null if no metadata exists (first load of this version)
        /// </summary>
        public CacheMetadata? LoadCacheMetadata(string dataPath)
        {
            try
            {
                string metadataPath = GetMetadataPath(dataPath);
                
                // A missing file returns null, and UpdateMetadataAfterSave then starts a new
                // metadata object.
                if (!File.Exists(metadataPath))
                {
                    Debug.WriteLine($"⚠️ Metadata file not found");
                    return null;
                }

                string json = File.ReadAllText(metadataPath);
                // A file holding the JSON literal null also yields null here.
                var metadata = JsonSerializer.Deserialize<CacheMetadata>(json);
                Debug.WriteLine($"✓ Loaded cache metadata: {metadata?.Tables.Count ?? 0} tables");
                return metadata;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"❌ Error loading metadata: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Save cache metadata to disk
        /// </summary>
        public void SaveCacheMetadata(CacheMetadata metadata, string dataPath)
        {
            try
            {
                string metadataPath = GetMetadataPath(dataPath);
                string? dir = Path.GetDirectoryName(metadataPath);

                // Ensure cache directory exists before writing
                // Only created when actually needed (lazy initialization)
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // LastUpdated is set on the caller's object before writing, so the time
                // BuildMetadataFromTables stored is replaced by the save time.
                metadata.LastUpdated = DateTime.Now;
                
                var options = new JsonSerializerOptions 
                { 
                    WriteIndented = true,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };
                string json = JsonSerializer.Serialize(metadata, options);
                File.WriteAllText(metadataPath, json);
                
                Debug.WriteLine($"✓ Saved cache metadata: {metadata.Tables.Count} tables");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"❌ Error saving metadata: {ex.Message}");
            }
        }

        /// <summary>
        /// Build cache metadata from current loaded tables
        /// </summary>
        public CacheMetadata BuildMetadataFromTables(List<ElementTable> tables, string dataPath)
        {
            // Builds metadata from scratch without writing it. Tables with null Rows are recorded
            // with RowCount 0, and StructureChanged mirrors HasRowCountChanged only, not
            // HasStructureChange.
            var metadata = new CacheMetadata
            {
                Version = GetVersionFromPath(dataPath),
                LastUpdated = DateTime.Now
            };

            foreach (var table in tables)
            {
                // A table ID repeated in the list overwrites its earlier entry.
                metadata.Tables[table.Id] = new TableMetadata
                {
                    Id = table.Id,
                    Name = table.Name,
                    DataOffset = table.DataOffset,
                    RowCount = table.Rows?.Count ?? 0,
                    RowSize = table.ActualTypeSize,
                    OriginalRowCount = table.OriginalRowCount,
                    StructureChanged = table.HasRowCountChanged
                };
            }

            Debug.WriteLine($"✓ Built metadata for {metadata.Tables.Count} tables");
            return metadata;
        }

        /// <summary>
        /// Update metadata after saving to include new structure
        /// </summary>
        public void UpdateMetadataAfterSave(List<ElementTable> tables, string dataPath)
        {
            try
            {
                // Starts from the stored metadata, so entries for tables absent from this list are
                // kept, while each listed table's entry is replaced whole.
                var metadata = LoadCacheMetadata(dataPath) ?? new CacheMetadata { Version = GetVersionFromPath(dataPath) };
                
                // Update with new row counts after save
                foreach (var table in tables)
                {
                    // Row count and OriginalRowCount both take the current count: a table that
                    // went from 10 rows to 12 is written with RowCount 12 and OriginalRowCount 12.
                    metadata.Tables[table.Id] = new TableMetadata
                    {
                        Id = table.Id,
                        Name = table.Name,
                        DataOffset = table.DataOffset,
                        RowCount = table.Rows?.Count ?? 0,
                        RowSize = table.ActualTypeSize,
                        OriginalRowCount = table.Rows?.Count ?? 0,  // the saved count is the new original
                        StructureChanged = false  // the save wrote the new structure
                    };
                }

                SaveCacheMetadata(metadata, dataPath);
                Debug.WriteLine($"✓ Updated metadata after save");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"❌ Error updating metadata: {ex.Message}");
            }
        }

        /// <summary>
        /// Load a SINGLE record from cache by recordId (single SQLite lookup by primary key)
        /// </summary>
        public Dictionary<string, object>? LoadRecordFromCache(int tableId, int recordId, string dataPath)
        {
            // Query SQLite for a single record
            try
            {
                // Returns null without creating a database when the file is absent; a stored row
                // whose JSON is the literal null also gives null.
                string dbPath = GetVersionCacheDbPath(dataPath);
                if (!File.Exists(dbPath)) return null;
                using (var conn = OpenVersionCacheDb(dataPath))
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT data FROM records WHERE table_id = $tableId AND record_id = $recordId LIMIT 1;";
                    cmd.Parameters.AddWithValue("$tableId", tableId);
                    cmd.Parameters.AddWithValue("$recordId", recordId);
                    object? dataObj = cmd.ExecuteScalar();
                    if (dataObj is string json)
                    {
                        var row = JsonSerializer.Deserialize<Dictionary<string, object>>(json);
                        if (row != null) return ConvertJsonElements(row);
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"❌ Error loading record {recordId} from SQLite cache: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Load all records for a table from SQLite cache ("SELECT data FROM records WHERE table_id = ?").
        /// </summary>
        public List<Dictionary<string, object>> LoadAllRecordsFromCache(int tableId, string dataPath)
        {
            // Returns an empty list for a missing database; if reading fails partway, the rows
            // read so far are returned.
            var rows = new List<Dictionary<string, object>>();
            try
            {
                string dbPath = GetVersionCacheDbPath(dataPath);
                if (!File.Exists(dbPath)) return rows;
                using (var conn = OpenVersionCacheDb(dataPath))
                using (var cmd = conn.CreateCommand())
                {
                    // No ORDER BY is applied, so the rows come back in whatever order SQLite
                    // yields, not necessarily by record ID.
                    cmd.CommandText = "SELECT data FROM records WHERE table_id = $tableId;";
                    cmd.Parameters.AddWithValue("$tableId", tableId);
                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        string json = reader.GetString(0);
                        var row = JsonSerializer.Deserialize<Dictionary<string, object>>(json);
                        if (row != null)
                        {
                            rows.Add(ConvertJsonElements(row));
                        }
                    }
                }
                Debug.WriteLine($"✓ Loaded {rows.Count} records from SQLite cache for table {tableId}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"❌ Error loading records from SQLite cache for table {tableId}: {ex.Message}");
            }
            return rows;
        }

        /// <summary>
        /// Load ONLY the dirty records from cache
        /// Much faster than loading all records for a table
        /// </summary>
        public List<Dictionary<string, object>> LoadDirtyRecordsFromCache(int tableId, string dataPath)
        {
            var dirtyRecords = new List<Dictionary<string, object>>();

            // A table with no dirty set returns an empty list without touching the database.
            if (!_dirtyRecords.TryGetValue(tableId, out var dirtySet))
            {
                return dirtyRecords;
            }

            // Load each dirty record from cache
            foreach (int recordId in dirtySet)
            {
                // Each dirty ID opens its own connection through LoadRecordFromCache; an ID no
                // longer cached, such as one just removed as an orphan, is left out.
                var record = LoadRecordFromCache(tableId, recordId, dataPath);
                if (record != null)
                {
                    dirtyRecords.Add(record);
                }
            }

            Debug.WriteLine($"✓ Loaded {dirtyRecords.Count} dirty records from cache for table {tableId}");
            return dirtyRecords;
        }

        /// <summary>
        /// Synchronize cache with in-memory tables (for dirty records only)
        /// Updates existing records in tables from cache, and removes orphaned cache records
        /// </summary>
        public void SyncCacheToMemory(List<ElementTable> tables, string dataPath)
        {
            // For each table with dirty records: make sure its rows are in memory, drop cached
            // rows whose IDs memory no longer holds, then copy each dirty record's cached values
            // onto the matching in-memory row. Errors while dropping orphans are logged per table;
            // other errors end the loop for all remaining tables. Nothing is rethrown.
            try
            {
                int syncedCount = 0;
                int removedOrphanedCount = 0;
                
                foreach (int tableId in _dirtyRecords.Keys.ToList())
                {
                    var table = tables.FirstOrDefault(t => t.Id == tableId);
                    if (table == null)
                    {
                        Debug.WriteLine($"⚠️ Table {tableId} not found in memory");
                        continue;
                    }

                    // Load the table's data if it's not already loaded
                    // This ensures ALL dirty records get synced, not just ones in the current view
                    if (!table.IsDataLoaded || table.Rows == null || table.Rows.Count == 0)
                    {
                        Debug.WriteLine($"📋 Table {tableId} ({table.Name}) not loaded in memory - loading from cache for save...");
                        // A table with no rows in memory is filled from the cache, replacing its
                        // Rows; if the cache holds none, the table is skipped and its dirty edits
                        // are not applied.
                        bool loaded = LoadTableFromCache(table, dataPath);
                        if (!loaded)
                        {
                            Debug.WriteLine($"⚠️ Failed to load table {tableId} from cache - dirty records may be lost!");
                            continue;  // Skip this table, but don't fail the entire save
                        }
                        Debug.WriteLine($"✓ Loaded table {tableId} from cache: {table.Rows.Count} rows");
                    }

                    Debug.WriteLine($"📋 Syncing table {tableId} ({table.Name}): {table.Rows.Count} rows in memory");

                    try
                    {
                        string dbPath = GetVersionCacheDbPath(dataPath);
                        if (File.Exists(dbPath))
                        {
                            // Remove orphaned cache records (exist in cache but not in memory)
                            var memoryIds = new HashSet<int>();
                            // Memory holding IDs {1, 2} and the cache {1, 2, 7} makes 7 an orphan
                            // and deletes it; if 7 is also dirty, LoadDirtyRecordsFromCache then
                            // finds nothing for it.
                            foreach (var row in table.Rows)
                            {
                                if (row.TryGetValue("ID", out var idObj) && idObj != null)
                                    memoryIds.Add(ConvertToRecordId(idObj));
                            }

                            using (var conn = OpenVersionCacheDb(dataPath))
                            {
                                var cacheIds = new List<int>();
                                using (var cmd = conn.CreateCommand())
                                {
                                    cmd.CommandText = "SELECT record_id FROM records WHERE table_id = $tableId;";
                                    cmd.Parameters.AddWithValue("$tableId", tableId);
                                    using (var reader = cmd.ExecuteReader())
                                    {
                                        while (reader.Read())
                                        {
                                            int cacheId = reader.GetInt32(0);
                                            if (!memoryIds.Contains(cacheId))
                                                cacheIds.Add(cacheId);
                                        }
                                    }
                                }
                                if (cacheIds.Count > 0)
                                {
                                    using (var cmd = conn.CreateCommand())
                                    {
                                        // The IN list is built by joining int IDs read back from
                                        // the database: {7, 9} gives "IN (7,9)", so all orphans of
                                        // the table go in one statement.
                                        cmd.CommandText = $"DELETE FROM records WHERE table_id = $tableId AND record_id IN ({string.Join(",", cacheIds)});";
                                        cmd.Parameters.AddWithValue("$tableId", tableId);
                                        cmd.ExecuteNonQuery();
                                        removedOrphanedCount += cacheIds.Count;
                                        Debug.WriteLine($"   🗑️ Removed {cacheIds.Count} orphaned records from SQLite cache");
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"   ❌ Error cleaning orphaned cache records: {ex.Message}");
                    }
                    
                    var cachedRecords = LoadDirtyRecordsFromCache(tableId, dataPath);
                    Debug.WriteLine($"   💾 Loaded {cachedRecords.Count} dirty records from cache");
                    
                    // Update only dirty records from cache into memory objects
                    foreach (var cachedRow in cachedRecords)
                    {
                        int recordId;
                        if (!cachedRow.TryGetValue("ID", out var idObj) || idObj == null)
                        {
                            Debug.WriteLine($"   ⚠️ Skipped cache record without ID");
                            continue;
                        }
                        recordId = ConvertToRecordId(idObj);
                        {
                            // Find matching record in table
                            var tableRow = table.Rows.FirstOrDefault(r =>
                            {
                                // Rows are matched by ID through ConvertToRecordId, so an int ID
                                // in memory matches a long ID from the cache; each lookup scans
                                // the rows in order.
                                if (r.TryGetValue("ID", out var rid) && rid != null)
                                    return ConvertToRecordId(rid) == recordId;
                                return false;
                            });

                            if (tableRow != null)
                            {
                                // Update with cache data
                                foreach (var kvp in cachedRow)
                                {
                                    // Every cached key is written onto the row, adding keys it
                                    // lacked, while keys found only on the in-memory row are kept.
                                    tableRow[kvp.Key] = kvp.Value;
                                }

                                // If the name replacement patch is active, restore the patched name
                                try
                                {
                                    // When the main window's view model has the name-replacement
                                    // patch on, Name is taken from its item cache instead of the
                                    // cached row; any error here is swallowed and the sync
                                    // continues.
                                    var mainWindow = System.Windows.Application.Current?.MainWindow as MainWindow;
                                    var viewModel = mainWindow?.DataContext as DalsaLix.ViewModels.MainViewModel;
                                    if (viewModel?.IsReplaceNamePatchActive == true)
                                    {
                                        var itemEntry = viewModel.ItemCacheManager.GetItemFromTable(recordId, tableId, dataPath);
                                        if (itemEntry != null && tableRow.ContainsKey("Name"))
                                        {
                                            tableRow["Name"] = itemEntry.Name;
                                        }
                                    }
                                }
                                catch { }

                                syncedCount++;
                                Debug.WriteLine($"   ✓ Updated record {recordId} from cache");
                            }
                            else
                            {
                                // A dirty record that is cached but absent from memory is not
                                // added to the rows; it is only logged.
                                Debug.WriteLine($"   ⚠️ DUPLICATE PREVENTED: Record {recordId} in cache but not found in memory");
                                Debug.WriteLine($"      This is normal for cloned records - they're already in table.Rows");
                            }
                        }
                    }
                }
                
                if (removedOrphanedCount > 0)
                {
                    Debug.WriteLine($"✓ Removed {removedOrphanedCount} orphaned cache records");
                }
                Debug.WriteLine($"✓ Synced {syncedCount} records from cache to memory");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"❌ Error syncing cache to memory: {ex.Message}");
            }
        }

        /// <summary>
        /// Used by every cache write: compact JSON, with relaxed escaping so non-ASCII strings are
        /// stored as-is. Being static, one instance serves all managers.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonWriteOptions = new JsonSerializerOptions
        {
            WriteIndented = false,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
    }
}
