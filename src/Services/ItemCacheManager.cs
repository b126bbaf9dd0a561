using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using DalsaLix.Models;

namespace DalsaLix.Services;

/// <summary>
/// Item names and icon ids for the editor, the converters and the preview controls. Item tables
/// are built from elements.data into memory and into the SQLite store of this window's instance;
/// other tables are read once when first asked for. The maps are concurrent because the table-19
/// build runs on a worker thread while the UI reads.
/// </summary>
public class ItemCacheManager
{
    private static readonly List<string> CacheFields = new() { "ID", "Name", "Icon_Path_ID" };

    private readonly string _instanceId;
    private readonly IItemCacheStore _store;
    private readonly ElementDataReaderV2 _reader = new();
    // Item id -> entry over the item tables, as the store's LoadAll keys it.
    private readonly ConcurrentDictionary<int, ItemCacheEntry> _items = new();
    // Table id -> (item id -> entry) for every table read so far.
    private readonly ConcurrentDictionary<int, ConcurrentDictionary<int, ItemCacheEntry>> _byTable = new();
    private readonly ConcurrentDictionary<int, ElementTable> _tableMetadata = new();
    private string _dataPath = string.Empty;

    public ItemCacheManager(string instanceId)
    {
        _instanceId = instanceId;
        _store = new SqliteItemCacheStore(instanceId);
    }

    public void LoadCache(string dataPath)
    {
        _dataPath = dataPath;
        ClearCache();
        foreach (var entry in _store.LoadAll(dataPath).Values)
            _items[entry.ID] = entry;
        Debug.WriteLine($"[ItemCache] Loaded {_items.Count} items for {_instanceId}");
    }

    public int GetCacheSize() => _items.Count;

    public bool IsItemTable(ElementTable table) => TableReferenceManager.Instance.IsItemTable(table.Id);

    public void BuildFullCache(List<ElementTable> tables, string dataPath, Action<string>? progress)
    {
        _dataPath = dataPath;
        foreach (var table in tables)
            _tableMetadata[table.Id] = table;

        var itemTables = tables.Where(t => t.Id != 19 && !t.IsVariableLengthTable && IsItemTable(t)).ToList();
        for (int i = 0; i < itemTables.Count; i++)
        {
            var table = itemTables[i];
            progress?.Invoke($"Đang xây dựng item cache: {table.Name} ({i + 1}/{itemTables.Count})");
            var entries = ReadTable(table, dataPath);
            _byTable[table.Id] = entries;
            foreach (var entry in entries.Values)
                _items[entry.ID] = entry;
            _store.SaveTable(table.Id, new Dictionary<int, ItemCacheEntry>(entries), dataPath);
        }
        Debug.WriteLine($"[ItemCache] Built {_items.Count} items from {itemTables.Count} tables");
    }

    /// <summary>
    /// Writes the drop tables (table 19) into the version cache, where the monster drop preview
    /// reads them, leaving records with unsaved edits as they are.
    /// </summary>
    public void BuildTable19Cache(List<ElementTable> tables, string dataPath, VersionCacheManager vcm)
    {
        try
        {
            var table = tables.FirstOrDefault(t => t.Id == 19);
            if (table == null) return;
            var copy = CopyMetadata(table);
            _reader.LoadTableDataOnDemand(copy, dataPath);
            var rows = copy.Rows.Where(r => r.TryGetValue("ID", out var id) && id != null && !vcm.IsRecordDirty(19, Convert.ToInt32(id)));
            vcm.UpdateRecordsInCacheBatch(19, rows.ToList(), dataPath);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[ItemCache] Table 19 cache build failed: {ex.Message}");
        }
    }

    public void UpdateItem(ElementTable table, Dictionary<string, object?> record, string dataPath)
    {
        try
        {
            if (!IsItemTable(table)) return;
            var entries = GetTable(table.Id);
            int? id = ToInt(record.GetValueOrDefault("ID"));
            if (id == null) return;
            entries.TryGetValue(id.Value, out var old);
            var entry = ToEntry(table, record, old)!;
            if (old != null && old.Name == entry.Name && old.IconPathId == entry.IconPathId && old.CharClassId == entry.CharClassId)
                return;
            entries[entry.ID] = entry;
            _items[entry.ID] = entry;
            _store.SaveTable(table.Id, new Dictionary<int, ItemCacheEntry>(entries), dataPath);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[ItemCache] UpdateItem failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Refreshes a table's entries from its rows after they were loaded as a list (ID and Name);
    /// icon and class ids the rows lack are kept from the entries already cached.
    /// </summary>
    public void UpdateTableCache(ElementTable table, string dataPath)
    {
        var old = GetTable(table.Id);
        var entries = new ConcurrentDictionary<int, ItemCacheEntry>();
        foreach (var row in table.Rows)
        {
            int? id = ToInt(row.GetValueOrDefault("ID"));
            if (id == null) continue;
            old.TryGetValue(id.Value, out var previous);
            entries[id.Value] = ToEntry(table, row, previous)!;
        }
        foreach (var removed in old.Keys.Except(entries.Keys))
            _items.TryRemove(new KeyValuePair<int, ItemCacheEntry>(removed, old[removed]));
        foreach (var entry in entries.Values)
            _items[entry.ID] = entry;
        _byTable[table.Id] = entries;
        _store.SaveTable(table.Id, new Dictionary<int, ItemCacheEntry>(entries), dataPath);
    }

    public ItemCacheEntry? GetItem(int itemId) => _items.TryGetValue(itemId, out var entry) ? entry : null;

    /// <summary>
    /// Callers pass a data path, a table context or a field name as the last argument; the table
    /// is read with the data path this manager was loaded with.
    /// </summary>
    public ItemCacheEntry? GetItemFromTable(int itemId, int tableId, string context)
    {
        return GetTable(tableId).TryGetValue(itemId, out var entry) ? entry : null;
    }

    public List<ItemCacheEntry> SearchByName(string query, int maxResults)
    {
        var text = query?.Trim() ?? string.Empty;
        if (text.Length == 0) return new List<ItemCacheEntry>();
        return _items.Values
            .Where(e => e.Name.Contains(text, StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.ID)
            .Take(maxResults)
            .ToList();
    }

    /// <summary>The classes of CLASS_CONFIG in class order; empty when it is not cached.</summary>
    public List<(int ClassId, string Name)> GetCharacterClasses()
    {
        int classTableId = TableReferenceManager.Instance.ResolveTableId("CLASS_CONFIG");
        return GetTable(classTableId).Values
            .Where(e => e.CharClassId.HasValue)
            .OrderBy(e => e.CharClassId)
            .Select(e => (e.CharClassId!.Value, e.Name))
            .ToList();
    }

    public void CleanupCurrentInstanceCache(string dataPath) => _store.CleanupCurrentInstance(dataPath);

    public void CleanupOldInstanceCaches(string dataPath) => _store.CleanupOldInstances(dataPath, _instanceId);

    public void ClearCache()
    {
        _items.Clear();
        _byTable.Clear();
    }

    /// <summary>A table not in memory is read once, from the store or else from the data file.</summary>
    private ConcurrentDictionary<int, ItemCacheEntry> GetTable(int tableId)
    {
        return _byTable.GetOrAdd(tableId, id =>
        {
            var stored = string.IsNullOrEmpty(_dataPath) ? new() : _store.LoadTable(id, _dataPath);
            if (stored.Count > 0 || !_tableMetadata.TryGetValue(id, out var table))
                return new ConcurrentDictionary<int, ItemCacheEntry>(stored);
            return ReadTable(table, _dataPath);
        });
    }

    /// <summary>
    /// Reads ID, Name, Icon_Path_ID (and the class id of CLASS_CONFIG) into a copy of the table's
    /// metadata, so the UI's table keeps its rows.
    /// </summary>
    private ConcurrentDictionary<int, ItemCacheEntry> ReadTable(ElementTable table, string dataPath)
    {
        var entries = new ConcurrentDictionary<int, ItemCacheEntry>();
        try
        {
            if (table.RowCount == 0 || !File.Exists(dataPath)) return entries;
            var copy = CopyMetadata(table);
            var classField = ClassIdField(table);
            _reader.LoadTableFieldsSelectively(copy, dataPath, classField == null ? CacheFields : CacheFields.Append(classField).ToList());
            foreach (var row in copy.Rows)
            {
                var entry = ToEntry(table, row, null);
                if (entry != null) entries[entry.ID] = entry;
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[ItemCache] Reading table {table.Id} failed: {ex.Message}");
        }
        return entries;
    }

    private static ElementTable CopyMetadata(ElementTable table) => new()
    {
        Id = table.Id,
        Name = table.Name,
        TableName = table.TableName,
        Fields = table.Fields,
        RowSize = table.RowSize,
        RowCount = table.RowCount,
        ActualTypeSize = table.ActualTypeSize,
        DataOffset = table.DataOffset,
        IsEmpty = table.IsEmpty,
        IsVariableLengthTable = table.IsVariableLengthTable
    };

    /// <summary>The class id field of CLASS_CONFIG (such as Class_ID); null for other tables or when it has none.</summary>
    private static string? ClassIdField(ElementTable table)
    {
        if (!IsClassTable(table)) return null;
        return table.Fields.FirstOrDefault(f => f.Name.Replace("_", "").Equals("ClassId", StringComparison.OrdinalIgnoreCase))?.Name;
    }

    /// <summary>
    /// By its name: ResolveTableId("CLASS_CONFIG") answers 0 when no table has that name, and
    /// table 0 is a real table (the equipment addons), whose entries must not become classes.
    /// </summary>
    private static bool IsClassTable(ElementTable table) => table.Name.Trim() == "CLASS_CONFIG" || table.TableName.Trim() == "CLASS_CONFIG";

    /// <summary>Null for a row without an int ID; values the row lacks are kept from the old entry.</summary>
    private static ItemCacheEntry? ToEntry(ElementTable table, Dictionary<string, object?> row, ItemCacheEntry? old)
    {
        int? id = ToInt(row.GetValueOrDefault("ID"));
        if (id == null) return null;
        int? charClassId = old?.CharClassId;
        if (IsClassTable(table))
        {
            var classField = ClassIdField(table);
            charClassId = classField == null ? id : row.ContainsKey(classField) ? ToInt(row[classField]) : charClassId;
        }
        return new ItemCacheEntry
        {
            ID = id.Value,
            Name = row.TryGetValue("Name", out var name) ? name?.ToString() ?? string.Empty : old?.Name ?? string.Empty,
            TableId = table.Id,
            TableName = table.Name,
            IconPathId = row.ContainsKey("Icon_Path_ID") ? ToInt(row["Icon_Path_ID"]) : old?.IconPathId,
            CharClassId = charClassId
        };
    }

    private static int? ToInt(object? value) => value switch
    {
        int i => i,
        long l when l >= int.MinValue && l <= int.MaxValue => (int)l,
        _ => null
    };
}
