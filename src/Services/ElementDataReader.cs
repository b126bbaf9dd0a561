/*
 * Reads and writes the element data file as one continuous stream: an 8-byte file header, then
 * each non-empty table in list order as a 32-bit row count followed by that many fixed-size rows.
 * No table offsets are stored or looked up, so LoadData needs the tables list to match the file's
 * table order. Each field is decoded at its own Offset within a row. SaveData recreates the file
 * from scratch with a constant header and the in-memory rows.
 */
using System.Diagnostics;
using System.IO;
using DalsaLix.Models;

namespace DalsaLix.Services;

public class ElementDataReader
{
    public void LoadData(List<ElementTable> tables, string dataPath)
    {
        using var fs = new FileStream(dataPath, FileMode.Open, FileAccess.Read);
        using var reader = new BinaryReader(fs);

        // The two header values only move the stream past the file header before the first table.
        var headerField1 = reader.ReadInt32();
        var headerField2 = reader.ReadInt32();

        foreach (var table in tables)
        {
            if (table.IsEmpty) continue;

            // startPos is kept so a failure can report where the table began as well as where
            // reading stopped.
            var startPos = reader.BaseStream.Position;
            try
            {
                LoadTableData(table, reader);
                var endPos = reader.BaseStream.Position;
                var bytesRead = endPos - startPos;

                Debug.WriteLine($"Table {table.Id} - {table.Name}: Read {bytesRead} bytes, {table.Rows.Count} rows at position {startPos}");
            }
            catch (Exception ex)
            {
                throw new Exception($"Error loading table {table.Id} - {table.Name}: {ex.Message}\nFile position: {reader.BaseStream.Position}\nStarted at: {startPos}");
            }
        }
    }

    private void LoadTableData(ElementTable table, BinaryReader reader)
    {
        // 检查是否还有数据可读
        if (reader.BaseStream.Position >= reader.BaseStream.Length)
        {
            throw new Exception("Unexpected end of file");
        }

        var rowStartPosition = reader.BaseStream.Position;
        var rowCount = reader.ReadInt32();

        // 验证读取的行数是否合理
        if (rowCount < 0 || rowCount > 100000)
        {
            // The message adds up to 16 following bytes as hex. Reading them moves the stream,
            // which does not matter because the load stops here.
            throw new Exception($"Invalid row count: {rowCount} (0x{rowCount:X8}) at position {rowStartPosition}. " +
                $"Next 16 bytes: {BitConverter.ToString(reader.ReadBytes(Math.Min(16, (int)(reader.BaseStream.Length - reader.BaseStream.Position))))}");
        }

        // Existing rows are discarded first, so a failed load leaves the table holding only the
        // rows parsed before the failure.
        table.Rows.Clear();
        var rowSize = table.CalculateRowSize();

        for (var i = 0; i < rowCount; i++)
        {
            // 检查是否有足够的数据读取下一整行
            if (reader.BaseStream.Position + rowSize > reader.BaseStream.Length)
            {
                throw new Exception($"Not enough data for row {i}. Need {rowSize} bytes but only {reader.BaseStream.Length - reader.BaseStream.Position} available");
            }

            var rowData = reader.ReadBytes(rowSize);
            var row = ParseRow(table, rowData);
            table.Rows.Add(row);
        }
    }

    private Dictionary<string, object?> ParseRow(ElementTable table, byte[] rowData)
    {
        var row = new Dictionary<string, object?>();
        foreach (var field in table.Fields)
        {
            // Positions come from field.Offset, so row bytes not covered by any field are simply
            // not read.
            var value = field.ParseValue(rowData, field.Offset);
            row[field.Name] = value;
        }
        return row;
    }

    public void SaveData(List<ElementTable> tables, string dataPath)
    {
        using var fs = new FileStream(dataPath, FileMode.Create, FileAccess.Write);
        using var writer = new BinaryWriter(fs);

        // Write file header (mimic original file format)
        const int headerField1 = 268435618;
        const int headerField2 = 1494235152;
        // Both header values are constants written regardless of what the file held when it was
        // loaded.
        writer.Write(headerField1);
        writer.Write(headerField2);

        foreach (var table in tables)
        {
            if (table.IsEmpty) continue;

            try
            {
                SaveTableData(table, writer);
            }
            catch (Exception ex)
            {
                throw new Exception($"Error saving table {table.Id} - {table.Name}: {ex.Message}");
            }
        }
    }

    private void SaveTableData(ElementTable table, BinaryWriter writer)
    {
        writer.Write(table.Rows.Count);

        var rowSize = table.CalculateRowSize();
        foreach (var row in table.Rows)
        {
            // Each row starts as zeros, so absent or null fields are written as zero rather than
            // keeping earlier file bytes.
            var rowData = new byte[rowSize];

            foreach (var field in table.Fields)
            {
                if (row.TryGetValue(field.Name, out var value) && value != null)
                {
                    field.WriteValue(rowData, field.Offset, value);
                }
            }

            writer.Write(rowData);
        }
    }
}
