/*
 * Plain data holders for cache state: CacheMetadata maps table ids to TableMetadata entries, each
 * holding a table's offset, row count and row size.
 */
using System;
using System.Collections.Generic;

namespace DalsaLix.Models
{
    public class CacheMetadata
    {
        public string Version { get; set; } = "";
        public string FileMD5 { get; set; } = "";
        /// <summary>
        /// The default is the local time at the moment an instance is created.
        /// </summary>
        public DateTime LastUpdated { get; set; } = DateTime.Now;
        public Dictionary<int, TableMetadata> Tables { get; set; } = new Dictionary<int, TableMetadata>();
    }

    public class TableMetadata
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        /// <summary>
        /// Stored as a long, so offsets past the Int32 range still fit.
        /// </summary>
        public long DataOffset { get; set; }
        public int RowCount { get; set; }
        public int RowSize { get; set; }

        // Track modifications
        public int OriginalRowCount { get; set; }
        public bool StructureChanged { get; set; }
    }
}
