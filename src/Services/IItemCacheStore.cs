using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace DalsaLix.Services
{
    /// <summary>
    /// Abstraction over the on-disk item cache. All path-based methods are
    /// scoped to a specific element data folder.
    /// </summary>
    public interface IItemCacheStore
    {
        /// <summary>
        /// Returns the cached entries of all tables for one data folder, keyed by item ID.
        /// </summary>
        Dictionary<int, ItemCacheEntry> LoadAll(string dataPath);
        Dictionary<int, ItemCacheEntry> LoadTable(int tableId, string dataPath);
        void SaveTable(int tableId, Dictionary<int, ItemCacheEntry> tableCache, string dataPath);
        /// <summary>
        /// Returns null when the item is not cached in that table.
        /// </summary>
        ItemCacheEntry? TryGetItemFromTable(int itemId, int tableId, string dataPath);
        void ResetStore(string dataPath);
        /// <summary>
        /// Removes cache data left by instances whose ID differs from the current one.
        /// </summary>
        void CleanupOldInstances(string dataPath, string currentInstanceId);
        void CleanupCurrentInstance(string dataPath);
    }
}
