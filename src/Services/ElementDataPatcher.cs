/*
 * Writes an edited copy of the element data file by patching bytes read from the source file,
 * rather than rebuilding the file from the table models. SaveData first checks loaded tables for
 * row-count or structure changes. If any are found, PatchWithStructureChanges rebuilds each such
 * table inside a resized buffer, shifts the DataOffset of every later table by the size
 * difference, and then patches dirty records in the other tables. Otherwise only rows whose IDs
 * appear in the dirty-record map are reserialized at their existing offsets. SerializeRowToBytes
 * produces every row's bytes by layering field values over the row's stored raw bytes and storing
 * the result back on the row. The dirty map must be set through SetDirtyRecords before saving, and
 * the optional callback runs only after the written file passes verification.
 */
using System.Diagnostics;
using System.IO;
using DalsaLix.Models;

namespace DalsaLix.Services;

/// <summary>
/// 使用原文件Patch方式保存elements.data
/// 支持内存优化：只补丁已加载的表，未加载的表保持原文件不变
/// Enhanced with Dirty Data tracking for optimized saves
/// </summary>
public class ElementDataPatcher
{
    private readonly ElementDataReaderV2 _reader;
    private System.Action<string>? _saveCallback;

    // Dirty Data tracking: TableId -> Set of Record IDs that have been modified
    private Dictionary<int, HashSet<int>> _dirtyRecords = new();

    public ElementDataPatcher()
    {
        _reader = new ElementDataReaderV2();
    }

    /// <summary>
    /// Set the dirty records to be used during saving
    /// </summary>
    public void SetDirtyRecords(Dictionary<int, HashSet<int>> dirtyRecords)
    {
        // A null map becomes an empty one, so later lookups never fail. A non-null map is kept by
        // reference, so entries the caller adds before SaveData are used by the save.
        _dirtyRecords = dirtyRecords ?? new Dictionary<int, HashSet<int>>();
    }
    
    /// <summary>
    /// The callback receives the target path and runs only at the end of a SaveData call that wrote
    /// the file and passed the size check.
    /// </summary>
    public void SetSaveCallback(System.Action<string> callback)
    {
        _saveCallback = callback;
    }
    
    /// <summary>
    /// 保存数据 - 使用原文件Patch方式（支持变长表和行数改变）
    /// </summary>
    public long SaveData(List<ElementTable> tables, string sourcePath, string targetPath)
    {
        // 读取原始文件
        var originalData = File.ReadAllBytes(sourcePath);

        // Check if any table has HasStructureChange = true
        // IMPORTANT: We need to check BEFORE using patch mode, because patch mode
        // cannot handle structure changes correctly (it assumes row count hasn't changed)
        Debug.WriteLine($"\n===== SaveData: Checking for structure changes =====");
        // This loop only logs; the query that follows decides which save mode runs.
        foreach (var t in tables.Where(t => t.IsDataLoaded))
        {
            Debug.WriteLine($"Table {t.Id} ({t.Name}): OriginalRowCount={t.OriginalRowCount}, CurrentRowCount={t.Rows.Count}, HasRowCountChanged={t.HasRowCountChanged}");
        }

        // Tables whose data is not loaded are never considered here, since their rows are not in
        // memory and their bytes are carried over from the source unchanged.
        var tablesWithStructureChange = tables.Where(t => t.IsDataLoaded &&
            (t.HasRowCountChanged || t.HasStructureChange)).ToList();

        if (tablesWithStructureChange.Any())
        {
            Debug.WriteLine($"\n⚠ STRUCTURE CHANGES detected in {tablesWithStructureChange.Count} table(s):");
            foreach (var t in tablesWithStructureChange)
            {
                Debug.WriteLine($"  - Table {t.Id} ({t.Name}): {t.OriginalRowCount} -> {t.Rows.Count} rows (delta: {t.Rows.Count - t.OriginalRowCount})");
            }
            // Use structure-aware method that properly handles size changes
            originalData = PatchWithStructureChanges(tables, originalData);
        }
        else
        {
            // No structure changes - use optimized dirty-record patch mode
            Debug.WriteLine($"\n✓ No structure changes - using optimized dirty-record patch mode");
            var tablesPatched = 0;
            var totalRecordsPatched = 0;

            // Get dirty records grouped by table
            var recordsByTable = GetDirtyRecordsByTable();

            // Tables that pass these checks but have no entry in the dirty map are left byte for
            // byte as read from the source file.
            foreach (var table in tables)
            {
                // 跳过未加载、空表或变长表
                if (!table.IsDataLoaded || table.IsEmpty || table.IsVariableLengthTable)
                    continue;

                // 验证表必须有正确的数据结构
                if (table.DataOffset >= 0 && table.RowCount > 0 && table.Rows.Count > 0)
                {
                    // Only patch tables that have dirty records
                    if (recordsByTable.ContainsKey(table.Id))
                    {
                        var dirtyIds = recordsByTable[table.Id];
                        Debug.WriteLine($"  Table {table.Id} ({table.Name}): {dirtyIds.Count} dirty records");

                        // Rows are written into originalData in place, and this branch never
                        // resizes the array, so the output is exactly as long as the source.
                        PatchDirtyRecords(table, originalData, dirtyIds);
                        tablesPatched++;
                        totalRecordsPatched += dirtyIds.Count;
                    }
                }
            }

            Debug.WriteLine($"Patched {totalRecordsPatched} dirty records in {tablesPatched} tables (optimized mode)");
        }
        
        // 写入文件
        File.WriteAllBytes(targetPath, originalData);

        // 验证保存成功
        var actualSize = originalData.Length; // Track actual file size for verification
        // The check compares the written file's length with the array length. On a mismatch an
        // IOException is thrown, so the callback is skipped and no size is returned.
        if (!VerifyFileIntegrity(targetPath, actualSize))
        {
            throw new IOException($"File verification failed after save. Expected size: {actualSize}, File may be corrupted.");
        }

        // 直接调用保存回调
        _saveCallback?.Invoke(targetPath);
        
        // Return the actual file size we wrote (not the original file size on disk)
        return actualSize;
    }
    
    /// <summary>
    /// 处理有结构变化的情况（行数改变）
    /// 需要重建整个数据段，因为行数改变会导致偏移变化
    /// </summary>
    private byte[] PatchWithStructureChanges(List<ElementTable> tables, byte[] originalData)
    {
        Debug.WriteLine($"\n===== PatchWithStructureChanges Started =====");
        Debug.WriteLine($"Original file size: {originalData.Length:N0} bytes");

        // newData starts as the same array as the source bytes. Each processed table replaces it
        // with a newly allocated buffer of the adjusted size, and the last buffer is the one
        // returned.
        var newData = originalData;

        // 按DataOffset排序有结构变化的已加载表
        var orderedTables = tables.Where(t => t.IsDataLoaded &&
            (t.HasRowCountChanged || t.HasStructureChange)).OrderBy(t => t.DataOffset).ToList();

        Debug.WriteLine($"Processing {orderedTables.Count} table(s) with structure changes\n");

        // Tables are handled in ascending DataOffset order because each rebuild shifts every later
        // table's DataOffset. When a later table's turn comes, its offset therefore already points
        // into the current buffer. For example, if table A grows by 200 bytes, a table B that was
        // at 9000 is handled at 9200.
        foreach (var changedTable in orderedTables)
        {
            Debug.WriteLine($"--- Processing Table {changedTable.Id} ({changedTable.Name}) ---");

            // Special logging for Table 106
            if (changedTable.Id == 106)
            {
                Debug.WriteLine($"  ⚠️  SPECIAL TABLE 106 DETECTED - Extra validation enabled");
                Debug.WriteLine($"  This table is known to be sensitive to structure changes");
            }

            // 保守起见保存整个表
            var originalRowCount = changedTable.OriginalRowCount;
            // The rebuilt table receives every row currently in memory. rowSize serves both as the
            // per-row serialized size and as the measure of where the old table ended.
            var newRowCount = changedTable.Rows.Count;
            var rowSize = changedTable.ActualTypeSize;

            // CRITICAL: Validate row counts before any processing
            if (originalRowCount < 0 || newRowCount < 0)
            {
                Debug.WriteLine($"  ⚠⚠⚠ CRITICAL: Invalid row count! Original={originalRowCount}, New={newRowCount}");
                // This is thrown before this table's buffer is allocated, so this table's bytes
                // and the later tables' offsets are left as the previous iteration set them.
                throw new InvalidOperationException($"Table {changedTable.Id}: Invalid row count detected");
            }

            if (originalRowCount == 0 && newRowCount > 0)
            {
                Debug.WriteLine($"  ⚠️  WARNING: OriginalRowCount=0 but NewRowCount={newRowCount}");
                Debug.WriteLine($"  This may indicate table wasn't properly loaded before changes");
            }

            // Worked example: 10 original rows and 12 new rows of 100 bytes give changeSize = 200.
            // Deleting rows gives a negative value and a smaller buffer.
            var changeSize = (newRowCount - originalRowCount) * rowSize;
            Debug.WriteLine($"  OriginalRowCount: {originalRowCount}");
            Debug.WriteLine($"  NewRowCount: {newRowCount}");
            Debug.WriteLine($"  RowSize: {rowSize} bytes");
            Debug.WriteLine($"  SizeChange: {changeSize:+#;-#;0} bytes");
            Debug.WriteLine($"  DataOffset (header at): {changedTable.DataOffset - 8}");

            // 构建新的数据
            var rebuildResult = new byte[newData.Length + changeSize];

            Debug.WriteLine($"  New file size: {rebuildResult.Length:N0} bytes (delta: {changeSize:+#;-#;0})");

            // 复制表头之前的数据
            var headerStart = changedTable.DataOffset - 8;
            Debug.WriteLine($"  Copying {headerStart:N0} bytes BEFORE table header");

            // The 8-byte table header sits directly before DataOffset. Everything up to the
            // header's start, including tables rebuilt earlier in this loop, is copied unchanged.
            Array.Copy(newData, 0, rebuildResult, 0, headerStart);

            // 写入8字节表头
            var currentPos = headerStart;
            Debug.WriteLine($"  Writing header at position {currentPos}: rowSize={rowSize}, rowCount={newRowCount}");

            // The header is rewritten as two 32-bit values, row size then new row count, in the
            // byte order BitConverter uses on the running platform.
            BitConverter.GetBytes(rowSize).CopyTo(rebuildResult, currentPos);
            BitConverter.GetBytes(newRowCount).CopyTo(rebuildResult, currentPos + 4);
            currentPos += 8;

            // 写入数据行
            Debug.WriteLine($"  Writing {newRowCount} rows starting at position {currentPos}");

            var rowIndex = 0;
            foreach (var row in changedTable.Rows)
            {
                // Each row is serialized over its own raw bytes, so fields absent from the row
                // keep their original values. A length mismatch aborts the save because every
                // following byte would land at the wrong place.
                var rowBytes = SerializeRowToBytes(changedTable, row, rowSize);

                // CRITICAL VALIDATION: Ensure row serialization matches expected size
                if (rowBytes.Length != rowSize)
                {
                    Debug.WriteLine($"    ⚠⚠⚠ CRITICAL: Row {rowIndex} serialized to {rowBytes.Length} bytes but expected {rowSize} bytes!");
                    Debug.WriteLine($"    This will cause OFFSET CORRUPTION for all subsequent tables!");
                    throw new InvalidOperationException($"Table {changedTable.Id} row {rowIndex}: Serialized size ({rowBytes.Length}) != expected size ({rowSize}). This will corrupt the file!");
                }

                rowBytes.CopyTo(rebuildResult, currentPos);
                currentPos += rowBytes.Length;
                rowIndex++;
            }

            Debug.WriteLine($"  Finished writing rows at position {currentPos}");
            // 表已按新行数重写：RowCount 即文件中的行数（保存后 MarkOriginalRowCount 以此为准）
            changedTable.RowCount = newRowCount;

            // 复制表后面的数据
            var originalTableEnd = changedTable.DataOffset + originalRowCount * rowSize;
            // The old table spanned DataOffset up to DataOffset + originalRowCount × rowSize.
            // Everything after that is moved to start right after the last new row. In the
            // 10-to-12-row example, the bytes at DataOffset+1000 land at DataOffset+1200.
            var remainingBytes = newData.Length - originalTableEnd;
            Debug.WriteLine($"  Copying {remainingBytes:N0} bytes AFTER table (from pos {originalTableEnd} to {currentPos})");

            if (remainingBytes < 0)
            {
                Debug.WriteLine($"    ⚠⚠⚠ ERROR: Negative remainingBytes! originalTableEnd={originalTableEnd}, currentData.Length={newData.Length}");
                throw new InvalidOperationException($"Negative remainingBytes when processing table {changedTable.Id}");
            }

            // currentPos here equals headerStart + 8 + newRowCount × rowSize, which is where the
            // moved tail begins in the new buffer.
            Array.Copy(newData, originalTableEnd, rebuildResult, currentPos, remainingBytes);

            // Update offsets for ALL tables after this one, not just unloaded ones
            // The offsets are relative to the original file structure, so any table that comes after
            // the changed table needs its offset adjusted regardless of whether it's loaded or not
            Debug.WriteLine($"  Updating offsets for ALL tables after position {changedTable.DataOffset}:");

            var tablesToUpdate = tables.Where(t => t.DataOffset > changedTable.DataOffset).ToList();
            Debug.WriteLine($"    Found {tablesToUpdate.Count} tables to update (loaded + unloaded)");

            foreach (var otherTable in tablesToUpdate)
            {
                var oldOffset = otherTable.DataOffset;
                // Every table after the changed one is moved by the same delta, which keeps their
                // relative order and spacing. The next iteration's DataOffset values therefore
                // still index correctly into newData.
                otherTable.DataOffset += changeSize;
                var status = otherTable.IsDataLoaded ? "loaded" : "unloaded";
                Debug.WriteLine($"    Table {otherTable.Id} ({otherTable.Name}, {status}): {oldOffset} → {otherTable.DataOffset} (delta: {changeSize:+#;-#;0})");
            }

            // Note: We DON'T update DataOffset for the changed table itself because it stays at the same position

            // 更新引用
            newData = rebuildResult;
            Debug.WriteLine($"  ✓ Table {changedTable.Id} processed successfully\n");
        }

        // ========== VALIDATION: Verify no offset corruption ==========
        Debug.WriteLine($"===== Offset Validation After Structure Changes =====");

        // Sort tables by DataOffset and verify no overlaps
        var sortedByOffset = tables.Where(t => t.DataOffset > 0).OrderBy(t => t.DataOffset).ToList();

        // The overlap check walks tables with a positive DataOffset in order, treating each as
        // spanning Rows.Count × ActualTypeSize bytes. The next table's 8-byte header lies in
        // between, so adjacent tables pass. For example, a table at 1000 with 5 rows of 40 bytes
        // ends at 1200, and a next table at 1208 is accepted.
        long lastEndOffset = 0;
        foreach (var t in sortedByOffset)
        {
            if (t.DataOffset < lastEndOffset)
            {
                Debug.WriteLine($"⚠⚠⚠ CRITICAL: Table {t.Id} offset OVERLAP detected!");
                Debug.WriteLine($"  Previous table ended at: {lastEndOffset}");
                Debug.WriteLine($"  Table {t.Id} starts at: {t.DataOffset}");
                Debug.WriteLine($"  OVERLAP: {lastEndOffset - t.DataOffset} bytes");
                throw new InvalidOperationException($"Offset corruption detected: Table {t.Id} overlaps with previous table!");
            }

            var tableEndOffset = t.DataOffset + (t.Rows.Count * t.ActualTypeSize);
            lastEndOffset = tableEndOffset;

            Debug.WriteLine($"✓ Table {t.Id} ({t.Name}): offset={t.DataOffset}, end={tableEndOffset}, size={tableEndOffset - t.DataOffset}");
        }

        Debug.WriteLine($"===== Offset Validation Completed Successfully =====\n");

        Debug.WriteLine($"===== PatchWithStructureChanges Completed =====");
        Debug.WriteLine($"Final file size: {newData.Length:N0} bytes\n");

        // After rebuilding for structure changes, ALSO apply dirty record patches
        // to other tables that don't have row count changes but have dirty records
        var recordsByTable = GetDirtyRecordsByTable();
        var dirtyTablesPatched = 0;
        var dirtyRecordsPatched = 0;

        // Tables rebuilt because their row count changed are skipped, since all their rows were
        // already written. The other loaded fixed-length tables get their dirty rows patched into
        // the resized buffer, using DataOffsets already shifted above.
        foreach (var table in tables)
        {
            // Skip unloaded, empty, variable length, or tables with row count changes (already handled above)
            if (!table.IsDataLoaded || table.IsEmpty || table.IsVariableLengthTable ||
                table.HasRowCountChanged)
                continue;

            // Only patch if table has dirty records
            if (recordsByTable.TryGetValue(table.Id, out var dirtyIds) && dirtyIds.Count > 0)
            {
                // PatchDirtyRecords writes into newData in place and never resizes it, so the
                // returned array is the final file content.
                PatchDirtyRecords(table, newData, dirtyIds);
                dirtyTablesPatched++;
                dirtyRecordsPatched += dirtyIds.Count;
            }
            else
            {
                Debug.WriteLine($"⏭️ Table {table.Id} has no dirty records - skipping patch");
            }
        }

        Debug.WriteLine($"\\n🎯 Structure change mode: Patched {dirtyRecordsPatched} dirty records in {dirtyTablesPatched} tables (optimized)");

        return newData;
    }

    /// <summary>
    /// 补丁表数据
    /// </summary>
    private void PatchTableData(ElementTable table, byte[] fileData)
    {
        // Rewrites every in-memory row back to back from DataOffset. It does not touch the 8-byte
        // header and does not compare the row count with what the file holds.
        var currentOffset = table.DataOffset;
        var typeSize = table.ActualTypeSize;

        for (var rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
        {
            var row = table.Rows[rowIndex];

            // 序列化这一行
            var rowBytes = SerializeRowToBytes(table, row, typeSize);

            // 写入文件
            Array.Copy(rowBytes, 0, fileData, currentOffset, rowBytes.Length);
            currentOffset += rowBytes.Length;
        }
    }

    /// <summary>
    /// 将行数据序列化为字节数组
    /// </summary>
    private byte[] SerializeRowToBytes(ElementTable table, Dictionary<string, object?> row, int typeSize)
    {
        // The buffer covers the whole row. Bytes not covered by table.Fields keep whatever the raw
        // base holds, or zero for a row without raw bytes.
        var buffer = new byte[typeSize];
        var offset = 0;

        // 行的原始字节作底：只含 ID/Name 的行（列表行、被回收的行）其余字段保持原值
        if (row.TryGetValue("_RawData", out var rawData) && rawData is string rawHex)
        {
            // _RawData holds hex pairs separated by spaces, and the spaces are stripped before
            // decoding. A base longer than typeSize is cut to fit, and a shorter one leaves the
            // rest of the buffer zero.
            var original = Convert.FromHexString(rawHex.Replace(" ", ""));
            Array.Copy(original, buffer, Math.Min(original.Length, typeSize));
        }

        // Fields are laid out back to back in table.Fields order. Each field advances offset by
        // GetByteSize whether or not the row has a value for it.
        foreach (var field in table.Fields)
        {
            // 行中没有的字段保留底（原始字节，新行为 0）
            if (!row.TryGetValue(field.Name, out var value))
            {
                offset += field.GetByteSize();
                continue;
            }

            if (field.DataType.ToLower() == "int32")
            {
                // A null value writes zero for every numeric type. A value Convert cannot handle
                // throws, and nothing here catches it, so the whole SaveData call fails before
                // anything is written.
                BitConverter.GetBytes(Convert.ToInt32(value ?? 0)).CopyTo(buffer, offset);
            }
            else if (field.DataType.ToLower() == "float")
            {
                BitConverter.GetBytes(Convert.ToSingle(value ?? 0.0f)).CopyTo(buffer, offset);
            }
            else if (field.DataType.ToLower() == "double")
            {
                BitConverter.GetBytes(Convert.ToDouble(value ?? 0.0)).CopyTo(buffer, offset);
            }
            else if (field.DataType.ToLower() == "int64")
            {
                BitConverter.GetBytes(Convert.ToInt64(value ?? 0L)).CopyTo(buffer, offset);
            }
            else if (field.DataType.ToLower().StartsWith("wstring:"))
            {
                // The number after the colon is a byte count. For example, "wstring:64" reserves
                // 64 bytes and holds at most 31 UTF-16 characters.
                var maxLength = int.Parse(field.DataType.Split(':')[1]);
                SerializeWStringToBytes(buffer, offset, value?.ToString() ?? "", maxLength);
            }
            else if (field.DataType.ToLower().StartsWith("byte:"))
            {
                // 字节数组直接复制；编辑框显示和 SQLite 缓存同步回来的值是 base64 字符串
                var length = int.Parse(field.DataType.Split(':')[1]);
                // A null value, or any value that is neither a byte array nor a string, becomes an
                // all-zero array of the field's length.
                var bytes = value as byte[] ?? new byte[length];
                if (value is string base64)
                {
                    // 不是 base64 的文本不写入：保留底（原始字节），保存照常进行
                    try { bytes = Convert.FromBase64String(base64); }
                    catch (FormatException) { bytes = buffer[offset..(offset + length)]; }
                }

                // Data longer than the field is truncated, and shorter data is zero-padded. For
                // example, 3 decoded bytes in a "byte:8" field leave the last 5 bytes zero.
                var copyLength = Math.Min(bytes.Length, length);
                Array.Copy(bytes, 0, buffer, offset, copyLength);
                if (copyLength < length)
                {
                    Array.Fill(buffer, (byte)0, offset + copyLength, length - copyLength);
                }
            }
            else
            {
                // 默认作为Int32处理
                BitConverter.GetBytes(Convert.ToInt32(value ?? 0)).CopyTo(buffer, offset);
            }

            offset += field.GetByteSize();
        }

        // 写入的字节成为行的新底：之后的保存（列表行被整表重写时）从这里开始，而非加载时的旧字节
        row["_RawData"] = BitConverter.ToString(buffer).Replace("-", " ");
        return buffer;
    }

    /// <summary>
    /// 序列化WString到字节数组
    /// </summary>
    private void SerializeWStringToBytes(byte[] data, int offset, string value, int maxLength)
    {
        // 固定长度的WString：字段从开始偏移的连续字节（不包含前缀length）
        // UTF-16LE编码（Windows默认）
        var strBytes = System.Text.Encoding.Unicode.GetBytes(value);
        // Example: with maxLength 20, "hello" fills bytes 0–9 and leaves bytes 10–19 zero. A
        // 12-character string (24 bytes) is cut to its first 18 bytes, which is 9 characters.
        var copyLength = Math.Min(strBytes.Length, maxLength - 2); // -2给NUL结尾
        // 先清零整个字段（底是原始字节，旧字符串可能更长）
        Array.Clear(data, offset, maxLength);
        Array.Copy(strBytes, 0, data, offset, copyLength);
    }

    /// <summary>
    /// 获取按TableId分组的脏记录ID集合
    /// </summary>
    private Dictionary<int, HashSet<int>> GetDirtyRecordsByTable()
    {
        // Return the dirty records set by ViewModel
        return _dirtyRecords;
    }

    /// <summary>
    /// Patch dirty records only (optimized mode)
    /// </summary>
    private void PatchDirtyRecords(ElementTable table, byte[] fileData, HashSet<int> dirtyRecordIds)
    {
        // A null or empty set returns before any logging or offset work.
        if (dirtyRecordIds == null || dirtyRecordIds.Count == 0)
            return;

        var typeSize = table.ActualTypeSize;
        var patchedCount = 0;

        // Rows are matched to dirty IDs by their "ID" value, not by index, and a row without an
        // "ID" entry is never patched. The file position is DataOffset + rowIndex × typeSize, so
        // in-memory row order must match file order. For example, with DataOffset 5000 and
        // typeSize 64, row 3 is written at 5192.
        for (var rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
        {
            var row = table.Rows[rowIndex];

            // Get the Record ID from the row
            if (!row.TryGetValue("ID", out var idObj) || !dirtyRecordIds.Contains(Convert.ToInt32(idObj)))
            {
                // Not a dirty record, skip
                continue;
            }

            // Calculate the file offset for this row
            var currentOffset = table.DataOffset + (rowIndex * typeSize);

            // Serialize this row
            var rowBytes = SerializeRowToBytes(table, row, typeSize);

            // Write to file
            Array.Copy(rowBytes, 0, fileData, currentOffset, rowBytes.Length);
            patchedCount++;

            Debug.WriteLine($"✅ Patched dirty record: Table {table.Id}, Record ID {idObj}, Index {rowIndex}, Offset 0x{currentOffset:X}");
        }

        // patchedCount is lower than the set size when some IDs match no row in this table. It can
        // be higher when several rows share one dirty ID, because each matching row is written.
        Debug.WriteLine($"📝 Table {table.Id}: Patched {patchedCount}/{dirtyRecordIds.Count} dirty records");
    }

    /// <summary>
    /// 验证文件完整性
    /// </summary>
    private bool VerifyFileIntegrity(string filePath, long expectedSize)
    {
        try
        {
            // Verification checks that the file exists, that its length is exact, and that its
            // first and last 1024 bytes can be read; the content itself is not compared. Any
            // exception becomes false, which SaveData turns into an IOException.
            if (!File.Exists(filePath))
            {
                Debug.WriteLine("❌ Verification failed: File does not exist");
                return false;
            }
            
            var fileInfo = new FileInfo(filePath);
            if (fileInfo.Length != expectedSize)
            {
                Debug.WriteLine($"❌ Verification failed: Size mismatch. Expected: {expectedSize}, Actual: {fileInfo.Length}");
                return false;
            }
            
            // 尝试读取文件头部检查格式
            using (var fs = File.OpenRead(filePath))
            {
                var header = new byte[1024];
                fs.Read(header, 0, Math.Min(1024, (int)fs.Length));
                
                // 简单检查：文件应该可以被正确读取
                if (fs.Length > 1024)
                {
                    fs.Seek(-1024, SeekOrigin.End);
                    fs.Read(header, 0, 1024);
                }
            }
            
            Debug.WriteLine($"✓ File verification passed: {expectedSize} bytes");
            return true;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"❌ Verification failed: {ex.Message}");
            return false;
        }
    }
}
