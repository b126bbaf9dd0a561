/*
 * Maps a table name to its Vietnamese display name from the Table Names object in
 * cache/json/field_mappings.json. The file is loaded once, on the first conversion, into a static
 * dictionary shared by all instances. Names that are not found show as an empty string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows.Data;

namespace DalsaLix.Converters
{
    public class TableNameToVietnameseConverter : IValueConverter
    {
        private static Dictionary<string, string>? _mappings;
        private static bool _loaded = false;

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value == null)
                return string.Empty;

            var tableName = value.ToString() ?? string.Empty;

            // Load mappings once
            if (!_loaded)
            {
                LoadMappings();
                // The flag is set after the load whatever its outcome, so a missing file or a
                // failed parse is not retried for the life of the process.
                _loaded = true;
            }

            // Look up the Vietnamese name
            if (_mappings != null && _mappings.TryGetValue(tableName, out string? vietnameseName))
            {
                return vietnameseName;
            }

            // Return empty string if not found
            return string.Empty;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        private void LoadMappings()
        {
            try
            {
                var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                var path = Path.Combine(baseDirectory, "cache", "json", "field_mappings.json");

                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    var doc = JsonDocument.Parse(json);
                    
                    // If this property is absent, or the file does not exist, _mappings stays null
                    // and every lookup returns an empty string.
                    if (doc.RootElement.TryGetProperty("Table Names", out var tableNames))
                    {
                        _mappings = new Dictionary<string, string>();
                        foreach (var prop in tableNames.EnumerateObject())
                        {
                            // A JSON null is stored as an empty string. A non-string value makes
                            // GetString throw, and the catch then replaces all loaded entries with
                            // an empty map.
                            _mappings[prop.Name] = prop.Value.GetString() ?? string.Empty;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error loading table name mappings: {ex.Message}");
                _mappings = new Dictionary<string, string>();
            }
        }
    }
}
