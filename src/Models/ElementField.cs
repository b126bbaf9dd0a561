/*
 * Describes one field of a binary table row and converts it to and from bytes. DataType selects
 * the encoding: int32, float, double, int64, wstring:N for UTF-16 text in N bytes, and byte:N for
 * raw bytes. GetByteSize fixes how many bytes the field takes, ParseValue reads a value at an
 * offset, and WriteValue writes it back clipped to that same size. DataType is lowercased first,
 * so type names match in any case.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace DalsaLix.Models
{
    public class ElementField
    {
        public string Name { get; set; } = string.Empty;
        public string DataType { get; set; } = string.Empty;
        public int Size { get; set; }
        public int Offset { get; set; }

        public int GetByteSize()
        {
            string dataTypeLower = DataType.ToLower();

            // Arms are tried in order, so the byte: pattern arm handles "byte:4" and "byte:auto"
            // before their own arms, with the same results (4 and 0). Unknown types count as 4
            // bytes, and a wstring: suffix that is not a number throws FormatException.
            return dataTypeLower switch
            {
                "int32" => 4,
                "float" => 4,
                "double" => 8,
                "int64" => 8,

                // Handle wstring:length format
                string s when s.StartsWith("wstring:") =>
                    int.Parse(s.Split(':')[1]), // Return exact length in bytes

                // Handle byte array format
                string s when s.StartsWith("byte:") =>
                    TryParseByteSize(s),

                // Fixed size 
                "byte:4" => 4,

                // Auto size - will be determined from table
                "byte:auto" => 0,

                _ => 4
            };
        }

        /// <summary>
        /// Takes the text after the first colon, so "byte:16" gives 16; "auto" or any text that is
        /// not a number gives 0.
        /// </summary>
        private int TryParseByteSize(string type)
        {
            string sizePart = type.Split(':')[1];

            // Handle "auto" size
            if (sizePart.Equals("auto", StringComparison.OrdinalIgnoreCase))
                return 0;

            // Try parse numeric size
            if (int.TryParse(sizePart, out int size))
                return size;

            return 0;
        }

        public object ParseValue(byte[] data, int offset)
        {
            try
            {
                string dataTypeLower = DataType.ToLower();

                // A byte: type with a length that is not a number, such as byte:auto, makes
                // int.Parse throw, and reading past the end of data throws too; the catch turns
                // both into null.
                return dataTypeLower switch
                {
                    "int32" => BitConverter.ToInt32(data, offset),
                    "float" => BitConverter.ToSingle(data, offset),
                    "double" => BitConverter.ToDouble(data, offset),
                    "int64" => BitConverter.ToInt64(data, offset),
                    string s when s.StartsWith("wstring:") =>
                        ParseWString(data, offset, int.Parse(s.Split(':')[1])),
                    string s when s.StartsWith("byte:") =>
                        ParseByteArray(data, offset, int.Parse(s.Split(':')[1])),
                    _ => BitConverter.ToInt32(data, offset)
                };
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ElementField] Parse error for {Name} ({DataType}) at offset {offset}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Byte fields take the hex text that ParseValue gives (or a byte array); other unknown
        /// types are written as an Int32. The copy is capped by GetByteSize.
        /// </summary>
        public void WriteValue(byte[] data, int offset, object value)
        {
            byte[] converted;

            string dataTypeLower = DataType.ToLower();

            switch (dataTypeLower)
            {
                case "int32":
                    converted = BitConverter.GetBytes(Convert.ToInt32(value));
                    break;
                case "float":
                    converted = BitConverter.GetBytes(Convert.ToSingle(value));
                    break;
                case "double":
                    converted = BitConverter.GetBytes(Convert.ToDouble(value));
                    break;
                case "int64":
                    converted = BitConverter.GetBytes(Convert.ToInt64(value));
                    break;
                default:
                    if (dataTypeLower.StartsWith("wstring:"))
                    {
                        converted = EncodeWString(value?.ToString() ?? "", int.Parse(dataTypeLower.Split(':')[1]));
                    }
                    else if (dataTypeLower.StartsWith("byte:"))
                    {
                        // Byte text is hex with or without dashes, the form ParseByteArray gives,
                        // so "0A-FF" becomes the bytes 0A and FF; a null value for a byte field
                        // throws here.
                        converted = value as byte[] ?? Convert.FromHexString(value.ToString()!.Replace("-", ""));
                    }
                    else
                    {
                        converted = BitConverter.GetBytes(Convert.ToInt32(value));
                    }
                    break;
            }

            // At most GetByteSize bytes are copied, so a byte:4 field given six bytes keeps only
            // the first four, a shorter value leaves the field's remaining bytes as they were, and
            // byte:auto writes nothing.
            Array.Copy(converted, 0, data, offset, Math.Min(converted.Length, GetByteSize()));
        }

        private string ParseWString(byte[] data, int offset, int maxBytes)
        {
            // Find null terminator
            int actualLength = -1;
            // Steps one UTF-16 code unit at a time and stops at the first zero pair; "AB" followed
            // by zeros in a wstring:8 field gives actualLength 4. With no terminator all maxBytes
            // are read, trimmed to what remains in data.
            for (int i = 0; i < maxBytes; i += 2) // UTF-16 = 2 bytes per char
            {
                if (offset + i + 1 < data.Length &&
                    data[offset + i] == 0 && data[offset + i + 1] == 0)
                {
                    actualLength = i;
                    break;
                }
            }

            // If no null found, use full length
            if (actualLength < 0)
                actualLength = Math.Min(maxBytes, data.Length - offset);

            // Return string without null terminator
            return Encoding.Unicode.GetString(data, offset, actualLength);
        }

        private byte[] EncodeWString(string value, int maxBytes)
        {
            // Create buffer with full size (valueSize)
            byte[] buffer = new byte[maxBytes];

            // Encode string
            byte[] encoded = Encoding.Unicode.GetBytes(value);
            // Two bytes are held back so the text always ends with a zero code unit; a wstring:8
            // field keeps at most three characters.
            int copyLength = Math.Min(encoded.Length, maxBytes - 2); // Reserve 2 bytes for null

            Array.Copy(encoded, 0, buffer, 0, copyLength);
            // Rest of buffer stays 0 (null padding)

            Debug.WriteLine($"[Save] wstring value='{value}' ({encoded.Length} bytes) -> buffer {maxBytes} bytes (truncated to {copyLength})");

            return buffer;
        }

        private string ParseByteArray(byte[] data, int offset, int length)
        {
            // Gives dash-separated uppercase hex, so bytes 0A and FF become "0A-FF", which
            // WriteValue parses back.
            return BitConverter.ToString(data, offset, Math.Min(length, data.Length - offset));
        }
    }
}
