using System.Collections.Generic;

namespace DalsaLix.Models
{
    /// <summary>
    /// In-memory table holding field layout, parsed rows and raw bytes. RowSize and DataOffset
    /// describe where rows sit in the file.
    /// </summary>
    public class ElementTable
    {
        private int _originalRowCount = 0;

        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string TableName { get; set; } = string.Empty;
        public List<ElementField> Fields { get; set; } = new();
        public List<Dictionary<string, object>> Rows { get; set; } = new();  // This will be empty initially

        // Size and state of the table in the file
        public int RowSize { get; set; }
        public bool IsEmpty { get; set; }
        public int RowCount { get; set; }
        public int ActualTypeSize { get; set; }
        public long DataOffset { get; set; }
        /// <summary>
        /// A table with zero rows counts as loaded even though Rows is empty.
        /// </summary>
        public bool IsDataLoaded => Rows.Count > 0 || RowCount == 0;

        // Track original and modified row counts
        public int OriginalRowCount => _originalRowCount;

        public void MarkOriginalRowCount() => _originalRowCount = RowCount;

        /// <summary>
        /// Stays false until MarkOriginalRowCount has recorded a nonzero count, so tables that
        /// started empty never report a change.
        /// </summary>
        public bool HasRowCountChanged => _originalRowCount > 0 && Rows.Count != _originalRowCount;

        /// <summary>
        /// Indicates if this table has structural changes that require re-compression to save.
        /// Row count changes or field layout changes count as structural changes.
        /// </summary>
        public bool HasStructureChange { get; set; } = false;

        /// <summary>
        /// Indicates if this table has variable-length data (e.g., Effect chunks from add-on type 96)
        /// Variable-length tables require smart data preservation on re-save
        /// </summary>
        public bool IsVariableLengthTable { get; set; } = false;

        public byte[] RawData { get; set; }  // Stores raw table data

        /// <summary>
        /// Assigns offsets in declaration order, so reordering Fields moves every later field.
        /// Example: int32, wstring:48, int64 gives offsets 0, 4, 52 and size 60.
        /// </summary>
        public int CalculateRowSize()
        {
            int totalSize = 0;
            foreach (var field in Fields)
            {
                field.Offset = totalSize;
                totalSize += field.GetByteSize();
            }
            return totalSize;
        }

        public override string ToString()
        {
            return $"{Id} - {Name} ({RowCount} rows)";
        }
    }
}
