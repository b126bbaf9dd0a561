using System.Collections.Generic;

namespace DalsaLix.Models
{
    /// <summary>
    /// Layout of elements.data after decompression.
    /// MD5 appears after table 12; smaller modules follow after tables 22 and 55.
    /// </summary>
    public class ElementsDataLayout
    {
        public int PaddingBeforeLastTableBytes { get; set; }
        public List<int> Md5CheckpointAfterTableIds { get; set; } = new();
        public List<int> MetadataBlockAfterTableIds { get; set; } = new();

        /// <summary>
        /// Table ids after which MD5 and metadata blocks occur; the reader and writer must agree on
        /// these lists or later tables are misaligned.
        /// </summary>
        public static ElementsDataLayout Default { get; } = new()
        {
            PaddingBeforeLastTableBytes = 104,
            Md5CheckpointAfterTableIds = new List<int> { 12 },
            MetadataBlockAfterTableIds = new List<int> { 22, 55 }
        };
    }
}
