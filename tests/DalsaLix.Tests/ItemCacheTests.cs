/*
 * Loads the sample, registers its tables with TableReferenceManager and builds an ItemCacheManager
 * under a fresh instance ID. It then checks lookups, name search, the class list and updates. A
 * second manager with the same instance ID, loaded for the same data file, shows that updates
 * carry over between managers.
 */
using DalsaLix.Models;
using DalsaLix.Services;

namespace DalsaLix.Tests;

/// <summary>The item cache on the sample, its item tables named by Sample/table_references.json.</summary>
public class ItemCacheTests
{
    private static (string Data, List<ElementTable> Tables, ItemCacheManager Cache, string InstanceId) LoadAndBuild()
    {
        var (_, config, data) = Sample.Create();
        var tables = new ConfigParser().ParseConfig(config);
        TableReferenceManager.Instance.RegisterTables(tables);
        new ElementDataReaderV2().LoadData(tables, data);
        var instanceId = $"instance_{Guid.NewGuid():N}";
        var cache = new ItemCacheManager(instanceId);
        cache.LoadCache(data);
        // A new instance ID has nothing cached until BuildFullCache runs.
        Assert.Equal(0, cache.GetCacheSize());
        var progress = new List<string>();
        cache.BuildFullCache(tables, data, progress.Add);
        Assert.Equal(2, progress.Count);
        return (data, tables, cache, instanceId);
    }

    [Fact]
    public void ItemNamesResolveAfterLoadingAFile()
    {
        var (data, tables, cache, instanceId) = LoadAndBuild();

        Assert.Equal("Healing Potion", cache.GetItem(1002)!.Name);
        Assert.Equal(12, cache.GetItem(1002)!.IconPathId);
        Assert.Equal("Dragon Scale", cache.GetItemFromTable(1003, 0, data)!.Name);
        Assert.Equal("Wolf", cache.GetItemFromTable(5001, 2, "Drop_Item")!.Name);
        // ID 5001 is a monster, so looking it up in table 0 gives null.
        Assert.Null(cache.GetItemFromTable(5001, 0, data));
        // Search trims the query and ignores case: "  iron " finds only "Iron Sword".
        Assert.Equal(new[] { 1001 }, cache.SearchByName("  iron ", 10).Select(e => e.ID));
        // The second argument caps the results: several names contain "o", but only one comes
        // back.
        Assert.Single(cache.SearchByName("o", 1));
        // The numbers are the classes' third column, not their IDs 2 and 1.
        Assert.Equal(new[] { (0, "Mage"), (1, "Warrior") }, cache.GetCharacterClasses());

        // The ID is passed as a long, and the update still finds 1002.
        cache.UpdateItem(tables[0], new Dictionary<string, object?> { ["ID"] = 1002L, ["Name"] = "Greater Potion", ["Icon_Path_ID"] = 99 }, data);
        Assert.Equal("Greater Potion", cache.GetItem(1002)!.Name);

        var reopened = new ItemCacheManager(instanceId);
        reopened.LoadCache(data);
        // 5 items: 3 from ITEM_ESSENCE and 2 from CLASS_CONFIG, the two item tables.
        Assert.Equal(5, reopened.GetCacheSize());
        Assert.Equal("Greater Potion", reopened.GetItem(1002)!.Name);
        Assert.Equal(99, reopened.GetItemFromTable(1002, 0, data)!.IconPathId);
    }

    [Fact]
    public void OnlyItemTablesAreCachedAndUpdated()
    {
        var (data, tables, cache, instanceId) = LoadAndBuild();
        Assert.Equal(new[] { true, true, false, false }, tables.Select(cache.IsItemTable));

        cache.UpdateItem(tables[2], new Dictionary<string, object?> { ["ID"] = 5001, ["Name"] = "Dire Wolf" }, data);

        // Updating a row of a non-item table changes nothing, whether in memory or after
        // reloading.
        Assert.Null(cache.GetItem(5001));
        var reopened = new ItemCacheManager(instanceId);
        reopened.LoadCache(data);
        Assert.Null(reopened.GetItem(5001));
        Assert.Equal("Healing Potion", reopened.GetItem(1002)!.Name);
    }

    [Fact]
    public void AConfigWithoutClassConfigGivesNoClasses()
    {
        var (_, config, data) = Sample.Create();
        File.WriteAllText(config, File.ReadAllText(config).Replace("1 - CLASS_CONFIG", "1 - CLASS_LIST"));
        var tables = new ConfigParser().ParseConfig(config);
        TableReferenceManager.Instance.RegisterTables(tables);
        new ElementDataReaderV2().LoadData(tables, data);
        var cache = new ItemCacheManager($"instance_{Guid.NewGuid():N}");
        cache.LoadCache(data);
        cache.BuildFullCache(tables, data, null);

        Assert.Empty(cache.GetCharacterClasses());
    }

    [Fact]
    public void UpdateTableCacheKeepsIconIdsTheListLacks()
    {
        var (data, tables, cache, _) = LoadAndBuild();
        var items = tables[0];
        // Reloading with ID and Name only leaves the rows without Icon_Path_ID.
        new ElementDataReaderV2().LoadTableFieldsSelectively(items, data, new List<string> { "ID", "Name" });
        items.Rows[0]["Name"] = "Steel Sword";

        cache.UpdateTableCache(items, data);

        Assert.Equal("Steel Sword", cache.GetItem(1001)!.Name);
        // Icon ID 11 stays from the earlier build because the list rows had none to give.
        Assert.Equal(11, cache.GetItem(1001)!.IconPathId);
        Assert.Equal(13, cache.GetItemFromTable(1003, 0, data)!.IconPathId);
    }
}
