using System.Text;
using DalsaLix.Models;
using DalsaLix.Services;

namespace DalsaLix.Tests;

/// <summary>Opening, browsing and saving elements.data through the program's readers and patcher.</summary>
public class DataFileTests
{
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
        File.WriteAllBytes(path, CryptoService.Encrypt(File.ReadAllBytes(config)));
        return path;
    }

    [Fact]
    public void LoadReadsEncryptedConfigAndEveryFieldType()
    {
        var (dir, config, data) = Sample.Create();
        var tables = Open(Encrypted(dir, config), data);

        Assert.Equal(new[] { "ITEM_ESSENCE", "CLASS_CONFIG", "MONSTER_ESSENCE", "TALK_PROC" }, tables.Select(t => t.Name));
        Assert.Equal(new[] { 3, 2, 2, 0 }, tables.Select(t => t.RowCount));
        Assert.True(tables[3].IsVariableLengthTable);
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
        new ElementDataReaderV2().LoadTableDataOnDemand(items, data);
        items.Rows[1]["Name"] = "Greater Potion";

        var copy = Path.Combine(dir, "saved.data");
        var patcher = new ElementDataPatcher();
        patcher.SetDirtyRecords(new Dictionary<int, HashSet<int>> { [0] = new() { 1002 } });
        patcher.SaveData(tables, data, copy);

        var expected = File.ReadAllBytes(data);
        var nameAt = Sample.ItemRowsOffset + Sample.ItemRowSize + 4;
        Array.Clear(expected, nameAt, 64);
        Encoding.Unicode.GetBytes("Greater Potion").CopyTo(expected, nameAt);
        Assert.Equal(expected, File.ReadAllBytes(copy));
        Assert.Equal("Greater Potion", new ElementDataReaderV2().LoadRecordFullData(Open(config, copy)[0], 1, copy)!["Name"]);
    }
}
