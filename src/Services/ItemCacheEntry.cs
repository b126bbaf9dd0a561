namespace DalsaLix.Services;

/// <summary>
/// One cached record of an item table: what the item stores read and write (the JSON store by
/// these property names, the SQLite store by its columns).
/// </summary>
public class ItemCacheEntry
{
    public int ID { get; set; }
    public string Name { get; set; } = string.Empty;
    public int TableId { get; set; }
    public string TableName { get; set; } = string.Empty;
    public int? IconPathId { get; set; }
    public int? CharClassId { get; set; }
}
