/*
 * Reads a tab-separated record file, decrypting it first when the extension is .datatemplate, and
 * turns it into a dictionary of field name to typed value checked against a table's schema. Header
 * lines starting with # can carry an elements version and a table ID, which the LastImported
 * properties expose after each ParseTextFile call. Values are parsed by the schema's data type,
 * and blank or unparsable text is replaced by a type default. FillDefaultValues and
 * ValidateRequiredFields then work on the returned dictionary, adding missing fields and listing a
 * missing ID.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Globalization;
using DalsaLix.Models;

namespace DalsaLix.Services
{
    public class TextImportParser
    {
        /// <summary>
        /// Reset to 0 at the start of each ParseTextFile and left at 0 when the header is absent or
        /// not an integer.
        /// </summary>
        public int LastImportedElementsVersion { get; private set; } = 0;
        public int LastImportedTableId { get; private set; } = 0;

        public Dictionary<string, object> ParseTextFile(string filePath, ElementTable targetTable)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Import file not found.", filePath);
            }

            LastImportedElementsVersion = 0;
            LastImportedTableId = 0;
            string content;
            string ext = Path.GetExtension(filePath).ToLowerInvariant();

            // The extension match ignores case because of ToLowerInvariant; decrypted bytes are
            // decoded as UTF-8.
            if (ext == ".datatemplate")
            {
                try
                {
                    byte[] encryptedData = File.ReadAllBytes(filePath);
                    byte[] decryptedData = CryptoService.Decrypt(encryptedData);
                    content = System.Text.Encoding.UTF8.GetString(decryptedData);
                }
                catch (Exception ex)
                {
                    // Any decryption or decoding failure is rethrown as a plain Exception that
                    // carries only the inner message.
                    throw new Exception("Không thể giải mã file .DataTemplate: " + ex.Message);
                }
            }
            else
            {
                // Other files rely on byte-order-mark detection, falling back to the reader's
                // UTF-8 default.
                using (var reader = new StreamReader(filePath, detectEncodingFromByteOrderMarks: true))
                {
                    content = reader.ReadToEnd();
                }
            }
            
            var recordData = new Dictionary<string, object>();
            
            // Splitting on all three line endings handles Windows, old Mac and Unix files; the
            // empty pieces this leaves are skipped below.
            var lines = content.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                
                // Meta header lines
                if (line.StartsWith("#"))
                {
                    // Only these two headers are read; any other # line is ignored, and a repeated
                    // header overwrites the earlier value.
                    if (line.StartsWith("#ElementsVersion="))
                    {
                        if (int.TryParse(line.Substring("#ElementsVersion=".Length), out int ver)) LastImportedElementsVersion = ver;
                    }
                    else if (line.StartsWith("#TableId="))
                    {
                        if (int.TryParse(line.Substring("#TableId=".Length), out int id)) LastImportedTableId = id;
                    }
                    continue;
                }

                // Format: Index \t FieldName \t Type \t Value, or FieldName \t Type \t Value
                string[] parts = line.Split('\t');
                string fieldName, valStr;
                // The type column is never read, since the schema's DataType decides parsing; with
                // four or more columns the first is an index, e.g. 3, Level, int32, 10 gives Level
                // and 10, and trailing columns are joined back with tabs so values containing tabs
                // survive.
                if (parts.Length >= 4)
                {
                    fieldName = parts[1].Trim();
                    valStr = parts.Length > 3 ? string.Join("\t", parts.Skip(3)).Trim() : "";
                }
                else if (parts.Length >= 3)
                {
                    fieldName = parts[0].Trim();
                    valStr = parts.Length > 2 ? string.Join("\t", parts.Skip(2)).Trim() : "";
                }
                else
                {
                    continue; // Skip malformed lines
                }
                
                // Verify against schema
                var field = targetTable.Fields.FirstOrDefault(f => f.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
                // Field names match case-insensitively and are stored under the schema's spelling;
                // a repeated field line overwrites the earlier value.
                if (field == null)
                {
                    Debug.WriteLine($"Skipping field '{fieldName}' - not found in table schema");
                    continue;
                }
                
                var parsedValue = ParseValue(valStr, field.DataType);
                if (parsedValue != null || field.DataType.ToLower().StartsWith("wstring:"))
                {
                    recordData[field.Name] = parsedValue;
                }
            }
            
            return recordData;
        }

        private object? ParseValue(string valueStr, string dataType)
        {
            // Blank text yields the type default instead of an error.
            if (string.IsNullOrWhiteSpace(valueStr))
            {
                return GetDefaultValueForType(dataType);
            }

            try
            {
                string lowerType = dataType.ToLower();
                
                // Types with the wstring: prefix keep the trimmed text unchanged.
                if (lowerType.StartsWith("wstring:"))
                {
                    return valueStr;
                }

                switch (lowerType)
                {
                    // Integer types parse with the current culture, while float and double use the
                    // invariant culture, so 1.5 always reads with a dot.
                    case "int8": return sbyte.Parse(valueStr);
                    case "uint8":
                    case "byte": return byte.Parse(valueStr);
                    case "int16": return short.Parse(valueStr);
                    case "uint16": return ushort.Parse(valueStr);
                    case "int32": return int.Parse(valueStr);
                    case "uint32": return uint.Parse(valueStr);
                    case "int64": return long.Parse(valueStr);
                    case "uint64": return ulong.Parse(valueStr);
                    case "float": return float.Parse(valueStr, CultureInfo.InvariantCulture);
                    case "double": return double.Parse(valueStr, CultureInfo.InvariantCulture);
                    // Unknown types become an int when the text is an integer and otherwise stay
                    // strings.
                    default: return int.TryParse(valueStr, out int valDef) ? valDef : (object)valueStr;
                }
            }
            catch (Exception ex)
            {
                // Bad format or overflow, e.g. 300 as int8, is logged and replaced by the type
                // default.
                Debug.WriteLine($"Error parsing value '{valueStr}' as {dataType}: {ex.Message}");
                return GetDefaultValueForType(dataType);
            }
        }

        private object GetDefaultValueForType(string dataType)
        {
            string lowerType = dataType.ToLower();
            
            if (lowerType.StartsWith("wstring:")) return "";
            
            // Defaults for types narrower than 64 bits are a boxed int 0 rather than the declared
            // type, while int64 and uint64 give long 0, so code comparing boxed types must allow
            // for this.
            return lowerType switch
            {
                "int8" => 0,
                "uint8" => 0,
                "byte" => 0,
                "int16" => 0,
                "uint16" => 0,
                "int32" => 0,
                "uint32" => 0,
                "int64" => 0L,
                "uint64" => 0L,
                "float" => 0.0f,
                "double" => 0.0d,
                _ => 0
            };
        }

        public List<string> ValidateRequiredFields(Dictionary<string, object> data, ElementTable table)
        {
            var missingFields = new List<string>();
            
            // Check for obviously required fields
            if (!data.ContainsKey("ID"))
            {
                 // Only the ID key is required, checked case-sensitively against the dictionary,
                 // which holds the schema spellings written by ParseTextFile.
                 missingFields.Add("ID");
            }

            return missingFields;
        }

        public void FillDefaultValues(Dictionary<string, object> data, ElementTable table)
        {
            foreach (var field in table.Fields)
            {
                // Missing fields get the type default; present non-null values are coerced, and
                // null values stay null.
                if (!data.ContainsKey(field.Name))
                {
                    data[field.Name] = GetDefaultValueForType(field.DataType);
                }
                else
                {
                    // Ensure the value is the correct type
                    var value = data[field.Name];
                    if (value != null)
                    {
                        data[field.Name] = ConvertToCorrectType(value, field.DataType);
                    }
                }
            }
        }

        private object ConvertToCorrectType(object value, string dataType)
        {
            try
            {
                string lowerDataType = dataType.ToLower();
                
                // Only int32, int64, float and double are coerced; other types, and any value that
                // fails conversion, come back unchanged, e.g. int 5 for int64 becomes 5L while the
                // string "abc" for int32 stays "abc".
                switch (lowerDataType)
                {
                    case "int32":
                        if (value is int) return value;
                        return Convert.ToInt32(value);
                    case "int64":
                        return value is int idInt ? (long)idInt : Convert.ToInt64(value);
                    case "float":
                        return value is float ? value : Convert.ToSingle(value);
                    case "double":
                        return value is double ? value : Convert.ToDouble(value);
                    default:
                        return value;
                }
            }
            catch
            {
                return value;
            }
        }
    }
}
