/*
 * Builds a fresh sample config and elements.data for each test and drives ConfigParser,
 * ElementDataReaderV2, ElementDataPatcher and VersionCacheManager over them. Tables are parsed
 * from the config first, and LoadData then reads row counts and sizes from the file. A later load
 * fills the rows either whole or with chosen fields only. Saves go through the patcher, where
 * named dirty IDs or a structure-change flag decide what is written, and the results are checked
 * by re-reading the file or comparing its bytes.
 */
using System.Text;
using DalsaLix.Models;
using DalsaLix.Services;

namespace DalsaLix.Tests;

/// <summary>Opening, browsing and saving elements.data through the program's readers and patcher.</summary>
public class DataFileTests
{
    /// <summary>
    /// Parsing comes first because LoadData fills the tables it returns with what it reads from the
    /// data file.
    /// </summary>
    private static List<ElementTable> Open(string config, string data)
    {
        var tables = new ConfigParser().ParseConfig(config);
        new ElementDataReaderV2().LoadData(tables, data);
        return tables;
    }

    /// <summary>The config as ConfigRepository caches a download.</summary>
    private static string Encrypted(string dir, string config)
    {
        var path = Path.Combine(dir, "cached.cfg");
        // The bytes pass through CryptoService.Encrypt, so ParseConfig is exercised on the
        // encrypted form as well as the plain one.
        File.WriteAllBytes(path, CryptoService.Encrypt(File.ReadAllBytes(config)));
        return path;
    }

    [Fact]
    public void LoadReadsEncryptedConfigAndEveryFieldType()
    {
        var (dir, config, data) = Sample.Create();
        var tables = Open(Encrypted(dir, config), data);

        Assert.Equal(new[] { "ITEM_ESSENCE", "CLASS_CONFIG", "MONSTER_ESSENCE", "TALK_PROC" }, tables.Select(t => t.Name));
        // Row counts come from the file: 3 items, 2 classes, 2 monsters, and 0 rows for TALK_PROC,
        // which is held as one variable-length block.
        Assert.Equal(new[] { 3, 2, 2, 0 }, tables.Select(t => t.RowCount));
        Assert.True(tables[3].IsVariableLengthTable);
        // ActualTypeSize must equal the 16-byte block that BuildData writes last.
        Assert.Equal(Sample.VariableBlock.Length, tables[3].ActualTypeSize);

        var reader = new ElementDataReaderV2();
        var item = reader.LoadRecordFullData(tables[0], 0, data)!;
        var expected = Sample.Items[0];
        Assert.Equal(expected[0], item["ID"]);
        Assert.Equal(expected[1], item["Name"]);
        Assert.Equal(expected[2], item["Icon_Path_ID"]);
        Assert.Equal(expected[3], item["Price"]);
        Assert.Equal(expected[4], item["Stamp"]);
        Assert.Equal(expected[5], item["Weight"]);
        Assert.Equal(expected[6], item["Flags"]);
        var cls = reader.LoadRecordFullData(tables[1], 1, data)!;
        Assert.Equal(Sample.Classes[1][3], cls["Rate"]);
    }

    [Fact]
    public void SaveWritesTheDirtyRecordAndNothingElse()
    {
        var (dir, config, data) = Sample.Create();
        config = Encrypted(dir, config);
        var tables = Open(config, data);
        var items = tables[0];
        // The item rows must be loaded into Rows before one of them can be edited.
        new ElementDataReaderV2().LoadTableDataOnDemand(items, data);
        items.Rows[1]["Name"] = "Greater Potion";

        var copy = Path.Combine(dir, "saved.data");
        var patcher = new ElementDataPatcher();
        // Dirty records are keyed by table index and then by record ID, so this marks ID 1002 in
        // table 0, which is row 1.
        patcher.SetDirtyRecords(new Dictionary<int, HashSet<int>> { [0] = new() { 1002 } });
        patcher.SaveData(tables, data, copy);

        var expected = File.ReadAllBytes(data);
        // Row 1's Name starts after the 16-byte offset, one 92-byte row and the 4-byte ID: 16 + 92
        // + 4 = 112.
        var nameAt = Sample.ItemRowsOffset + Sample.ItemRowSize + 4;
        // Name is a 64-byte UTF-16 field. The expected file clears it and writes the new name, and
        // leaves every other byte as read.
        Array.Clear(expected, nameAt, 64);
        Encoding.Unicode.GetBytes("Greater Potion").CopyTo(expected, nameAt);
        Assert.Equal(expected, File.ReadAllBytes(copy));
        Assert.Equal("Greater Potion", new ElementDataReaderV2().LoadRecordFullData(Open(config, copy)[0], 1, copy)!["Name"]);
    }

    private static readonly List<string> ListFields = new() { "ID", "Name" };

    /// <summary>The item table as the records list and the search load it: ID and Name only.</summary>
    private static (string Dir, string Config, string Data, List<ElementTable> Tables) OpenItemList()
    {
        var (dir, config, data) = Sample.Create();
        var tables = Open(config, data);
        new ElementDataReaderV2().LoadTableFieldsSelectively(tables[0], data, ListFields);
        return (dir, config, data, tables);
    }

    private static List<Dictionary<string, object?>> ReadItems(string config, string data)
    {
        var items = Open(config, data)[0];
        var reader = new ElementDataReaderV2();
        // Reads each row whole from the file, apart from anything held in memory, to check what a
        // save wrote.
        return Enumerable.Range(0, items.RowCount).Select(i => reader.LoadRecordFullData(items, i, data)!).ToList();
    }

    private static void AssertSampleItem(object[] expected, Dictionary<string, object?> row)
    {
        Assert.Equal(expected, new[] { "ID", "Name", "Icon_Path_ID", "Price", "Stamp", "Weight", "Flags" }.Select(f => row[f]));
    }

    [Fact]
    public void PlainConfigParses()
    {
        var tables = new ConfigParser().ParseConfig(Sample.Create().Config);
        Assert.Equal(4, tables.Count);
        Assert.Equal(new[] { "ID", "Name", "Icon_Path_ID", "Price", "Stamp", "Weight", "Flags" }, tables[0].Fields.Select(f => f.Name));
        // 92 bytes per row: 4 for ID, 64 for Name, 4 for the icon ID, 4 for the price, 8 for the
        // stamp, 4 for the weight and 4 for the flags.
        Assert.Equal(Sample.ItemRowSize, tables[0].CalculateRowSize());
    }

    [Fact]
    public void BrowsingATableListsItsIdsAndNames()
    {
        var items = OpenItemList().Tables[0];
        Assert.True(items.IsDataLoaded);
        Assert.Equal(Sample.Items.Select(r => r[0]), items.Rows.Select(r => r["ID"]));
        Assert.Equal(Sample.Items.Select(r => r[1]), items.Rows.Select(r => r["Name"]));
    }

    [Fact]
    public void ARowShorterThanTheConfigListsWithItsLaterFieldsEmpty()
    {
        var (_, config, data) = Sample.Create();
        var tables = Open(config, data);
        // The added int32 has no bytes in the file's 92-byte rows. The test expects it to list as
        // null while ID still reads.
        tables[0].Fields.Add(new ElementField { Name = "Extra", DataType = "int32" });
        new ElementDataReaderV2().LoadTableFieldsSelectively(tables[0], data, new() { "ID", "Extra" });
        Assert.Equal(1001, tables[0].Rows[0]["ID"]);
        Assert.Null(tables[0].Rows[0]["Extra"]);
    }

    [Fact]
    public void TheReaderSavesAListedFileOverItselfUnchanged()
    {
        var (_, config, data) = Sample.Create();
        var original = File.ReadAllBytes(data);
        var tables = new ConfigParser().ParseConfig(config);
        // a config one field short of the file's rows: the file keeps the unparsed bytes
        tables[0].Fields.RemoveAt(6);
        var reader = new ElementDataReaderV2();
        reader.LoadData(tables, data);
        reader.LoadTableFieldsSelectively(tables[0], data, ListFields);

        // The two header values match the ints BuildData writes, so the unchanged file must come
        // out byte for byte equal.
        reader.SaveData(tables, data, 0x10000000 | Sample.Version, 0x5A000000, data);

        Assert.Equal(original, File.ReadAllBytes(data));
    }

    [Fact]
    public void AByteFieldIsWrittenBackFromItsParsedText()
    {
        var field = new ElementField { Name = "Flags", DataType = "byte:4" };
        var row = new byte[] { 1, 2, 0xAB, 4 };
        var copy = new byte[4];
        // ParseValue and WriteValue must round-trip four raw bytes, including one above 0x7F.
        field.WriteValue(copy, 0, field.ParseValue(row, 0));
        Assert.Equal(row, copy);
    }

    [Fact]
    public void AddingARowToATableTheSearchLoadedKeepsTheOtherRowsWhole()
    {
        var (_, config, data, tables) = OpenItemList();
        // The new row holds only ID and Name. The check after saving shows Price written as 0.
        tables[0].Rows.Add(new Dictionary<string, object> { ["ID"] = 1004, ["Name"] = "New Item" });
        var patcher = new ElementDataPatcher();
        patcher.SetDirtyRecords(new Dictionary<int, HashSet<int>> { [0] = new() { 1004 } });
        patcher.SaveData(tables, data, data);

        var rows = ReadItems(config, data);
        Assert.Equal(4, rows.Count);
        for (int i = 0; i < 3; i++)
            AssertSampleItem(Sample.Items[i], rows[i]);
        Assert.Equal("New Item", rows[3]["Name"]);
        Assert.Equal(0, rows[3]["Price"]);
        // The monster table follows the item table in the file, so this checks that it still reads
        // correctly after the item table grew by a row.
        Assert.Equal(Sample.Monsters[1][1], new ElementDataReaderV2().LoadRecordFullData(Open(config, data)[2], 1, data)!["Name"]);
    }

    [Fact]
    public void ASaveAfterAStructureChangeSaveChangesNothing()
    {
        var (_, _, data, tables) = OpenItemList();
        // The first save runs with two rows where the file had three.
        tables[0].Rows.RemoveAt(1);
        var patcher = new ElementDataPatcher();
        patcher.SaveData(tables, data, data);
        // as VersionCacheManager resets the tables after a successful save
        tables[0].MarkOriginalRowCount();
        tables[0].HasStructureChange = false;
        var afterFirstSave = File.ReadAllBytes(data);

        // With the row count marked and the flag cleared, a second save must leave the file
        // untouched.
        patcher.SaveData(tables, data, data);

        Assert.Equal(afterFirstSave, File.ReadAllBytes(data));
    }

    private static void Refill(Dictionary<string, object?> row, Dictionary<string, object?> from)
    {
        // Replaces the row's contents in place, keeping the same dictionary object that the
        // table's Rows list refers to.
        row.Clear();
        foreach (var kvp in from) row[kvp.Key] = kvp.Value;
    }

    [Fact]
    public void AnEditSavedBeforeAStructureChangeIsKept()
    {
        var (_, config, data, tables) = OpenItemList();
        var items = tables[0];
        // A fresh GUID instance ID keeps this cache apart from other tests' caches.
        var cache = new VersionCacheManager(new ElementDataReaderV2(), "cache", $"instance_{Guid.NewGuid():N}");
        var row = items.Rows[0];
        // selected: read whole from the file and cached; edited; saved
        Refill(row, new ElementDataReaderV2().LoadRecordFullData(items, 0, data)!);
        cache.UpdateRecordInCache(items, row, data);
        row["Price"] = 95;
        cache.MarkRecordDirty(0, 1001);
        cache.UpdateRecordInCache(items, row, data);
        Assert.True(cache.SaveDirtyRecordsToDataFile(data, tables));
        // selected again, from the cache, then left: cut down to its list data
        Refill(row, cache.LoadSingleRecordFromCache(items, 1001, data)!);
        Refill(row, new() { ["ID"] = 1001, ["Name"] = row["Name"], ["_ListOnly"] = true, ["_RawData"] = row["_RawData"] });
        // Removing row 1 makes the second save a structure change, which must still write row 0
        // with the Price saved before (95, where the sample has 500).
        items.Rows.RemoveAt(1);
        Assert.True(cache.SaveDirtyRecordsToDataFile(data, tables));

        Assert.Equal(95, ReadItems(config, data)[0]["Price"]);
    }

    [Fact]
    public void ADialogsChangeToALeftRowKeepsItsUnsavedEdit()
    {
        var (_, config, data, tables) = OpenItemList();
        var items = tables[0];
        var cache = new VersionCacheManager(new ElementDataReaderV2(), "cache", $"instance_{Guid.NewGuid():N}");
        var row = items.Rows[0];
        // A copy of the ID-and-Name row, taken before the row is filled, to cut it back to later.
        var listData = new Dictionary<string, object?>(row);
        // selected, edited and left: cut back to its list data
        Refill(row, new ElementDataReaderV2().LoadRecordFullData(items, 0, data)!);
        row["Price"] = 95;
        cache.MarkRecordDirty(0, 1001);
        cache.UpdateRecordInCache(items, row, data);
        Refill(row, listData);
        // as MainViewModel.MarkRecordChanged does for Find and Replace
        row["Name"] = "Hound Fang";
        // The row is rebuilt from the cache, and the saved file has both the new Name and the
        // unsaved Price 95.
        Refill(row, cache.CompleteListOnlyRow(items, row, data)!);
        cache.UpdateRecordInCache(items, row, data);
        Assert.True(cache.SaveDirtyRecordsToDataFile(data, tables));

        var saved = ReadItems(config, data)[0];
        Assert.Equal("Hound Fang", saved["Name"]);
        Assert.Equal(95, saved["Price"]);
    }

    [Fact]
    public void AListOnlyRowIsReadWholeFromItsOwnBytes()
    {
        var items = OpenItemList().Tables[0];
        var reader = new ElementDataReaderV2();
        // Name is changed in memory only. ParseListOnlyRow keeps that change and fills the other
        // fields from the row's own bytes.
        items.Rows[2]["Name"] = "Wyrm Scale";

        var full = reader.ParseListOnlyRow(items, items.Rows[2])!;

        AssertSampleItem(new object[] { 1003, "Wyrm Scale", 13, 99999, -7L, 3.75f, new byte[] { 9, 8, 7, 6 } }, full);
        // A row that is already whole is not list-only, so null comes back.
        Assert.Null(reader.ParseListOnlyRow(items, full));
    }

    [Fact]
    public void AByteFieldIsEditedInItsShownFormAndTextNotInItKeepsItsBytes()
    {
        var (_, config, data) = Sample.Create();
        var tables = Open(config, data);
        new ElementDataReaderV2().LoadTableDataOnDemand(tables[0], data);
        // the value boxes of two records, as the details show them
        var first = new EditableProperty("Flags", tables[0].Rows[0]["Flags"], tables[0].Rows[0]);
        var second = new EditableProperty("Flags", tables[0].Rows[1]["Flags"], tables[0].Rows[1]);
        Assert.Equal(Convert.ToBase64String(new byte[] { 1, 2, 3, 4 }), first.Value);
        first.Value = Convert.ToBase64String(new byte[] { 5, 6, 7, 8 });
        // Text that is not Base64 leaves record 1002's bytes as they were, and the save keeps
        // them.
        second.Value = "System.Byte[]";
        var patcher = new ElementDataPatcher();
        patcher.SetDirtyRecords(new Dictionary<int, HashSet<int>> { [0] = new() { 1001, 1002 } });
        patcher.SaveData(tables, data, data);

        var saved = ReadItems(config, data);
        Assert.Equal(new byte[] { 5, 6, 7, 8 }, saved[0]["Flags"]);
        Assert.Equal(Sample.Items[1][6], saved[1]["Flags"]);
    }

    [Fact]
    public void ATableFlaggedWithAStructureChangeIsWrittenInItsNewOrder()
    {
        var (_, config, data, tables) = OpenItemList();
        var rows = tables[0].Rows;
        var last = rows[2];
        rows.RemoveAt(2);
        rows.Insert(0, last);
        // The flag makes the save write the rows in their list order, so the former last row comes
        // first.
        tables[0].HasStructureChange = true;
        new ElementDataPatcher().SaveData(tables, data, data);

        var saved = ReadItems(config, data);
        AssertSampleItem(Sample.Items[2], saved[0]);
        AssertSampleItem(Sample.Items[0], saved[1]);
        AssertSampleItem(Sample.Items[1], saved[2]);
    }
}
