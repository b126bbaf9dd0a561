/*
 * Stores editor item-cache entries in a SQLite database with one row per (table_id, item_id),
 * placed under the application's base directory in a folder chosen by a version string and the
 * instance id. Every public method recomputes the database path, which reads a version byte from
 * the data file or falls back to the newest version folder already in the cache. Each operation
 * opens its own connection through OpenConnection, which sets WAL journaling, creates the table
 * and index if absent and adds missing optional columns, so no method depends on the schema
 * already existing. LoadAll alone imports table_*.json files from the instance folder when no
 * database file exists yet. Most failures are written to debug output and swallowed, so callers
 * get empty results or null instead of exceptions; ResetStore has no such catch.
 */
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DalsaLix.Services;

/// <summary>
/// SQLite-backed cache store. Same semantics as <see cref="JsonItemCacheStore"/>;
/// one DB per instance keyed by (table_id, item_id).
/// </summary>
public sealed class SqliteItemCacheStore : IItemCacheStore
{
    private const string DatabaseFileName = "editor_cache.db";
    /// <summary>
    /// Last segment of the database folder path, so each instance id gets its own database file;
    /// CleanupCurrentInstance deletes that whole folder.
    /// </summary>
    private readonly string _instanceId;

    public SqliteItemCacheStore(string instanceId)
    {
        _instanceId = instanceId;
    }

    /// <summary>
    /// Returns every cached row across all tables, keyed by item_id only.
    /// </summary>
    public Dictionary<int, ItemCacheEntry> LoadAll(string dataPath)
    {
        var result = new Dictionary<int, ItemCacheEntry>();
        var dbPath = GetDatabasePath(dataPath);
        if (!File.Exists(dbPath))
        {
            // Migration is attempted only here and only when no database file exists; if it finds
            // legacy JSON files it creates the database, so the second existence check then
            // succeeds and the imported rows are read below.
            TryMigrateFromLegacyJson(dataPath, dbPath);
            if (!File.Exists(dbPath))
            {
                Debug.WriteLine($"SQLite item cache not found at {dbPath}. Will be created on first build.");
                return result;
            }
        }

        try
        {
            using var connection = OpenConnection(dbPath);
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT table_id, item_id, name, table_name, icon_path_id, char_class_id FROM item_cache_entries;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var tableId = reader.GetInt32(0);
                var itemId = reader.GetInt32(1);
                var name = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                var tableName = reader.IsDBNull(3) ? string.Empty : reader.GetString(3);
                int? iconPathId = reader.IsDBNull(4) ? null : reader.GetInt32(4);
                int? charClassId = reader.IsDBNull(5) ? null : reader.GetInt32(5);
                // Because the key is item_id alone, two tables holding the same item_id collapse
                // into one entry, and the query has no ORDER BY, so the surviving row depends on
                // the order SQLite returns them.
                result[itemId] = new ItemCacheEntry
                {
                    ID = itemId,
                    Name = name,
                    TableId = tableId,
                    TableName = tableName,
                    IconPathId = iconPathId,
                    CharClassId = charClassId
                };
            }
        }
        catch (Exception ex)
        {
            // An error partway through keeps the rows already added, so the caller can receive a
            // partial dictionary rather than an empty one.
            Debug.WriteLine($"Error loading SQLite item cache: {ex.Message}");
        }

        return result;
    }

    /// <summary>
    /// Unlike LoadAll, never triggers migration: a missing database file simply yields an empty
    /// dictionary.
    /// </summary>
    public Dictionary<int, ItemCacheEntry> LoadTable(int tableId, string dataPath)
    {
        var result = new Dictionary<int, ItemCacheEntry>();
        var dbPath = GetDatabasePath(dataPath);
        if (!File.Exists(dbPath))
        {
            return result;
        }

        try
        {
            using var connection = OpenConnection(dbPath);
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT item_id, name, table_name, icon_path_id, char_class_id FROM item_cache_entries WHERE table_id = $tableId;";
            command.Parameters.AddWithValue("$tableId", tableId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var itemId = reader.GetInt32(0);
                var name = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                var tableName = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                int? iconPathId = reader.IsDBNull(3) ? null : reader.GetInt32(3);
                int? charClassId = reader.IsDBNull(4) ? null : reader.GetInt32(4);
                // TableId comes from the argument because the query already filters on it.
                result[itemId] = new ItemCacheEntry
                {
                    ID = itemId,
                    Name = name,
                    TableId = tableId,
                    TableName = tableName,
                    IconPathId = iconPathId,
                    CharClassId = charClassId
                };
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Error loading SQLite table cache {tableId}: {ex.Message}");
        }

        return result;
    }

    /// <summary>
    /// Replaces one table's rows: deletes every row with this table_id, then inserts each entry,
    /// all in one transaction, so a failure leaves the previous rows in place because disposing an
    /// uncommitted transaction rolls it back.
    /// </summary>
    public void SaveTable(int tableId, Dictionary<int, ItemCacheEntry> tableCache, string dataPath)
    {
        try
        {
            var dbPath = GetDatabasePath(dataPath);
            // SQLite can create the file but not its folder, so the instance folder is created
            // first.
            Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
            using var connection = OpenConnection(dbPath);
            using var transaction = connection.BeginTransaction();

            using (var deleteCommand = connection.CreateCommand())
            {
                deleteCommand.Transaction = transaction;
                deleteCommand.CommandText = "DELETE FROM item_cache_entries WHERE table_id = $tableId;";
                deleteCommand.Parameters.AddWithValue("$tableId", tableId);
                deleteCommand.ExecuteNonQuery();
            }

            // After the delete, the conflict branch fires only when two values in tableCache carry
            // the same ID; the later one in enumeration order wins. Dictionary keys are ignored
            // and item.ID is what gets stored.
            using var upsertCommand = connection.CreateCommand();
            upsertCommand.Transaction = transaction;
            upsertCommand.CommandText =
                @"
INSERT INTO item_cache_entries(table_id, item_id, name, table_name, icon_path_id, char_class_id)
VALUES($tableId, $itemId, $name, $tableName, $iconPathId, $charClassId)
ON CONFLICT(table_id, item_id) DO UPDATE SET
    name = excluded.name,
    table_name = excluded.table_name,
    icon_path_id = excluded.icon_path_id,
    char_class_id = excluded.char_class_id;";

            // Parameters are created once and re-bound for every row, so one command serves the
            // whole loop.
            var tableIdParameter = upsertCommand.Parameters.Add("$tableId", SqliteType.Integer);
            var itemIdParameter = upsertCommand.Parameters.Add("$itemId", SqliteType.Integer);
            var nameParameter = upsertCommand.Parameters.Add("$name", SqliteType.Text);
            var tableNameParameter = upsertCommand.Parameters.Add("$tableName", SqliteType.Text);
            var iconPathIdParameter = upsertCommand.Parameters.Add("$iconPathId", SqliteType.Integer);
            var charClassIdParameter = upsertCommand.Parameters.Add("$charClassId", SqliteType.Integer);

            foreach (var item in tableCache.Values)
            {
                // The tableId argument is written, not item.TableId, so an entry stored under the
                // wrong table is filed under this one.
                tableIdParameter.Value = tableId;
                itemIdParameter.Value = item.ID;
                // Null strings become empty because both text columns are declared NOT NULL.
                nameParameter.Value = item.Name ?? string.Empty;
                tableNameParameter.Value = item.TableName ?? string.Empty;
                // Absent values are written as DBNull so they read back as null in the load
                // methods.
                iconPathIdParameter.Value = item.IconPathId.HasValue ? (object)item.IconPathId.Value : DBNull.Value;
                charClassIdParameter.Value = item.CharClassId.HasValue ? (object)item.CharClassId.Value : DBNull.Value;
                upsertCommand.ExecuteNonQuery();
            }

            transaction.Commit();
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Error saving SQLite table cache {tableId}: {ex.Message}");
        }
    }

    /// <summary>
    /// Looks up one row by the full primary key; returns null when the database file is missing,
    /// the row is absent or the query fails.
    /// </summary>
    public ItemCacheEntry? TryGetItemFromTable(int itemId, int tableId, string dataPath)
    {
        var dbPath = GetDatabasePath(dataPath);
        if (!File.Exists(dbPath))
        {
            return null;
        }

        try
        {
            using var connection = OpenConnection(dbPath);
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT name, table_name, icon_path_id, char_class_id FROM item_cache_entries WHERE table_id = $tableId AND item_id = $itemId LIMIT 1;";
            command.Parameters.AddWithValue("$tableId", tableId);
            command.Parameters.AddWithValue("$itemId", itemId);
            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return null;
            }

            return new ItemCacheEntry
            {
                ID = itemId,
                TableId = tableId,
                Name = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                TableName = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                IconPathId = reader.IsDBNull(2) ? null : reader.GetInt32(2),
                CharClassId = reader.IsDBNull(3) ? null : reader.GetInt32(3)
            };
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[Cache] Error loading item from SQLite table {tableId}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Deletes the database together with the -wal and -shm files that WAL mode keeps beside it,
    /// then opens and disposes a connection so a fresh empty file with the schema exists. Delete
    /// errors are swallowed by TryDeleteFile, so a file that cannot be deleted keeps its rows.
    /// </summary>
    public void ResetStore(string dataPath)
    {
        var dbPath = GetDatabasePath(dataPath);
        var dbDirectory = Path.GetDirectoryName(dbPath)!;
        Directory.CreateDirectory(dbDirectory);
        TryDeleteFile(dbPath);
        TryDeleteFile(dbPath + "-wal");
        TryDeleteFile(dbPath + "-shm");

        using var _ = OpenConnection(dbPath);
    }

    /// <summary>
    /// Removes other instances' folders under the same version folder once they are at least 12
    /// hours old. Example: a folder last written 13 hours ago is deleted, one written 5 hours ago
    /// is kept.
    /// </summary>
    public void CleanupOldInstances(string dataPath, string currentInstanceId)
    {
        try
        {
            var version = GetVersionFromPath(dataPath);
            var appDir = AppDomain.CurrentDomain.BaseDirectory;
            var cacheRoot = Path.Combine(appDir, "cache", "editor_cache", version);
            if (!Directory.Exists(cacheRoot))
            {
                return;
            }

            // Only folders matching instance_* are considered; anything else in the version folder
            // stays.
            var directories = Directory.GetDirectories(cacheRoot, "instance_*");
            foreach (var directory in directories)
            {
                var name = Path.GetFileName(directory);
                // Compared with the argument rather than _instanceId, ignoring case.
                if (string.Equals(name, currentInstanceId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // This is the folder's own timestamp, not that of the files inside it.
                var lastWriteUtc = Directory.GetLastWriteTimeUtc(directory);
                if ((DateTime.UtcNow - lastWriteUtc).TotalHours < 12)
                {
                    continue;
                }

                Directory.Delete(directory, true);
                Debug.WriteLine($"Cleaned old SQLite item cache instance: {name}");
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine("Error during SQLite item cache instance cleanup: " + ex.Message);
        }
    }

    /// <summary>
    /// Deletes this instance's whole folder, database and any legacy JSON files included.
    /// </summary>
    public void CleanupCurrentInstance(string dataPath)
    {
        try
        {
            // Clears pooled connections so no idle connection opened by OpenConnection holds the
            // database file when the folder is deleted.
            SqliteConnection.ClearAllPools();
            // Forces a collection and waits so finalizers of unreferenced connection objects have
            // run before the delete.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            var dbPath = GetDatabasePath(dataPath);
            var instanceDir = Path.GetDirectoryName(dbPath)!;
            if (Directory.Exists(instanceDir))
            {
                // Brief pause before the recursive delete; if the delete still fails, the
                // exception is logged and the folder stays.
                Thread.Sleep(50);
                Directory.Delete(instanceDir, true);
                Debug.WriteLine($"Cleaned current SQLite item cache instance: {_instanceId}");
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine("Error cleaning current SQLite item cache instance: " + ex.Message);
        }
    }

    /// <summary>
    /// Opens a new connection on every call and prepares it; the caller owns and must dispose it.
    /// ReadWriteCreate mode creates a missing file here, which ResetStore and the migration rely
    /// on.
    /// </summary>
    private SqliteConnection OpenConnection(string dbPath)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        };

        var connection = new SqliteConnection(builder.ConnectionString);
        connection.Open();

        using (var walModeCommand = connection.CreateCommand())
        {
            // WAL mode is stored in the database file and is what produces the -wal and -shm files
            // that ResetStore removes.
            walModeCommand.CommandText = "PRAGMA journal_mode=WAL;";
            walModeCommand.ExecuteNonQuery();
        }

        using (var pragmaCommand = connection.CreateCommand())
        {
            // NORMAL syncs to disk less often per commit than SQLite's default FULL.
            pragmaCommand.CommandText = "PRAGMA synchronous=NORMAL;";
            pragmaCommand.ExecuteNonQuery();
        }

        using (var schemaCommand = connection.CreateCommand())
        {
            // The composite primary key is the conflict target used by both upserts; the extra
            // index covers item_id on its own.
            schemaCommand.CommandText =
                @"
CREATE TABLE IF NOT EXISTS item_cache_entries (
    table_id INTEGER NOT NULL,
    item_id INTEGER NOT NULL,
    name TEXT NOT NULL,
    table_name TEXT NOT NULL,
    icon_path_id INTEGER NULL,
    char_class_id INTEGER NULL,
    PRIMARY KEY (table_id, item_id)
);
CREATE INDEX IF NOT EXISTS idx_item_cache_item_id ON item_cache_entries(item_id);";
            schemaCommand.ExecuteNonQuery();
        }

        // CREATE TABLE IF NOT EXISTS leaves an existing table untouched, so columns an existing
        // table lacks are added here instead.
        EnsureIconPathIdColumn(connection);
        EnsureCharClassIdColumn(connection);
        return connection;
    }

    /// <summary>
    /// Reads table_info, whose column 1 holds column names, and adds icon_path_id as a nullable
    /// column when no name matches ignoring case; existing rows get NULL in it.
    /// </summary>
    private static void EnsureIconPathIdColumn(SqliteConnection connection)
    {
        var hasColumn = false;
        using (var pragmaCommand = connection.CreateCommand())
        {
            pragmaCommand.CommandText = "PRAGMA table_info(item_cache_entries);";
            using var reader = pragmaCommand.ExecuteReader();
            while (reader.Read())
            {
                if (!reader.IsDBNull(1) && string.Equals(reader.GetString(1), "icon_path_id", StringComparison.OrdinalIgnoreCase))
                {
                    hasColumn = true;
                    break;
                }
            }
        }

        if (hasColumn)
        {
            return;
        }

        using var alterCommand = connection.CreateCommand();
        alterCommand.CommandText = "ALTER TABLE item_cache_entries ADD COLUMN icon_path_id INTEGER NULL;";
        alterCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Same check as for icon_path_id, applied to char_class_id.
    /// </summary>
    private static void EnsureCharClassIdColumn(SqliteConnection connection)
    {
        var hasColumn = false;
        using (var pragmaCommand = connection.CreateCommand())
        {
            pragmaCommand.CommandText = "PRAGMA table_info(item_cache_entries);";
            using var reader = pragmaCommand.ExecuteReader();
            while (reader.Read())
            {
                if (!reader.IsDBNull(1) && string.Equals(reader.GetString(1), "char_class_id", StringComparison.OrdinalIgnoreCase))
                {
                    hasColumn = true;
                    break;
                }
            }
        }

        if (hasColumn)
        {
            return;
        }

        using var alterCommand = connection.CreateCommand();
        alterCommand.CommandText = "ALTER TABLE item_cache_entries ADD COLUMN char_class_id INTEGER NULL;";
        alterCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Builds base/cache/editor_cache/version/instanceId/editor_cache.db. Example: data version 5
    /// and instance id instance_a give .../editor_cache/v5/instance_a/editor_cache.db. The version
    /// is recomputed on every call, so different data contents can point calls at different
    /// folders.
    /// </summary>
    private string GetDatabasePath(string dataPath)
    {
        var version = GetVersionFromPath(dataPath);
        var appDir = AppDomain.CurrentDomain.BaseDirectory;
        var cacheDir = Path.Combine(appDir, "cache", "editor_cache", version, _instanceId);
        return Path.Combine(cacheDir, DatabaseFileName);
    }

    /// <summary>
    /// Skips missing files and ignores any error from the delete.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best effort during startup to guarantee a fresh SQLite run.
        }
    }

    /// <summary>
    /// Imports table_*.json files from the instance folder into a new database. All rows are
    /// cleared first and every file is inserted in one transaction. char_class_id is not in the
    /// insert, so imported rows get NULL there. If anything throws, the transaction rolls back, but
    /// the file created by OpenConnection remains, so LoadAll then reads an empty table.
    /// </summary>
    private void TryMigrateFromLegacyJson(string dataPath, string dbPath)
    {
        try
        {
            var directory = Path.GetDirectoryName(dbPath)!;
            if (!Directory.Exists(directory))
            {
                return;
            }

            var tableJsonFiles = Directory.GetFiles(directory, "table_*.json");
            if (tableJsonFiles.Length == 0)
            {
                return;
            }

            Directory.CreateDirectory(directory);
            using var connection = OpenConnection(dbPath);
            using var transaction = connection.BeginTransaction();

            using (var clearCommand = connection.CreateCommand())
            {
                clearCommand.Transaction = transaction;
                clearCommand.CommandText = "DELETE FROM item_cache_entries;";
                clearCommand.ExecuteNonQuery();
            }

            using var insertCommand = connection.CreateCommand();
            insertCommand.Transaction = transaction;
            insertCommand.CommandText =
                @"
INSERT INTO item_cache_entries(table_id, item_id, name, table_name, icon_path_id)
VALUES($tableId, $itemId, $name, $tableName, $iconPathId)
ON CONFLICT(table_id, item_id) DO UPDATE SET
    name = excluded.name,
    table_name = excluded.table_name,
    icon_path_id = excluded.icon_path_id;";

            var tableIdParameter = insertCommand.Parameters.Add("$tableId", SqliteType.Integer);
            var itemIdParameter = insertCommand.Parameters.Add("$itemId", SqliteType.Integer);
            var nameParameter = insertCommand.Parameters.Add("$name", SqliteType.Text);
            var tableNameParameter = insertCommand.Parameters.Add("$tableName", SqliteType.Text);
            var iconPathIdParameter = insertCommand.Parameters.Add("$iconPathId", SqliteType.Integer);

            var importedRows = 0;
            foreach (var path in tableJsonFiles)
            {
                // The table id comes from the file name and replaces each item's TableId; files
                // without a usable number are skipped.
                var tableId = ParseTableIdFromFile(path);
                if (tableId < 0)
                {
                    continue;
                }

                Dictionary<int, ItemCacheEntry>? tableEntries;
                try
                {
                    var json = File.ReadAllText(path);
                    // Deserialized with default options, so JSON property names must match
                    // ItemCacheEntry's property names exactly, including case.
                    tableEntries = JsonSerializer.Deserialize<Dictionary<int, ItemCacheEntry>>(json);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("SQLite migration: cannot read " + path + ": " + ex.Message);
                    continue;
                }

                // A file holding JSON null or an empty object contributes no rows and is not
                // counted.
                if (tableEntries is null || tableEntries.Count == 0)
                {
                    continue;
                }

                foreach (var item in tableEntries.Values)
                {
                    tableIdParameter.Value = tableId;
                    itemIdParameter.Value = item.ID;
                    nameParameter.Value = item.Name ?? string.Empty;
                    tableNameParameter.Value = item.TableName ?? string.Empty;
                    iconPathIdParameter.Value = item.IconPathId.HasValue ? (object)item.IconPathId.Value : DBNull.Value;
                    insertCommand.ExecuteNonQuery();
                    importedRows++;
                }
            }

            transaction.Commit();
            Debug.WriteLine($"SQLite migration completed: inserted {importedRows} rows from legacy JSON cache.");
        }
        catch (Exception ex)
        {
            Debug.WriteLine("SQLite migration failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Example: table_12.json gives table_12, then 12; table_abc gives -1; table_-3 parses to -3,
    /// which the caller's less-than-zero check also skips.
    /// </summary>
    private static int ParseTableIdFromFile(string filePath)
    {
        var fileName = Path.GetFileNameWithoutExtension(filePath);
        if (!fileName.StartsWith("table_", StringComparison.OrdinalIgnoreCase))
        {
            return -1;
        }

        var rawNumber = fileName["table_".Length..];
        return int.TryParse(rawNumber, out var parsed) ? parsed : -1;
    }

    /// <summary>
    /// BinaryReader reads the first four bytes as a little-endian Int32 and only the lowest byte is
    /// kept, so the result is 0 to 255. Example: bytes 05 01 00 00 give 0x105, masked to 5. A
    /// missing file or one shorter than four bytes yields 0.
    /// </summary>
    private static int ReadVersionFromDataFile(string dataFilePath)
    {
        try
        {
            if (!File.Exists(dataFilePath))
            {
                return 0;
            }

            using var stream = new FileStream(dataFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new BinaryReader(stream);

            var firstInt = reader.ReadInt32();
            return firstInt & 0xFF;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Error reading version from data file: {ex.Message}");
            return 0;
        }
    }

    /// <summary>
    /// Resolution order: blank path falls back to the cache; a directory is searched for a data
    /// file; an existing file is read directly; a path that does not exist falls back. Any version
    /// above zero becomes "v" plus the number.
    /// </summary>
    private string GetVersionFromPath(string dataPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(dataPath))
            {
                return GetVersionFromExistingCache();
            }

            var dataFilePath = dataPath;
            if (Directory.Exists(dataPath))
            {
                // For a directory, elements.data is preferred, otherwise the first *.data file
                // that GetFiles returns, whose order is not guaranteed. With neither, dataFilePath
                // stays the directory, ReadVersionFromDataFile returns 0 for it and the cache
                // fallback is used.
                var standardDataFile = Path.Combine(dataPath, "elements.data");
                if (File.Exists(standardDataFile))
                {
                    dataFilePath = standardDataFile;
                }
                else
                {
                    var dataFiles = Directory.GetFiles(dataPath, "*.data");
                    if (dataFiles.Length > 0)
                    {
                        dataFilePath = dataFiles[0];
                    }
                }
            }
            else if (!File.Exists(dataPath))
            {
                return GetVersionFromExistingCache();
            }

            var detectedVersion = ReadVersionFromDataFile(dataFilePath);
            // Zero covers both an unreadable file and a version byte of zero; both fall back.
            if (detectedVersion > 0)
            {
                return $"v{detectedVersion}";
            }

            return GetVersionFromExistingCache();
        }
        catch
        {
            return GetVersionFromExistingCache();
        }
    }

    /// <summary>
    /// Chooses the v folder with the highest number, for example v12 over v7, or returns "unknown"
    /// when the cache root or any such folder is missing.
    /// </summary>
    private static string GetVersionFromExistingCache()
    {
        try
        {
            var appDir = AppDomain.CurrentDomain.BaseDirectory;
            var cacheRoot = Path.Combine(appDir, "cache", "editor_cache");
            if (!Directory.Exists(cacheRoot))
            {
                return "unknown";
            }

            // Folder names are sorted by their number, so "v10" comes before "v9" and is chosen.
            var bestMatch = Directory.GetDirectories(cacheRoot, "v*")
                .OrderByDescending(d => int.TryParse(Path.GetFileName(d)[1..], out var n) ? n : -1)
                .FirstOrDefault(d =>
                {
                    // Names whose second character is not a digit, such as vx, are rejected; their
                    // sort key of -1 already puts them last.
                    var name = Path.GetFileName(d);
                    return !string.IsNullOrEmpty(name) && name.Length > 1 && char.IsDigit(name[1]);
                });

            return bestMatch != null ? Path.GetFileName(bestMatch) : "unknown";
        }
        catch (Exception ex)
        {
            Debug.WriteLine("Error discovering version from cache: " + ex.Message);
            return "unknown";
        }
    }
}
