using DalsaLix.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace DalsaLix.Services;

/// <summary>
/// Parses a plain or encrypted config into element tables. The file holds two count lines, then
/// blocks of header, row size, field names and field types.
/// </summary>
public class ConfigParser
{
    public List<ElementTable> ParseConfig(string configPath)
    {
        if (!File.Exists(configPath))
            throw new FileNotFoundException($"Config file not found: {configPath}");

        string[] lines;
        
        // Check if file is encrypted using CryptoService
        if (CryptoService.IsEncrypted(configPath))
        {
            // Decrypt the file
            var encryptedBytes = File.ReadAllBytes(configPath);
            var decryptedBytes = CryptoService.Decrypt(encryptedBytes);
            var decryptedContent = Encoding.UTF8.GetString(decryptedBytes);
            // Splitting on all three line-ending forms gives decrypted text the same lines
            // File.ReadAllLines would.
            lines = decryptedContent.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
        }
        else
        {
            // Read plain text file
            lines = File.ReadAllLines(configPath);
        }

        var tables = new List<ElementTable>();

        // Strict validation: minimum 3 lines required
        if (lines.Length < 3)
            throw new Exception($"Invalid config file format: file has only {lines.Length} lines, expected at least 3");

        // Line 1: total line count
        if (!int.TryParse(lines[0].Trim(), out int totalLines) || totalLines <= 0)
            throw new Exception($"Invalid config file format: first line must be total line count, got '{lines[0].Trim()}'");

        // Line 2: table count
        if (!int.TryParse(lines[1].Trim(), out int tableCount) || tableCount < 0)
            throw new Exception($"Invalid config file format: second line must be table count, got '{lines[1].Trim()}'");

        Debug.WriteLine($"Config file: {totalLines} lines, {tableCount} tables declared");
        
        int expectedTables = tableCount + 1;

        // Parse tables until EOF or invalid content
        int currentLine = 3;
        int parsedTables = 0;
        
        // Scanning starts at index 3, so the third line is never read. Each pass consumes one
        // four-line block through ParseTable.
        while (currentLine < lines.Length)
        {
            // Skip empty lines
            while (currentLine < lines.Length && string.IsNullOrWhiteSpace(lines[currentLine]))
            {
                currentLine++;
            }
            
            // A tail shorter than four lines ends parsing quietly, and so does the first line
            // without a numeric id. Trailing content is therefore ignored rather than rejected.
            if (currentLine >= lines.Length)
                break;
            
            // Stop if we don't have enough lines for a table (minimum 4 lines per table)
            if (currentLine + 3 >= lines.Length)
                break;
            
            // Check if line looks like a table header
            if (!LooksLikeTableHeader(lines[currentLine].Trim()))
                break;
            
            // ParseTable advances currentLine by ref, so the message reports the line where
            // parsing stopped, not the header line.
            try
            {
                var table = ParseTable(lines, ref currentLine);
                tables.Add(table);
                parsedTables++;
            }
            catch (Exception ex)
            {
                throw new Exception($"Error parsing table {parsedTables} (line {currentLine}): {ex.Message}\nLine content: {(currentLine < lines.Length ? lines[currentLine] : "EOF")}");
            }
        }
        
        // Verify we got expected table count
        if (tables.Count != expectedTables)
        {
            Debug.WriteLine($"Config table count mismatch: declared {expectedTables} (line 1 + 1), parsed {tables.Count} table(s). Using parsed count.");
        }
        
        // The parsed tables are returned even when their count differs from the declared one.
        return tables;
    }
    
    /// <summary>
    /// Accepts "12 - Name" or "12 other text". The id is the text before " - " or, failing that,
    /// the first space-separated word, and it must parse as int.
    /// </summary>
    private static bool LooksLikeTableHeader(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return false;
        var sep = line.IndexOf(" - ");
        var idPart = sep > 0 ? line.Substring(0, sep).Trim() : line.Trim().Split(' ')[0].Trim();
        return int.TryParse(idPart, out _);
    }

    /// <summary>
    /// Consumes exactly four lines: header, row size, field names and field types. On return,
    /// currentLine points just past the block.
    /// </summary>
    private ElementTable ParseTable(string[] lines, ref int currentLine)
    {
        var table = new ElementTable();

        // Line 1: ID - TableName
        var headerLine = lines[currentLine++].Trim();
        var dashIndex = headerLine.IndexOf(" - ");
        // Example: "12 - Weapons" gives Id 12 and Name "Weapons". A header without " - " or with
        // an empty name gets Table_12.
        if (dashIndex > 0)
        {
            table.Id = int.Parse(headerLine.Substring(0, dashIndex).Trim());
            table.Name = headerLine.Substring(dashIndex + 3).Trim();
            // Preserve TableName from config header (e.g. "SystemFunction") - do not overwrite with Name
            table.TableName = table.Name;
            if (string.IsNullOrEmpty(table.Name))
            {
                table.Name = $"Table_{table.Id}";
                table.TableName = table.Name;
            }
        }
        else
        {
            table.Id = int.Parse(headerLine.Split(' ')[0].Trim());
            table.Name = $"Table_{table.Id}";
            table.TableName = table.Name;
        }

        // Line 2: RowSize - defines row spacing and count in data file
        // RowSize field in config = bytes per row
        // Formula: rowCount = fileSize / rowSize
        var rowSizeLine = lines[currentLine++].Trim();
        // A non-numeric row-size line falls back to 4 instead of failing.
        if (!int.TryParse(rowSizeLine, out int rowSize))
        {
            rowSize = 4; // Default to 4 bytes if parse fails
        }
        
        // Placeholder tables return with this value. Other tables go through CalculateRowSize in
        // ParseFields afterwards.
        table.RowSize = rowSize;

        // Line 3: Field names
        var fieldNamesLine = lines[currentLine++].Trim();
        
        // Line 4: Field types
        var fieldTypesLine = lines[currentLine++].Trim();

        var fieldNamesArray = fieldNamesLine.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).ToArray();
        var fieldTypesArray = fieldTypesLine.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).ToArray();

        // Known placeholder/meta tables commonly have ID-only fields
        // e.g. ID + byte:* columns. Detect by field shape, not by ID alone.
        bool onlyIdField = fieldNamesArray.All(n => n.Equals("ID", StringComparison.OrdinalIgnoreCase));
        bool allTypesAreBytes = fieldTypesArray.All(t => t.StartsWith("byte:", StringComparison.OrdinalIgnoreCase));
        // All() is true on an empty array, so a block with empty name and type lines is also
        // marked empty and gets no fields.
        if (onlyIdField && allTypesAreBytes)
        {
            table.IsEmpty = true;
            return table;
        }

        // Parse fields
        ParseFields(table, fieldNamesLine, fieldTypesLine);

        return table;
    }
    
    /// <summary>
    /// Pairs names with types by position, after dropping empty entries and type entries starting
    /// with "//".
    /// </summary>
    private void ParseFields(ElementTable table, string fieldNames, string fieldTypes)
    {
        var fieldNamesArray = fieldNames.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).ToArray();
        
        // Split field types and handle "//" comments
        var fieldTypesSplit = fieldTypes.Split(';');
        var fieldTypesList = new List<string>();
        foreach (var type in fieldTypesSplit)
        {
            var trimmed = type.Trim();
            // Skip "//" comment markers and empty entries
            if (trimmed.StartsWith("//") || string.IsNullOrEmpty(trimmed))
            {
                continue;
            }
            fieldTypesList.Add(trimmed);
        }
        
        // Ensure we have matching field count
        if (fieldNamesArray.Length != fieldTypesList.Count)
        {
            // Extra names beyond the type count are cut here. Extra types are cut by the loop
            // bound.
            Debug.WriteLine($"WARNING: Table {table.Name} field count mismatch: {fieldNamesArray.Length} names vs {fieldTypesList.Count} types");
            // Trim arrays to match
            fieldNamesArray = fieldNamesArray.Take(fieldTypesList.Count).ToArray();
        }

        // Detect duplicates and rename
        var fieldCountMap = new Dictionary<string, int>();
        
        // Spring regression (ID 221) needs position-based naming
        bool isSpringRegression = table.Id == 221;
        // Table 221 names reward fields by group and position instead of counters. Example: Title,
        // Item_ID_x, Item_Quantity, Required_Item, Required_Item_Quantity, Required_Item becomes
        // Item_ID_1_1, Item_Quantity_1_1, Required_Item_1_1_1, Required_Item_Quantity_1_1_1,
        // Required_Item_1_1_2.
        int currentGroup = 1;
        int currentReward = 0;
        int currentSubIndex = 0;
        
        for (int i = 0; i < Math.Min(fieldNamesArray.Length, fieldTypesList.Count); i++)
        {
            var fieldName = fieldNamesArray[i];
            
            if (isSpringRegression)
            {
                // Spring regression: use position-based naming matching JD
                if (fieldName == "Title")
                {
                    currentGroup = 1;
                    currentReward = 0;
                }
                else if (fieldName == "Title2")
                {
                    currentGroup = 2;
                    currentReward = 0;
                }
                else if (fieldName.StartsWith("Item_ID_"))
                {
                    currentReward++;
                    currentSubIndex = 0;
                    fieldName = $"Item_ID_{currentGroup}_{currentReward}";
                }
                else if (fieldName == "Item_Quantity")
                {
                    fieldName = $"Item_Quantity_{currentGroup}_{currentReward}";
                }
                else if (fieldName == "Required_Item")
                {
                    currentSubIndex++;
                    fieldName = $"Required_Item_{currentGroup}_{currentReward}_{currentSubIndex}";
                }
                else if (fieldName == "Required_Item_Quantity")
                {
                    fieldName = $"Required_Item_Quantity_{currentGroup}_{currentReward}_{currentSubIndex}";
                }
                // Other fields stay as-is
            }
            else
            {
                // Normal tables: use counter-based naming
                if (fieldCountMap.ContainsKey(fieldName))
                {
                    // The first "Level" keeps its name, the second becomes "Level_1" and the third
                    // "Level_2".
                    fieldCountMap[fieldName]++;
                    fieldName = $"{fieldName}_{fieldCountMap[fieldName]}";
                }
                else
                {
                    fieldCountMap[fieldName] = 0;
                }
            }

            var field = new ElementField
            {
                Name = fieldName,
                DataType = fieldTypesList[i]
            };

            table.Fields.Add(field);
        }

        // Calculate row size
        table.CalculateRowSize();
    }
}
