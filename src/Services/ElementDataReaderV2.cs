/*
 * Reads and writes a binary file made of consecutive element tables whose row layout comes from
 * configured fields. LoadData walks the file once. For each table it records the row size, row
 * count and data offset without parsing rows, and it steps over the per-version checkpoints,
 * metadata blocks and padding, keeping the metadata bytes. Rows are parsed later by the on-demand,
 * selective and single-row loaders, each of which reopens the file and seeks to the recorded
 * offset. SaveData writes the header and every table back in the same layout. It re-serializes
 * each row over its original bytes and copies the last, unparsed block straight from the source
 * file. The metadata blocks written back come from the instance state filled by LoadData, so one
 * instance should load before it saves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalsaLix.Models;

namespace DalsaLix.Services;

/// <summary>
/// State kept per instance: the metadata blocks captured by LoadData and written back by SaveData,
/// and expected table offsets, which are only compared and logged. The truncation-warning set is
/// static, so it is shared by every instance and is cleared by each LoadData call.
/// </summary>
public class ElementDataReaderV2
{
    // 记录哪些表有元数据块及其原始字节（用于逐字节保存匹配）
    private readonly Dictionary<int, byte[]> _metadataByTableId = new();
    // 各表预期偏移量（值 > 0 时检查，-1 表示动态）
    private readonly Dictionary<int, long> _expectedOffsets = new()
    {
        {0, 8L},           // Table 0: 文件头之后
        {1, -1L},          // Table 1: 动态
        {2, -1L},          // Table 2: 动态
        {3, -1L},          // Table 3: 动态
        {4, -1L},          // Table 4: 动态
        {5, -1L},          // Table 5: 动态
        {6, -1L},          // Table 6: 动态
        {7, -1L},          // Table 7: 动态
        {8, -1L},          // Table 8: 动态
        {9, -1L},          // Table 9: 动态
        {10, -1L},         // Table 10: 动态
        {11, 68L},
        {12, 96L},
        {13, 1631085107L},
        {14, 96L},
        {15, 100L},
        {16, 100L},
        {17, 80L},
        {18, 68L},
        {19, 604L},
        {20, 68L},
    };

    // 控制哪些警告已被记录（避免重复）
    private static readonly HashSet<string> _loggedRowTruncation = new();

    /// <summary>返回指定版本的布局配置</summary>
    protected virtual ElementsDataLayout GetLayoutForVersion(int versionNumber)
    {
        // 当前所有版本使用相同布局
        return ElementsDataLayout.Default;
    }

    /// <summary>
    /// Indexes every table in one forward pass and returns the same list instance, with DataOffset,
    /// ActualTypeSize and RowCount filled in. No row is parsed here. The stream position after each
    /// step is the start of the next structure, so every skip below must consume exactly the bytes
    /// the file holds there.
    /// </summary>
    public List<ElementTable> LoadData(List<ElementTable> tables, string dataPath)
    {
        // Every position checked or logged below is this stream's absolute position, which is why
        // DataOffset can later be used with a fresh FileStream on the same path.
        using var fileStream = new FileStream(dataPath, FileMode.Open, FileAccess.Read);
        using var reader = new BinaryReader(fileStream);

        // The header is two Int32 values, 8 bytes in all, so the first table header begins at
        // offset 8.
        int fileVersion = reader.ReadInt32();
        int fileTimestamp = reader.ReadInt32();

        // Only the low byte selects the layout. For example, 0x12345678 gives 0x78, which is
        // version 120.
        int versionNumber = fileVersion & 0xFF;
        var layout = GetLayoutForVersion(versionNumber);
        // Clearing here keeps blocks and warnings from an earlier load from mixing with this
        // file's. Because the warning set is static, this also resets warnings for other
        // instances.
        _metadataByTableId.Clear();
        _loggedRowTruncation.Clear();

        // 标记最后一个表为变长表
        for (int i = 0; i < tables.Count; i++)
            tables[i].IsVariableLengthTable = (i == tables.Count - 1);

        System.Diagnostics.Debug.WriteLine($"=== File Header ===");
        System.Diagnostics.Debug.WriteLine($"Version: 0x{fileVersion:X8} (v{versionNumber})");
        System.Diagnostics.Debug.WriteLine($"Timestamp: 0x{fileTimestamp:X8}");
        System.Diagnostics.Debug.WriteLine($"File size: {reader.BaseStream.Length} bytes");
        System.Diagnostics.Debug.WriteLine($"Starting data read at position: {reader.BaseStream.Position}\n");

        int tablesLoaded = 0;
        int tablesSkipped = 0;

        // Tables are read strictly in list order, so the list must match the file's table order.
        for (int i = 0; i < tables.Count; i++)
        {
            var table = tables[i];
            // offsetBefore marks where this table's header starts. It is reset after any padding
            // so that the offset check and the byte count measure the table itself.
            long offsetBefore = reader.BaseStream.Position;

            // 处理表间填充
            if (table.IsVariableLengthTable && layout.PaddingBeforeLastTableBytes > 0)
            {
                long paddingStart = reader.BaseStream.Position;
                // The padding bytes are skipped without being checked. SaveData writes the same
                // number of zero bytes after the second-to-last table.
                reader.BaseStream.Seek(layout.PaddingBeforeLastTableBytes, SeekOrigin.Current);
                System.Diagnostics.Debug.WriteLine($"Skipped {layout.PaddingBeforeLastTableBytes}-byte padding before last table ({table.Id}) at {paddingStart}");
                offsetBefore = reader.BaseStream.Position;
            }

            // 检查偏移量
            if (_expectedOffsets.ContainsKey(table.Id) && _expectedOffsets[table.Id] > 0)
            {
                // Only table ids with a positive expected value are checked, and a mismatch is
                // only logged. Loading continues from the actual position either way.
                long expectedOffset = _expectedOffsets[table.Id];
                if (offsetBefore != expectedOffset)
                {
                    System.Diagnostics.Debug.WriteLine($"WARNING: Table {table.Id} offset mismatch! " + $"Expected: 0x{expectedOffset:X}, Actual: 0x{offsetBefore:X}, Diff: {offsetBefore - expectedOffset} bytes");
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"✓ Table {table.Id} at correct offset: 0x{offsetBefore:X}");
                }
            }

            // Tables after the end of the file are left untouched. Their RowCount and DataOffset
            // keep whatever values they already had.
            if (offsetBefore >= reader.BaseStream.Length)
            {
                System.Diagnostics.Debug.WriteLine($"Reached EOF. Remaining tables have no data.");
                break;
            }

            try
            {
                // On return, the stream sits just past this table's rows, or past the whole block
                // for the last table.
                LoadTableMetadata(table, reader);
                tablesLoaded++;

                long offsetAfter = reader.BaseStream.Position;
                // This count includes the 8-byte header and any 8-byte hash skipped inside
                // LoadTableMetadata. For example, a header plus 10 rows of 96 bytes gives 8 + 960
                // = 968.
                long bytesRead = offsetAfter - offsetBefore;

                if (table.Id <= 10)
                {
                    System.Diagnostics.Debug.WriteLine($"Table {table.Id} - {table.Name}:");
                    System.Diagnostics.Debug.WriteLine($"  Offset: 0x{offsetBefore:X8}");
                    System.Diagnostics.Debug.WriteLine($"  Bytes read: {bytesRead}");
                    System.Diagnostics.Debug.WriteLine($"  Rows: {table.RowCount}");
                    System.Diagnostics.Debug.WriteLine($"  Next table at: 0x{offsetAfter:X8}");
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"Table {table.Id} - {table.Name}: Read {bytesRead} bytes, {table.RowCount} rows");
                }

                // 8字节MD5检查点
                if (layout.Md5CheckpointAfterTableIds.Contains(table.Id))
                {
                    long checkpointStart = reader.BaseStream.Position;
                    // The 8 checkpoint bytes are skipped unread. On save they are written as
                    // zeros.
                    reader.BaseStream.Seek(8, SeekOrigin.Current);
                    System.Diagnostics.Debug.WriteLine($"Skipped MD5 checkpoint after table {table.Id} at {checkpointStart}");
                }

                // 保留元数据块（布局中指定的表之后）
                if (layout.MetadataBlockAfterTableIds.Contains(table.Id))
                {
                    long metaBlockStart = reader.BaseStream.Position;
                    // A metadata block is an Int32, then an Int32 byte length, then that many
                    // bytes. A negative length makes the array allocation throw, and the catch
                    // below wraps that error.
                    int metaInt1 = reader.ReadInt32();
                    int metaLen = reader.ReadInt32();
                    byte[] metaBytes = new byte[metaLen];
                    if (metaLen > 0)
                        reader.Read(metaBytes, 0, metaLen);

                    // 表22的元数据块包含额外的4字节
                    if (table.Id == 22)
                    {
                        // Table 22's block carries one more Int32 after the payload, so its stored
                        // copy is 4 bytes longer.
                        int metaInt2 = reader.ReadInt32();
                        // The block is re-encoded in read order. BinaryWriter writes little-endian
                        // Int32 just as BinaryReader read them, so SaveData can write these bytes
                        // back as they were in the file.
                        using var ms = new MemoryStream();
                        using var bw = new BinaryWriter(ms);
                        bw.Write(metaInt1);
                        bw.Write(metaLen);
                        if (metaLen > 0)
                            bw.Write(metaBytes);
                        bw.Write(metaInt2);
                        _metadataByTableId[table.Id] = ms.ToArray();
                    }
                    else
                    {
                        using var ms = new MemoryStream();
                        using var bw = new BinaryWriter(ms);
                        bw.Write(metaInt1);
                        bw.Write(metaLen);
                        if (metaLen > 0)
                            bw.Write(metaBytes);
                        _metadataByTableId[table.Id] = ms.ToArray();
                    }
                    System.Diagnostics.Debug.WriteLine($"Stored metadata block after table {table.Id} at {metaBlockStart}, length={metaLen} bytes");
                }
            }
            catch (Exception ex)
            {
                // The rethrown exception carries only the inner message plus the current and
                // starting positions. The inner exception object and its type are not attached.
                throw new Exception($"Error loading table {table.Id} - {table.Name}: {ex.Message}\n" + $"File position: {reader.BaseStream.Position}\nStarted at: {offsetBefore}");
            }
        }

        System.Diagnostics.Debug.WriteLine($"\n=== Load Summary ===");
        System.Diagnostics.Debug.WriteLine($"Tables loaded: {tablesLoaded}");
        System.Diagnostics.Debug.WriteLine($"Tables skipped (empty): {tablesSkipped}");
        System.Diagnostics.Debug.WriteLine($"Final position: {reader.BaseStream.Position} / {reader.BaseStream.Length}");

        // The returned list is the argument itself, mutated in place.
        return tables;
    }

    /// <summary>
    /// 只读取指定字段的行数据（用于列表显示），其余字段置为 null。
    /// </summary>
    public void LoadTableFieldsSelectively(ElementTable table, string dataPath, List<string> fieldNames)
    {
        // A table that already reports its data as loaded keeps its rows.
        if (table.IsDataLoaded) return;

        using var fileStream = new FileStream(dataPath, FileMode.Open, FileAccess.Read);
        using var reader = new BinaryReader(fileStream);

        // The two header Int32 values are read and discarded. The seek below goes to an absolute
        // offset anyway.
        _ = reader.ReadInt32();
        _ = reader.ReadInt32();

        // A DataOffset of zero or less means LoadData never located this table's rows, including
        // the empty last-table case, so there is nothing to seek to.
        if (table.DataOffset <= 0)
        {
            throw new InvalidOperationException("Table metadata not loaded. Call LoadData first.");
        }

        // DataOffset points at the first row, just past the type-size and row-count header.
        reader.BaseStream.Seek(table.DataOffset, SeekOrigin.Begin);
        var fieldSet = new HashSet<string>(fieldNames);
        var fieldOffsets = new Dictionary<string, int>();
        var fieldSizes = new Dictionary<string, int>();
        var fieldTypes = new Dictionary<string, string>();

        // Offsets are summed over every configured field in order, but only requested fields are
        // recorded. For example, with fields A int32 (4), B wstring:28 (28) and C float (4),
        // requesting C records offset 32.
        int tempOffset = 0;
        foreach (var field in table.Fields)
        {
            if (fieldSet.Contains(field.Name))
            {
                fieldOffsets[field.Name] = tempOffset;
                fieldTypes[field.Name] = field.DataType;
                fieldSizes[field.Name] = field.GetByteSize();
            }
            tempOffset += field.GetByteSize();
        }

        // Rows is replaced, not appended to, so a repeat call cannot duplicate rows.
        table.Rows.Clear();
        for (int i = 0; i < table.RowCount; i++)
        {
            // Each read takes the file's type size, not the config size. At the end of the file
            // ReadBytes returns a shorter array, and the bounds check below turns the missing
            // fields into null.
            byte[] rowData = reader.ReadBytes(table.ActualTypeSize);
            // _ListOnly marks a partial row. _RawData keeps the whole row as space-separated hex,
            // so ParseListOnlyRow and SerializeRowToBytes can rebuild every unrequested field from
            // it.
            var row = new Dictionary<string, object?> { ["_ListOnly"] = true, ["_RawData"] = BitConverter.ToString(rowData).Replace("-", " ") };

            foreach (var fieldName in fieldNames)
            {
                // A field is decoded only if it is in the config and its full configured size fits
                // within this row's bytes.
                if (fieldOffsets.ContainsKey(fieldName) && fieldOffsets[fieldName] + fieldSizes[fieldName] <= rowData.Length)
                {
                    int offset = fieldOffsets[fieldName];
                    string dataType = fieldTypes[fieldName];
                    int size = fieldSizes[fieldName];

                    // The field's bytes are copied out and parsed from index 0. The wstring parser
                    // throws if asked for more bytes than it is given, but the copy always has
                    // exactly size bytes.
                    if (dataType.StartsWith("wstring:"))
                    {
                        byte[] fieldBytes = new byte[size];
                        Array.Copy(rowData, offset, fieldBytes, 0, size);
                        row[fieldName] = ParseWStringFromBytes(fieldBytes, 0, size);
                    }
                    else if (dataType.ToLower() == "int32")
                    {
                        // Type names are compared case-insensitively. Only int32 and float are
                        // decoded to numbers here.
                        row[fieldName] = BitConverter.ToInt32(rowData, offset);
                    }
                    else if (dataType.ToLower() == "float")
                    {
                        row[fieldName] = BitConverter.ToSingle(rowData, offset);
                    }
                    else
                    {
                        // Every other type, double and int64 included, is kept as a copy of its
                        // raw bytes in list rows.
                        byte[] fieldBytes = new byte[size];
                        Array.Copy(rowData, offset, fieldBytes, 0, size);
                        row[fieldName] = fieldBytes;
                    }
                }
                else
                {
                    // A requested name that is not in the config, or that lies past the end of a
                    // row shorter than the config, is stored as null.
                    row[fieldName] = null;
                }
            }

            // Each row's dictionary holds the requested names plus the two underscore keys.
            table.Rows.Add(row);
        }

        // 标记为已加载（IsDataLoaded 由 Rows 推出时无 setter，跳过）
        var metadataLoadedProp = typeof(ElementTable).GetProperty("IsDataLoaded");
        // The flag is set through reflection and only when the property has a setter. Otherwise
        // the table's own logic decides whether data counts as loaded.
        if (metadataLoadedProp != null && metadataLoadedProp.CanWrite)
        {
            metadataLoadedProp.SetValue(table, true);
        }
        // 标记原始行数：与 LoadTableDataOnDemand 相同，之后的增删行才会被保存识别
        table.MarkOriginalRowCount();

        System.Diagnostics.Debug.WriteLine($"Loaded {table.RowCount} rows with selective fields [{string.Join(", ", fieldNames)}] for table {table.Id} - {table.Name}");
    }

    /// <summary>
    /// Reads one table header at the current position, validates it against the config row size,
    /// and records where the rows start. It then seeks past the rows without reading them. The
    /// stream must sit at a table header, or at the last block, when this is called.
    /// </summary>
    private void LoadTableMetadata(ElementTable table, BinaryReader reader)
    {
        // 最后一个表（变长）：只记录位置，不加载
        if (table.IsVariableLengthTable)
        {
            // The last table has no header. Everything from here to the end of the file is treated
            // as a single opaque block.
            long blockStart = reader.BaseStream.Position;
            long fileEnd = reader.BaseStream.Length;
            long blockLength = fileEnd - blockStart;
            System.Diagnostics.Debug.WriteLine($"Last table ({table.Id}): skip raw block at 0x{blockStart:X8}, length={blockLength} (not loaded)");
            if (blockLength > 0)
            {
                // The block's length is stored in ActualTypeSize. For example, a block at 5000 in
                // a 25000-byte file gives DataOffset 5000 and ActualTypeSize 20000, which SaveData
                // uses to copy the block from the source file.
                table.DataOffset = blockStart;
                table.ActualTypeSize = (int)blockLength;
                table.RowCount = 0;
                table.RawData = null;
                reader.BaseStream.Seek(blockLength, SeekOrigin.Current);
            }
            else
            {
                // An empty block leaves ActualTypeSize at zero, so SaveData has nothing to copy
                // for it.
                table.RowCount = 0;
                table.ActualTypeSize = 0;
                table.DataOffset = 0;
            }
            return;
        }

        // At or past the end of the file the table simply has no rows, and the stream is not
        // moved.
        if (reader.BaseStream.Position >= reader.BaseStream.Length)
        {
            table.RowCount = 0;
            return;
        }

        // Fewer than 8 bytes cannot hold a type-size and row-count pair. RowCount becomes zero and
        // DataOffset is left unchanged.
        if (reader.BaseStream.Position + 8 > reader.BaseStream.Length)
        {
            table.RowCount = 0;
            return;
        }

        long headerStart = reader.BaseStream.Position;
        // The header is an Int32 type size, the byte length of one row, followed by an Int32 row
        // count.
        int typeSize = reader.ReadInt32();

        // 跳过 MD5 检查点
        if (IsProbablyMD5Hash(typeSize))
        {
            // When the first Int32 looks like hex text, it and the next Int32 are taken as an
            // 8-byte hash. The real type size follows them.
            reader.ReadInt32();
            typeSize = reader.ReadInt32();
        }

        // The row count is read only after any hash skip, so it belongs to the same header as
        // typeSize.
        int rowCount = reader.ReadInt32();

        // 计算预期大小
        int expectedSize = table.CalculateRowSize();

        bool needsScan = false;

        // 检查行数是否合理
        if (rowCount < 0 || rowCount > 100000)
        {
            // A row count outside 0 to 100000 is taken as a misaligned header.
            needsScan = true;
        }
        // 检查TypeSize是否合理
        else if (typeSize != expectedSize && expectedSize > 0)
        {
            // TypeSize不匹配，但先检查是否是合理的大小（允许一定差异）
            // .cfg 配置定义的可能不完整，实际TypeSize可能更大
            if (typeSize < 4 || typeSize > 10000)
            {
                // A type size that differs from the config is tolerated between 4 and 10000. A
                // larger file type size is expected when the config covers only some fields.
                needsScan = true;
            }
            else
            {
                // TypeSize可能更大（配置可能未完整定义所有字段）
                // 使用文件中的TypeSize，继续解析
                System.Diagnostics.Debug.WriteLine($"⚠ Table {table.Id}: Using file type_size={typeSize} (config={expectedSize}), row_count={rowCount}");
            }
        }

        // 自动扫描：如果发现数据异常，向后扫描最多1000字节寻找有效表头
        if (needsScan)
        {
            System.Diagnostics.Debug.WriteLine($"Table {table.Id} needs scan: typeSize={typeSize} (expected {expectedSize}), rowCount={rowCount}");
            // The scan always starts again from the original header position.
            reader.BaseStream.Seek(headerStart, SeekOrigin.Begin);

            bool foundHeader = false;
            // Every byte offset from 0 to 999 is tried. A candidate must have exactly the config
            // row size and a row count of 0 to 9999, which is stricter than the checks above.
            // Reading past the end of the file throws, and LoadData wraps that error.
            for (int offset = 0; offset < 1000; offset++) {
                reader.BaseStream.Seek(headerStart + offset, SeekOrigin.Begin);
                int testTypeSize = reader.ReadInt32();
                int testRowCount = reader.ReadInt32();

                if (testTypeSize == expectedSize && testRowCount >= 0 && testRowCount < 10000)
                {
                    System.Diagnostics.Debug.WriteLine($"✓ Found valid header at +{offset}: type_size={testTypeSize}, row_count={testRowCount}");
                    headerStart += offset;
                    typeSize = testTypeSize;
                    rowCount = testRowCount;
                    foundHeader = true;
                    break;
                }
            }

            if (!foundHeader)
            {
                // The exception reports the rejected row count and the original position.
                // headerStart has not moved at this point.
                throw new Exception($"Could not find valid header for table {table.Id} - {table.Name}. " + $"Invalid row count: {rowCount} at position {headerStart}");
            }

            // The stream is placed just past the chosen header, so DataOffset lands on the first
            // row.
            reader.BaseStream.Seek(headerStart + 8, SeekOrigin.Begin);
        }

        // The file's type size wins over the config. Every later read and write uses this value as
        // the row stride.
        table.ActualTypeSize = typeSize;
        table.RowCount = rowCount;
        // 延迟加载：只记录数据位置，不实际读取数据
        table.DataOffset = reader.BaseStream.Position;

        // 打印表信息用于调试
        int calculatedSize = table.CalculateRowSize();
        if (typeSize != calculatedSize)
        {
            System.Diagnostics.Debug.WriteLine($"⚠ Table {table.Id} - {table.Name}: type_size={typeSize}, expected={calculatedSize} (diff={typeSize - calculatedSize})");
        }
        else
        {
            System.Diagnostics.Debug.WriteLine($"✓ Table {table.Id} - {table.Name}: type_size={typeSize} matches config");
        }

        // 跳过数据块，不实际读取
        long dataSize = (long)typeSize * rowCount;
        // The product is computed as long so a large size times count cannot overflow int. A seek
        // past the end of the file is allowed, and the caller's end-of-file check stops the loop
        // on the next table.
        reader.BaseStream.Seek(dataSize, SeekOrigin.Current);
    }

    /// <summary>
    /// 按需加载表数据 - 支持延迟加载大表
    /// </summary>
    public void LoadTableDataOnDemand(ElementTable table, string dataPath)
    {
        // Loaded tables are skipped, so calling this from SaveData does not replace rows the user
        // has edited.
        if (table.IsDataLoaded)
            return;

        using var fileStream = new FileStream(dataPath, FileMode.Open, FileAccess.Read);
        using var reader = new BinaryReader(fileStream);

        // The header is not re-read. Everything comes from what LoadData recorded, so the file
        // must not have changed since then.
        reader.BaseStream.Seek(table.DataOffset, SeekOrigin.Begin);
        table.Rows.Clear();

        // The loop uses RowCount from the file header, not Rows.Count.
        for (int i = 0; i < table.RowCount; i++)
        {
            // A short read at the end of the file gives a shorter array, and ParseRowFromBytes
            // sets the fields it cannot reach to null.
            byte[] rowData = reader.ReadBytes(table.ActualTypeSize);
            var row = ParseRowFromBytes(table, rowData);
            table.Rows.Add(row);
        }

        // 标记原始行数（重要：在加载后立即标记，用于后续未保存更改检测）
        table.MarkOriginalRowCount();

        System.Diagnostics.Debug.WriteLine($"Loaded {table.RowCount} rows for table {table.Id} - {table.Name}");
    }

    /// <summary>
    /// 从文件读取指定行的完整行数据（用于搜索时按需加载）
    /// </summary>
    public Dictionary<string, object?>? LoadRecordFullData(ElementTable table, int rowIndex, string dataPath)
    {
        // A row index out of range, or a table whose rows were never located, gives null before
        // the file is opened.
        if (rowIndex < 0 || rowIndex >= table.RowCount || table.DataOffset <= 0)
            return null;

        try
        {
            // FileShare.Read lets this open succeed while other readers hold the file.
            using var fileStream = new FileStream(dataPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new BinaryReader(fileStream);

            // Rows are contiguous with a stride of ActualTypeSize. For example, with DataOffset
            // 1000, row 3 and a 96-byte row, the offset is 1000 + 3 × 96 = 1288.
            long rowOffset = table.DataOffset + (long)rowIndex * table.ActualTypeSize;
            // A row that would run past the end of the file gives null instead of a partial row.
            if (rowOffset + table.ActualTypeSize > fileStream.Length)
                return null;

            reader.BaseStream.Seek(rowOffset, SeekOrigin.Begin);
            byte[] rowData = reader.ReadBytes(table.ActualTypeSize);
            return ParseRowFromBytes(table, rowData);
        }
        catch (Exception ex)
        {
            // Any read or parse failure is logged and reported as null, so callers only need a
            // null check.
            System.Diagnostics.Debug.WriteLine("LoadRecordFullData: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The full record of a list-only row (see LoadTableFieldsSelectively), parsed from its own
    /// bytes with the values the row holds laid over them; null for any other row.
    /// </summary>
    public Dictionary<string, object?>? ParseListOnlyRow(ElementTable table, Dictionary<string, object?> row)
    {
        // The row qualifies only when _ListOnly is the boxed bool true and _RawData is a string.
        if (row.GetValueOrDefault("_ListOnly") is not true || row.GetValueOrDefault("_RawData") is not string rawHex)
            return null;
        // The spaces between hex pairs are removed because Convert.FromHexString accepts only
        // contiguous hex digits.
        var full = ParseRowFromBytes(table, Convert.FromHexString(rawHex.Replace(" ", "")));
        // The row's own values overwrite the parsed ones, so edits made to list fields survive.
        // The underscore keys are copied across too.
        foreach (var kvp in row)
            full[kvp.Key] = kvp.Value;
        // The result is marked as a full row, so running ParseListOnlyRow on it again returns
        // null.
        full["_ListOnly"] = false;
        return full;
    }

    /// <summary>
    /// Reads a table's header and all of its rows in one pass from the current position, leaving
    /// the stream just past the last row. Its header handling matches LoadTableMetadata, but its
    /// auto-scan criteria differ.
    /// </summary>
    private void LoadTableData(ElementTable table, BinaryReader reader)
    {
        if (reader.BaseStream.Position >= reader.BaseStream.Length)
        {
            System.Diagnostics.Debug.WriteLine($"Reached end of file at position {reader.BaseStream.Position}. No data for table {table.Name}");
            return;
        }

        if (reader.BaseStream.Position + 8 > reader.BaseStream.Length)
        {
            System.Diagnostics.Debug.WriteLine($"Not enough data for table header. Position: {reader.BaseStream.Position}, Length: {reader.BaseStream.Length}");
            return;
        }

        // 检查是否遇到了MD5哈希
        long startPos = reader.BaseStream.Position;
        // The first Int32 is usually the type size, but it may be the start of an 8-byte hash.
        int typeSize = reader.ReadInt32();
        
        // 检查是否是MD5哈希（特征：看起来像随机的16进制数）
        if (IsProbablyMD5Hash(typeSize))
        {
            System.Diagnostics.Debug.WriteLine($"Detected MD5 hash at position {startPos}, skipping 8 bytes");
            // Together with the read above, this discards 8 bytes before the real type size is
            // read.
            reader.ReadInt32(); // 跳过第二个哈希部分
            typeSize = reader.ReadInt32(); // 重新读取正确的TypeSize
        }
        
        // The stream now sits at the first row, unless the scan below moves it.
        int rowCount = reader.ReadInt32();

        // 打印调试信息
        System.Diagnostics.Debug.WriteLine($"Read table header at position {startPos}: TypeSize={typeSize}, RowCount={rowCount}");

        // 验证行数合理性
        if (rowCount < 0 || rowCount > 100000)
        {
            // Only an out-of-range row count triggers the scan here. A type-size mismatch is only
            // reported further down.
            System.Diagnostics.Debug.WriteLine($"Invalid row count {rowCount} at {startPos}, attempting auto-scan...");
            
            // 尝试在周围范围扫描
            reader.BaseStream.Seek(startPos, SeekOrigin.Begin);
            bool foundHeader = false;
            int expectedSize = table.CalculateRowSize();
            
            // Only 500 offsets are tried. A header is accepted when the type size is 1 to 9999 and
            // the row count is 0 to 99999, without comparing against the config size.
            for (int offset = 0; offset < 500; offset++)
            {
                reader.BaseStream.Seek(startPos + offset, SeekOrigin.Begin);
                int testTypeSize = reader.ReadInt32();
                int testRowCount = reader.ReadInt32();
                
                // 检查是否找到合理的类型大小和行数
                if (testTypeSize > 0 && testTypeSize < 10000 && testRowCount >= 0 && testRowCount < 100000)
                {
                    System.Diagnostics.Debug.WriteLine($"Found valid header at offset +{offset}: type_size={testTypeSize}, row_count={testRowCount} (expected size: {expectedSize})");
                    // The two reads in this iteration already left the stream at startPos + offset
                    // + 8, so rows are read from there without a seek.
                    startPos += offset;
                    typeSize = testTypeSize;
                    rowCount = testRowCount;
                    foundHeader = true;
                    break;
                }
            }
            
            if (!foundHeader)
            {
                // 转储周围字节以帮助调试
                reader.BaseStream.Seek(startPos, SeekOrigin.Begin);
                // Up to 32 bytes are dumped, fewer when the file ends sooner, to show the bytes
                // around the failed header.
                byte[] dumpBytes = reader.ReadBytes(Math.Min(32, (int)(reader.BaseStream.Length - startPos)));
                string hexDump = BitConverter.ToString(dumpBytes);
                throw new Exception($"Invalid row count: {rowCount} (0x{rowCount:X8}) at position {startPos}. Auto-scan failed. " + $"Hex dump: {hexDump}");
            }
        }

        // 比较文件中的TypeSize与配置计算的行大小
        int calculatedRowSize = table.CalculateRowSize();
        System.Diagnostics.Debug.WriteLine($"\n=== Table {table.Id} - {table.Name} ===");
        System.Diagnostics.Debug.WriteLine($"Type size from file: {typeSize} bytes");
        System.Diagnostics.Debug.WriteLine($"Expected from config: {calculatedRowSize} bytes");
        System.Diagnostics.Debug.WriteLine($"Row count: {rowCount}");

        // A mismatch is not fatal. Rows are still read with the file's stride, and fields are laid
        // out by the config.
        if (typeSize != calculatedRowSize)
        {
            System.Diagnostics.Debug.WriteLine($"WARNING: Size mismatch! Config may be incomplete or outdated.");
            System.Diagnostics.Debug.WriteLine($"Will use actual file size ({typeSize}) and parse best-effort.");
        }

        // Rows is replaced with exactly rowCount freshly parsed rows.
        table.Rows.Clear();

        for (int i = 0; i < rowCount; i++)
        {
            // 读取完整的行数据
            byte[] rowData = reader.ReadBytes(typeSize);

            // 解析行数据（最多解析到typeSize或config定义的大小中的较小者）
            var row = ParseRowFromBytes(table, rowData);
            table.Rows.Add(row);

            if (i == 0)
            {
                // Keys that start with an underscore, such as _RawData, are left out of the
                // first-row log.
                System.Diagnostics.Debug.WriteLine($"First row parsed: {string.Join(", ", row.Where(kv => !kv.Key.StartsWith("_")).Select(kv => $"{kv.Key}={kv.Value}"))}");
            }
        }
    }

    /// <summary>
    /// 检查一个int值是否可能是MD5哈希的一部分
    /// </summary>
    private bool IsProbablyMD5Hash(int value)
    {
        // MD5哈希通常是随机的，特征是看起来像16进制字符
        byte[] bytes = BitConverter.GetBytes(value);
        // All four bytes must be ASCII hex digits. For example, 0x61626364 is stored little-endian
        // as 'd','c','b','a', which gives true, while any value containing a zero byte gives
        // false.
        foreach (byte b in bytes)
        {
            // 如果字节看起来像ASCII十六进制字符（0-9, a-f, A-F）
            if ((b >= '0' && b <= '9') || (b >= 'a' && b <= 'f') || (b >= 'A' && b <= 'F'))
                continue;
            return false; // 非十六进制字符，不是MD5
        }
        return true; // 看起来像十六进制
    }

    private Dictionary<string, object?> ParseRowFromBytes(ElementTable table, byte[] rowData)
    {
        // Decodes one row's bytes by walking the configured fields in order. The result maps each
        // field name to a value, or to null when the bytes run out or decoding fails.
        var row = new Dictionary<string, object?>();
        // The whole row is kept as hex, for example bytes 0x0A and 0xFF become "0A FF".
        // SerializeRowToBytes uses it as the base, so bytes the config does not cover are written
        // back unchanged.
        row["_RawData"] = BitConverter.ToString(rowData).Replace("-", " ");
        int offset = 0;

        // Field offsets come only from the sum of configured sizes, so the config's field order
        // must match the on-disk order.
        foreach (var field in table.Fields)
        {
            // 关键：检查是否还有足够的数据
            if (offset >= rowData.Length)
            {
                // 如果数据已耗尽，将剩余字段设置为null，而不是默认值
                // 这样前面字段的潜在数据不会被覆盖
                row[field.Name] = null;
                // Every field from here to the end is set to null, so the row still has a key for
                // each configured field.
                for (int i = table.Fields.IndexOf(field) + 1; i < table.Fields.Count; i++)
                {
                    row[table.Fields[i].Name] = null;
                }
                // The key pairs table id with row length, for example "5_80", so one warning is
                // logged per table and row size, not per row.
                string truncKey = $"{table.Id}_{rowData.Length}";
                if (!_loggedRowTruncation.Contains(truncKey))
                {
                    _loggedRowTruncation.Add(truncKey);
                    System.Diagnostics.Debug.WriteLine($"WARNING: Table {table.Id} ({table.Name}): row data length {rowData.Length} < config size - fields from '{field.Name}' onward skipped (file may be older than config)");
                }
                break;
            }

            try
            {
                // 计算这个字段需要的字节数
                int fieldSize = field.GetByteSize();
                
                // 关键：确保不会读越界（但不强制要求完整的字段）
                if (offset + fieldSize > rowData.Length)
                {
                    // A field that crosses the end of the row is only warned about here. The type
                    // arms below check bounds themselves.
                    System.Diagnostics.Debug.WriteLine($"WARNING: Field '{field.Name}' size {fieldSize} at offset {offset} exceeds available data {rowData.Length - offset}");
                    // 调整字段大小为实际可用大小
                    fieldSize = rowData.Length - offset;
                }

                // 根据类型解析数据
                object value = field.DataType.ToLower() switch
                {
                    "int32" when offset + 4 <= rowData.Length => BitConverter.ToInt32(rowData, offset),
                    "float" when offset + 4 <= rowData.Length => BitConverter.ToSingle(rowData, offset),
                    "double" when offset + 8 <= rowData.Length => BitConverter.ToDouble(rowData, offset),
                    "int64" when offset + 8 <= rowData.Length => BitConverter.ToInt64(rowData, offset),
                    // 处理wstring:N格式的定长字符串
                    // 例如"wstring:28"表示占28字节的UTF-16字符串
                    string dt when dt.StartsWith("wstring:") => 
                        ParseWStringFromBytes(rowData, offset, 
                            int.Parse(dt.Split(':')[1])), // N是字节数
                    // 处理byte:N格式的动态大小二进制数据
                    // 例如"byte:16"可能表示16字节的二进制数据
                    string dt when dt.StartsWith("byte:") =>
                        ParseByteArrayFromBytes(rowData, offset, 
                            Math.Min(int.Parse(dt.Split(':')[1]), rowData.Length - offset)), // 实际需要多少字节
                    // 未知类型的情况：尝试读取足够的数据作为Int32
                    _ => (offset + 4 <= rowData.Length) ? BitConverter.ToInt32(rowData, offset) : 0
                };

                // For example, an int32 field at offset 78 in an 80-byte row fails its guard,
                // falls through to the default arm and becomes 0, while a wstring there throws and
                // is caught as null. int.Parse on a malformed N in wstring:N or byte:N also throws
                // and is caught below.
                row[field.Name] = value;
                // The offset follows the config sizes, not the file's type size. Bytes past the
                // last configured field are left unparsed; the save keeps them from _RawData.
                offset += field.GetByteSize();
            }
            catch (Exception ex)
            {
                // Errors are per field. The field becomes null and parsing resumes at the next
                // configured offset.
                System.Diagnostics.Debug.WriteLine($"ERROR: Field '{field.Name}' at offset {offset}: {ex.Message}");
                // 出错时设置为null而不是默认值
                row[field.Name] = null;
                offset += field.GetByteSize(); // 尝试继续
            }
        }

        // Fields after a truncation point are present as null, not missing.
        return row;
    }

    /// <summary>
    /// 从字节数组中解析宽字符串（UTF-16LE）
    /// </summary>
    private string ParseWStringFromBytes(byte[] data, int offset, int maxBytes)
    {
        // 确保偏移和长度有效
        if (offset + maxBytes > data.Length)
        {
            // The caller must provide maxBytes bytes from offset, otherwise this throws, which
            // ParseRowFromBytes turns into a null field.
            throw new Exception($"Not enough data for wstring. Need {maxBytes} bytes at offset {offset}, " + 
                              $"but only {data.Length - offset} available");
        }

        // 寻找字符串的实际结尾（双字节的null终止符）
        int actualLength = 0;
        bool foundNull = false;
        // The search runs in 2-byte steps from the field start, looking for a zero code unit. For
        // example, 41 00 42 00 00 00 stops at i = 4, which gives "AB".
        for (int i = 0; i < maxBytes - 1; i += 2)
        {
            if (data[offset + i] == 0 && data[offset + i + 1] == 0)
            {
                actualLength = i;
                foundNull = true;
                break;
            }
        }

        // 如果没有找到null，使用整个缓冲区
        if (!foundNull)
        {
            // With no terminator the whole field is decoded, so a completely full field keeps
            // every character.
            actualLength = maxBytes;
        }

        // A field that starts with a zero code unit is the empty string.
        if (actualLength == 0)
            return string.Empty;

        try
        {
            // Encoding.Unicode is UTF-16 little-endian, the same encoding SerializeWStringToBytes
            // writes.
            return System.Text.Encoding.Unicode.GetString(data, offset, actualLength);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"WARNING: Failed to decode wstring at offset {offset}, " + 
                                              $"length {actualLength}: {ex.Message}");
            return string.Empty;
        }
    }

    /// <summary>
    /// 从字节数组中解析二进制数据
    /// </summary>
    private byte[] ParseByteArrayFromBytes(byte[] data, int offset, int length)
    {
        // The caller has already clamped length to the bytes left in the row, so the copy stays in
        // bounds.
        byte[] result = new byte[length];
        Array.Copy(data, offset, result, 0, length);
        return result;
    }

    /// <summary>读取固定长度的UTF-16LE字符串（保留，用于直接流读取）</summary>
    private string ReadWStringFixed(BinaryReader reader, int maxLength)
    {
        // maxLength counts UTF-16 characters, so 16 characters read 32 bytes.
        int byteCount = maxLength * 2;
        byte[] bytes = reader.ReadBytes(byteCount);

        // Only a zero code unit sets the length. A buffer with no terminator leaves actualLength
        // at zero and returns the empty string.
        int actualLength = 0;
        for (int i = 0; i < bytes.Length - 1; i += 2)
        {
            if (bytes[i] == 0 && bytes[i + 1] == 0)
            {
                actualLength = i;
                break;
            }
        }

        if (actualLength == 0)
            return string.Empty;

        return System.Text.Encoding.Unicode.GetString(bytes, 0, actualLength);
    }

    /// <summary>读取变长UTF-16LE字符串（保留）</summary>
    private string ReadWString(BinaryReader reader)
    {
        // The prefix is a UInt16 count of UTF-16 characters, not bytes, matching what WriteWString
        // writes.
        ushort length = reader.ReadUInt16();
        if (length > 10000)
        {
            // The reported position steps back 2 bytes to point at the prefix itself.
            throw new Exception($"Invalid wstring length: {length} (0x{length:X4}) at position {reader.BaseStream.Position - 2}");
        }
        if (length == 0)
            return string.Empty;

        // Two bytes are read per character, so a prefix of 5 reads 10 bytes.
        byte[] bytes = reader.ReadBytes(length * 2);
        return System.Text.Encoding.Unicode.GetString(bytes);
    }

    /// <summary>读取二进制数据（保留）</summary>
    private byte[] ReadByteArray(BinaryReader reader, int length)
    {
        return reader.ReadBytes(length);
    }

    /// <summary>
    /// 保存时使用指定的头与版本布局；当 sourcePath 非空时，变长表（最后一个表）使用源文件块。
    /// </summary>
    public void SaveData(List<ElementTable> tables, string dataPath, int fileVersion = 0x100000A2, int fileTimestamp = 0x591038B1, string? sourcePath = null)
    {
        // When dataPath and sourcePath name the same file, the new file is written beside it and
        // moved over it at the end, so rows and the last block are read from the untouched source.
        bool overSource = !string.IsNullOrEmpty(sourcePath) && Path.GetFullPath(sourcePath) == Path.GetFullPath(dataPath);
        // The writer creates or truncates its target. When saving over the source, that target is
        // the ".tmp" file, so the source stays readable for the whole loop.
        using var fileStream = new FileStream(overSource ? dataPath + ".tmp" : dataPath, FileMode.Create, FileAccess.Write);
        using var writer = new BinaryWriter(fileStream);

        // The header is written exactly as given, and the defaults apply when the caller passes
        // none.
        writer.Write(fileVersion);
        writer.Write(fileTimestamp);

        // The layout is chosen from the low byte of the version, by the same rule LoadData uses,
        // so the trailers match those a load of this version would skip.
        var layout = GetLayoutForVersion(fileVersion & 0xFF);

        for (int i = 0; i < tables.Count; i++)
        {
            var table = tables[i];
            // Padding is written after the second-to-last table, which is the same file position
            // where LoadData skips it, just before the last table.
            bool isSecondToLast = i == tables.Count - 2;

            // IsVariableLengthTable is what LoadData set for the last list entry. That table is
            // written without a header.
            if (table.IsVariableLengthTable)
            {
                // 变长表（最后一个表）保存
                // 如果使用延迟加载且该表未加载，优先使用原始数据
                if (table.RawData != null)
                {
                    // 优先使用原始数据
                    writer.Write(table.RawData);
                    // RawData, when set, takes priority over copying from the source.
                    System.Diagnostics.Debug.WriteLine($"Wrote last table ({table.Id}) raw data: {table.RawData.Length} bytes");
                }
                else if (table.DataOffset >= 0 && table.ActualTypeSize > 0 && !string.IsNullOrEmpty(sourcePath) && File.Exists(sourcePath))
                {
                    // 使用延迟加载：从源文件直接复制该表数据
                    using var sourceStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // The copy starts at the offset LoadData recorded, so sourcePath must be the
                    // file that was loaded.
                    sourceStream.Seek(table.DataOffset, SeekOrigin.Begin);
                    const int copyBufferSize = 1024 * 1024; // 1MB缓冲
                    // The buffer is the smaller of the block size and 1 MiB, so small blocks do
                    // not allocate a full megabyte.
                    var buffer = new byte[Math.Min(table.ActualTypeSize, copyBufferSize)];
                    int remaining = table.ActualTypeSize;
                    while (remaining > 0)
                    {
                        int toRead = Math.Min(remaining, buffer.Length);
                        int read = sourceStream.Read(buffer, 0, toRead);
                        // The copy stops early if the source ends before ActualTypeSize bytes have
                        // been read.
                        if (read <= 0) break;
                        writer.Write(buffer, 0, read);
                        remaining -= read;
                    }
                    System.Diagnostics.Debug.WriteLine($"Wrote last table ({table.Id}) from source file: {table.ActualTypeSize} bytes");
                }
                else
                {
                    // 该表未加载且无原始数据或源文件：跳过
                    System.Diagnostics.Debug.WriteLine($"⚠ Last table ({table.Id}) skipped (not loaded, no source path)");
                }
                // Nothing is written after the last table: no checkpoint, no metadata and no
                // padding.
                continue;
            }

            // 处理空表
            if (table.IsEmpty)
            {
                // 写入空表：TypeSize=4 (假设空表用这个大小) 和 RowCount=0
                writer.Write(4);
                // An empty table is a header with type size 4 and row count 0, with no row bytes.
                writer.Write(0);
                System.Diagnostics.Debug.WriteLine($"Wrote empty table {table.Id} - {table.Name}");
            }
            else
            {
                // 正常表保存（未按需加载的表先从源文件读入行）
                if (!table.IsDataLoaded && !string.IsNullOrEmpty(sourcePath))
                    LoadTableDataOnDemand(table, sourcePath);
                // Tables that were never opened are read from the source first. Otherwise
                // SaveTableData would write only their in-memory Rows.
                SaveTableData(table, writer);
            }

            // 按版本布局写入 8 字节 MD5 检查点（布局中指定的表后）
            if (layout.Md5CheckpointAfterTableIds.Contains(table.Id))
            {
                // The checkpoint is written as 8 zero bytes, and LoadData skips those bytes
                // unread.
                byte[] zeros = new byte[8];
                writer.Write(zeros);
                System.Diagnostics.Debug.WriteLine($"Wrote MD5 checkpoint after table {table.Id}");
            }
            // 保存元数据块（布局中指定的表之后）—— 逐字节匹配原始数据
            else if (layout.MetadataBlockAfterTableIds.Contains(table.Id) && 
                     _metadataByTableId.TryGetValue(table.Id, out byte[]? metaBytes) && metaBytes != null && metaBytes.Length > 0)
            {
                // The stored bytes include the leading Int32 pair, and for table 22 the trailing
                // Int32, so they are written back unchanged.
                writer.Write(metaBytes);
                System.Diagnostics.Debug.WriteLine($"Wrote metadata block after table {table.Id}: {metaBytes.Length} bytes");
            }
            else if (layout.MetadataBlockAfterTableIds.Contains(table.Id))
            {
                // 即使没有元数据块，也必须写入8字节标记（0, 0）以保证文件结构完整
                writer.Write(0); // Int32 = 0
                // Without a stored block the marker is 8 zero bytes, or 12 for table 22, matching
                // the extra Int32 LoadData reads for that table.
                writer.Write(0); // Int32 = 0 (长度=0)
                if (table.Id == 22) writer.Write(0); // 表22额外一个int
                System.Diagnostics.Debug.WriteLine($"Wrote empty metadata after table {table.Id}");
            }
            // 最后一个表之前的填充
            else if (isSecondToLast && layout.PaddingBeforeLastTableBytes > 0)
            {
                // These zero bytes match what LoadData skips before the last table. Because of the
                // else-if chain, they are written only when this table has no checkpoint or
                // metadata block.
                byte[] padding = new byte[layout.PaddingBeforeLastTableBytes];
                writer.Write(padding);
                System.Diagnostics.Debug.WriteLine($"Wrote {layout.PaddingBeforeLastTableBytes}-byte padding before last table");
            }
        }

        System.Diagnostics.Debug.WriteLine($"Save complete. File size: {fileStream.Position} bytes");
        // The writer is disposed here so the temp file is closed before the move. The later
        // dispose from the using declaration has no further effect.
        writer.Dispose();
        // File.Move with overwrite replaces the source with the finished temp file in one step.
        if (overSource)
            File.Move(dataPath + ".tmp", dataPath, true);
    }

    /// <summary>
    /// Writes one table's header and rows. The row count is taken from Rows.Count, so added and
    /// deleted rows change the count written.
    /// </summary>
    private void SaveTableData(ElementTable table, BinaryWriter writer)
    {
        // 使用原始文件中的 TypeSize（保持不变）
        int typeSize = table.ActualTypeSize > 0 ? table.ActualTypeSize : table.CalculateRowSize();

        // The file's original type size is reused so the row stride does not change. The config
        // size is used only when none was recorded.
        writer.Write(typeSize);
        writer.Write(table.Rows.Count);

        System.Diagnostics.Debug.WriteLine($"Writing table {table.Id} - {table.Name}: type_size={typeSize}, row_count={table.Rows.Count}");

        // 写入每行数据
        foreach (var row in table.Rows)
        {
            // 创建完整大小的行并序列化（列表行先由自身字节补全）
            byte[] rowBytes = SerializeRowToBytes(table, ParseListOnlyRow(table, row) ?? row, typeSize);
            // List-only rows are first rebuilt to full rows from their raw bytes, so unrequested
            // fields are written with their original values.
            writer.Write(rowBytes);
        }
    }

    /// <summary>
    /// Builds exactly typeSize bytes for one row, writing each configured field at its config
    /// offset over the row's original bytes.
    /// </summary>
    private byte[] SerializeRowToBytes(ElementTable table, Dictionary<string, object?> row, int typeSize)
    {
        // 创建字节数组，大小等于 typeSize
        byte[] rowBytes = new byte[typeSize];
        int offset = 0;
        // 行的原始字节作底：配置字段之后未解析的字节保持原值
        if (row.GetValueOrDefault("_RawData") is string rawHex)
        {
            // The original bytes are the base. For example, with a 100-byte type size and an
            // 80-byte config, bytes 80 to 99 keep their file values, or are zero for a row with no
            // _RawData.
            byte[] original = Convert.FromHexString(rawHex.Replace(" ", ""));
            Array.Copy(original, rowBytes, Math.Min(original.Length, typeSize));
        }

        // 序列化各个字段（只序列化配置中定义的字段）
        foreach (var field in table.Fields)
        {
            // A field missing from the row takes its type's default value. A field present with
            // value null is written as zero below.
            object? value = row.ContainsKey(field.Name) ? row[field.Name] : GetDefaultValue(field);

            switch (field.DataType.ToLower())
            {
                case "int32":
                    // Convert.ToInt32 accepts strings and other numbers as well as int, so edited
                    // values of other types still serialize.
                    byte[] intBytes = BitConverter.GetBytes(Convert.ToInt32(value ?? 0));
                    intBytes.CopyTo(rowBytes, offset);
                    break;
                case "float":
                    byte[] floatBytes = BitConverter.GetBytes(Convert.ToSingle(value ?? 0f));
                    floatBytes.CopyTo(rowBytes, offset);
                    break;
                case "double":
                    byte[] doubleBytes = BitConverter.GetBytes(Convert.ToDouble(value ?? 0d));
                    doubleBytes.CopyTo(rowBytes, offset);
                    break;
                case "int64":
                    long int64Val = Convert.ToInt64(value ?? 0L);
                    // A value of another numeric type is still converted, but it is logged first.
                    if (value != null && value.GetType() != typeof(long) && value.GetType() != typeof(int))
                    {
                        System.Diagnostics.Debug.WriteLine($"⚠ int64 field has unexpected type: {value.GetType().Name}, value={value}");
                    }
                    byte[] int64Bytes = BitConverter.GetBytes(int64Val);
                    int64Bytes.CopyTo(rowBytes, offset);
                    break;
                // 处理wstring:N格式的定长字符串
                case string dt when dt.StartsWith("wstring:"):
                {
                    // N is the field size in bytes, the same count ParseRowFromBytes uses when
                    // reading.
                    int maxStringSize = int.Parse(dt.Split(':')[1]);
                    SerializeWStringToBytes(rowBytes, offset, value?.ToString() ?? "", maxStringSize);
                    break;
                }
                // 处理byte:N格式的动态大小二进制数据
                case string dt when dt.StartsWith("byte:"):
                {
                    int binSize = int.Parse(dt.Split(':')[1]);
                    // A value that is not a byte array is written as N zero bytes.
                    byte[] binData = value as byte[] ?? new byte[binSize];
                    int toCopy = Math.Min(binData.Length, binSize);
                    Array.Copy(binData, 0, rowBytes, offset, toCopy);
                    // 其余位置保持为0
                    if (toCopy < binSize)
                    {
                        // The explicit zero fill is needed because rowBytes already holds the
                        // original bytes, which would otherwise remain after a shorter array.
                        Array.Fill(rowBytes, (byte)0, offset + toCopy, binSize - toCopy);
                    }
                    break;
                }
                // 未知类型的情况：默认按Int32处理
                default:
                    // Unknown types take 4 bytes as Int32, matching the default arm of the parser.
                    byte[] defaultBytes = BitConverter.GetBytes(Convert.ToInt32(value ?? 0));
                    defaultBytes.CopyTo(rowBytes, offset);
                    break;
            }

            // The offset advances by the configured size whatever was written, so every field
            // stays at the same offset the parser reads it from.
            offset += field.GetByteSize();
        }

        // The array is exactly typeSize long, so every row written has the same stride.
        return rowBytes;
    }

    /// <summary>
    /// 将宽字符串序列化到字节数组中
    /// maxBytes: 字节数
    /// </summary>
    private void SerializeWStringToBytes(byte[] data, int offset, string? value, int maxBytes)
    {
        // 所有字符串字段都使用固定长度，不能改变
        // 如果值为null或空，全部用0填充
        if (string.IsNullOrEmpty(value))
        {
            // An empty or null string zeroes the whole field.
            Array.Fill(data, (byte)0, offset, maxBytes);
            return;
        }

        byte[] valueBytes = System.Text.Encoding.Unicode.GetBytes(value);

        // A string with fewer UTF-16 bytes than the field is copied as is, without truncation.
        if (valueBytes.Length < maxBytes)
        {
            // 字符串较短：填充null，保持原字段大小
            Array.Copy(valueBytes, 0, data, offset, valueBytes.Length);
            // 后续字节已被调用者zero-initialized（new byte[] 默认0）
        }
        else
        {
            // 字符串过长：必须截断！
            // 保证字节数正确（不超过maxBytes）
            int safeMaxBytes = maxBytes;
            
            // 确保偶数对齐（UTF-16字符=2字节）
            if (safeMaxBytes % 2 != 0) safeMaxBytes--;
            
            // Overlong strings are cut to an even byte count. For example, 20 characters (40
            // bytes) in a 28-byte field keep 14 characters, and a 27-byte field keeps 26 bytes.
            Array.Copy(valueBytes, 0, data, offset, safeMaxBytes);
            System.Diagnostics.Debug.WriteLine($"WARNING: String truncated from {valueBytes.Length} to {safeMaxBytes} bytes (maxBytes={maxBytes})");
        }
    }

    /// <summary>
    /// 写入固定长度的宽字符串
    /// maxLength: 字符数（不是字节数）
    /// </summary>
    private void WriteWStringFixed(BinaryWriter writer, string? value, int maxLength)
    {
        // 创建缓冲区，长度为 maxLength * 2 字节
        byte[] buffer = new byte[maxLength * 2];

        if (!string.IsNullOrEmpty(value))
        {
            byte[] valueBytes = System.Text.Encoding.Unicode.GetBytes(value);
            // 计算可以复制的字节数（留一个空间给null终止符）
            int toCopy = Math.Min(valueBytes.Length, (maxLength - 1) * 2);
            // One character is reserved for the terminator. For example, with maxLength 16 the
            // buffer is 32 bytes and holds at most 30 bytes of text.
            Array.Copy(valueBytes, 0, buffer, 0, toCopy);
        }

        // 写入完整的 maxLength * 2 字节（后面填充null）
        writer.Write(buffer);
    }

    /// <summary>
    /// 写入变长宽字符串（包含长度前缀）
    /// </summary>
    private void WriteWString(BinaryWriter writer, string value)
    {
        // The prefix counts UTF-16 characters, matching ReadWString, which reads twice that many
        // bytes.
        writer.Write((ushort)value.Length);
        if (value.Length > 0)
        {
            byte[] bytes = System.Text.Encoding.Unicode.GetBytes(value);
            writer.Write(bytes);
        }
    }

    /// <summary>
    /// Supplies the value SerializeRowToBytes writes for a field the row lacks. Each default
    /// serializes to all-zero bytes.
    /// </summary>
    private object? GetDefaultValue(ElementField field)
    {
        // For byte:N the default is a zeroed array of exactly N bytes.
        return field.DataType.ToLower() switch
        {
            "int32" => 0,
            "float" => 0f,
            "double" => 0d,
            "int64" => 0L,
            string dt when dt.StartsWith("wstring:") => "",
            string dt when dt.StartsWith("byte:") => new byte[int.Parse(dt.Split(':')[1])],
            _ => 0
        };
    }
}
