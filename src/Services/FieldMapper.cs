/*
 * Translates English field and table keys into display names read from
 * cache/json/field_mappings.json under the application base directory, and falls back to pattern
 * matching for keys that carry numeric indices. One shared instance loads the file in its
 * constructor, and LoadMappings can run again to reload it. Plain lookups use the flat dictionary.
 * GetDisplayName then tries the dynamic patterns, whose templates receive the parsed indices
 * followed by a translated suffix. GetFieldValue and ContainsField find a key in a data row by
 * trying the exact key, then case variants, then the mapped name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DalsaLix.Services
{
    /// <summary>
    /// Field Mapper - Mạp tên trường tiếng Anh sang tên hiển thị tiếng Việt
    /// Hỗ trợ 3 loại mapping:
    ///   1. Simple field mapping - Tên trường đơn giản
    ///   2. Table name mapping - Tên bảng
    ///   3. Dynamic pattern mapping - Pattern với indices (QHPlayer_0_QHchange_4_0)
    /// </summary>
    public class FieldMapper
    {
        /// <summary>
        /// Set on the first read of Instance and reused after that, so the constructor's load runs
        /// once unless LoadMappings is called again.
        /// </summary>
        private static FieldMapper? _instance;
        private readonly string _mappingFilePath;
        /// <summary>
        /// Section entries and root-level string entries share this one dictionary, so a later key
        /// with the same name overwrites an earlier one. Table names are looked up here as well.
        /// </summary>
        private Dictionary<string, string> _flatMappings = new();
        /// <summary>
        /// Keyed by the pattern prefix exactly as written in the JSON. TryMatchDynamicPattern tries
        /// the prefixes in the dictionary's enumeration order.
        /// </summary>
        private Dictionary<string, PatternConfig> _dynamicPatterns = new();

        private FieldMapper()
        {
            // The path is built from the application base directory, so it does not change with
            // the process's current working directory.
            _mappingFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache", "json", "field_mappings.json");
            LoadMappings();
        }

        public static FieldMapper Instance => _instance ??= new FieldMapper();

        /// <summary>
        /// Load mappings từ JSON file
        /// </summary>
        public void LoadMappings()
        {
            try
            {
                // A missing file returns before anything is cleared, so a reload keeps the
                // mappings already loaded, and a first load leaves both dictionaries empty.
                if (!File.Exists(_mappingFilePath))
                {
                    System.Diagnostics.Debug.WriteLine($"⚠ Mapping file not found: {_mappingFilePath}");
                    return;
                }

                var json = File.ReadAllText(_mappingFilePath);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Clearing runs only after JsonDocument.Parse succeeds, so an unparsable file
                // keeps the old mappings. An exception later in the loop, such as a non-integer
                // "indices", leaves the dictionaries partly filled.
                _flatMappings.Clear();
                _dynamicPatterns.Clear();

                foreach (var section in root.EnumerateObject())
                {
                    // Skip comment keys
                    if (section.Name == "_comment")
                        continue;

                    // Handle Dynamic Patterns separately
                    if (section.Name == "Dynamic Patterns" && section.Value.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var pattern in section.Value.EnumerateObject())
                        {
                            // A pattern without "template" is skipped.
                            if (pattern.Value.ValueKind == JsonValueKind.Object && pattern.Value.TryGetProperty("template", out var templateProp))
                            {
                                // A JSON null template becomes an empty string, which formats to
                                // "" and is then returned as the display name. A non-string
                                // template throws and aborts the whole load.
                                var template = templateProp.GetString() ?? string.Empty;
                                var indices = 1; // default

                                if (pattern.Value.TryGetProperty("indices", out var indicesProp))
                                {
                                    // GetInt32 throws on a non-integer value, and the outer catch
                                    // then stops the load part way.
                                    indices = indicesProp.GetInt32();
                                }

                                // A pattern name that appears twice keeps its last definition.
                                _dynamicPatterns[pattern.Name] = new PatternConfig
                                {
                                    Template = template,
                                    Indices = indices
                                };
                            }
                        }
                    }
                    // Handle regular sections (nested objects)
                    else if (section.Value.ValueKind == JsonValueKind.Object)
                    {
                        // Nested sections are flattened: the section name itself is not stored,
                        // and only its inner keys become flat mappings.
                        foreach (var kv in section.Value.EnumerateObject())
                        {
                            // A JSON null, number or object falls back to the key itself.
                            _flatMappings[kv.Name] = kv.Value.ValueKind == JsonValueKind.String ? kv.Value.GetString()! : kv.Name;
                        }
                    }
                    // Handle root-level simple string mappings (e.g., "ID": "ID", "Name": "Tên")
                    else if (section.Value.ValueKind == JsonValueKind.String)
                    {
                        _flatMappings[section.Name] = section.Value.GetString() ?? section.Name;
                    }
                }

                // The count covers only the flat mappings; dynamic patterns are not included.
                System.Diagnostics.Debug.WriteLine($"✓ Loaded {_flatMappings.Count} field mappings");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"✗ Error loading mappings: {ex.Message}");
            }
        }

        /// <summary>
        /// Lấy tên hiển thị cho một trường
        /// </summary>
        public string? GetMappedFieldName(string? englishKey)
        {
            if (string.IsNullOrEmpty(englishKey))
                return null;

            // The lookup is an exact, case-sensitive match using the dictionary's default
            // comparer. It returns null when the key is unmapped, unlike GetDisplayName.
            if (_flatMappings.TryGetValue(englishKey, out var mapped))
                return mapped;

            return null;
        }

        /// <summary>
        /// Lấy tên hiển thị cho một bảng
        /// </summary>
        public string? GetMappedTableName(string? englishTableName)
        {
            if (string.IsNullOrEmpty(englishTableName))
                return null;

            // Table names are looked up in the same flat dictionary as field names.
            if (_flatMappings.TryGetValue(englishTableName, out var mapped))
                return mapped;

            return null;
        }

        /// <summary>
        /// Get field value from row with multiple case variations
        /// </summary>
        public object? GetFieldValue(Dictionary<string, object?>? row, string englishKey)
        {
            // Rejecting an empty key here also keeps englishKey[0] valid in the variations below.
            if (row == null || string.IsNullOrEmpty(englishKey))
                return null;

            // Try exact match
            if (row.TryGetValue(englishKey, out var value))
                return value;

            // Try all case variations
            string[] variations = new[]
            {
                englishKey,
                englishKey.ToLower(),
                englishKey.ToUpper(),
                char.ToUpper(englishKey[0]) + englishKey.Substring(1).ToLower()
            };

            // Tries lower, upper and capitalised forms, for example "itemName" then "itemname",
            // "ITEMNAME" and "Itemname". The first element repeats the exact key that was already
            // tried.
            foreach (var variation in variations)
            {
                // A key that is present but holds null returns null, the same result as a key that
                // is absent.
                if (row.TryGetValue(variation, out var val))
                    return val;
            }

            // Try with Vietnamese mapping
            var viName = GetMappedFieldName(englishKey);
            // The mapped display name is tried last, and only in the exact form it was stored.
            if (viName != null && row.TryGetValue(viName, out var viVal))
                return viVal;

            return null;
        }

        /// <summary>
        /// Check if row contains field (any case variation)
        /// </summary>
        public bool ContainsField(Dictionary<string, object?>? row, string englishKey)
        {
            // Checks keys in the same order as GetFieldValue, so true means GetFieldValue finds
            // some key, whose value may be null.
            if (row == null || string.IsNullOrEmpty(englishKey))
                return false;

            // Try exact match
            if (row.ContainsKey(englishKey))
                return true;

            // Try all case variations
            string[] variations = new[]
            {
                englishKey,
                englishKey.ToLower(),
                englishKey.ToUpper(),
                char.ToUpper(englishKey[0]) + englishKey.Substring(1).ToLower()
            };

            foreach (var variation in variations)
            {
                if (row.ContainsKey(variation))
                    return true;
            }

            // Try with Vietnamese mapping
            var viName = GetMappedFieldName(englishKey);
            if (viName != null && row.ContainsKey(viName))
                return true;

            return false;
        }

        /// <summary>
        /// Get field display name (Vietnamese or original)
        /// </summary>
        public string GetDisplayName(string englishKey)
        {
            // Tries the flat mapping, then the dynamic patterns, then the key itself, so an
            // unmapped key is shown as written.
            var mapped = GetMappedFieldName(englishKey);
            if (mapped != null)
                return mapped;

            var matched = TryMatchDynamicPattern(englishKey);
            if (matched != null)
                return matched;

            return englishKey;
        }

        /// <summary>
        /// Match dynamic patterns như QHPlayer_0_QHchange_4_0
        /// </summary>
        private string? TryMatchDynamicPattern(string fieldName)
        {
            foreach (var (pattern, config) in _dynamicPatterns)
            {
                // Only a prefix test; the token count checks below decide whether the pattern
                // really fits.
                if (!fieldName.StartsWith(pattern))
                    continue;

                // Example: pattern "QHPlayer_" with Indices 1 and field "QHPlayer_0_QHchange_4_0"
                // gives tokens [QHPlayer,0,QHchange,4,0] and a base count of 1. The index is 0,
                // and the suffix is "QHchange_4_0".
                var tokens = fieldName.Split('_');
                // Trimming the trailing underscore makes "QHPlayer_" and "QHPlayer" both count as
                // one base token.
                var patternTokens = pattern.TrimEnd('_').Split('_');
                var baseTokenCount = patternTokens.Length;

                var indices = new List<int>();
                var valid = true;

                // Each of the next config.Indices tokens must parse as an int. Running out of
                // tokens or reaching a non-number rejects this pattern.
                for (int i = 0; i < config.Indices; i++)
                {
                    if (baseTokenCount + i < tokens.Length && int.TryParse(tokens[baseTokenCount + i], out int num))
                    {
                        indices.Add(num);
                    }
                    else
                    {
                        valid = false;
                        break;
                    }
                }

                if (!valid || indices.Count != config.Indices)
                    continue;

                var suffixStartIdx = baseTokenCount + config.Indices;
                // At least one token must follow the indices. A field that ends right after its
                // numbers does not match.
                if (suffixStartIdx >= tokens.Length)
                    continue;

                // The suffix tokens are joined back with underscores, so multi-part names such as
                // "Equip_ID" are looked up whole.
                var suffix = string.Join("_", tokens[suffixStartIdx..]);
                // The flat mappings take precedence over the built-in suffix table.
                var suffixMapped = GetMappedFieldName(suffix) ?? TranslateSuffix(suffix);

                // The indices fill placeholders {0} to {n-1} and the suffix fills {n}; with
                // Indices 2, a template uses {0}, {1} and {2}.
                var formatArgs = new List<object>(indices.Cast<object>()) { suffixMapped };

                try
                {
                    // A template that references a missing argument, or has unbalanced braces,
                    // throws FormatException, and the loop moves on to the next pattern.
                    return string.Format(config.Template, formatArgs.ToArray());
                }
                catch
                {
                    continue;
                }
            }

            return null;
        }

        private string TranslateSuffix(string suffix)
        {
            // Rebuilt on every call. Keys match case-sensitively.
            var common = new Dictionary<string, string>
            {
                { "Equip_ID", "ID trang bị" },
                { "Stone_ID", "ID đá" },
                { "Out_Eguip_ID", "ID trang bị đầu ra" },
                { "Num", "Số lượng" },
                { "ID", "ID" },
                { "Name", "Tên" },
                { "Count", "Số lượng" },
                { "Amount", "Số lượng" },
                { "Type", "Loại" },
                { "Level", "Cấp" },
                { "Price", "Giá" },
                { "Page_Title", "Tiêu đề trang" },
                { "ID_Goods", "ID vật phẩm" },
                { "Goods_Price", "Giá vật phẩm" },
                { "Goods_Num", "Số lượng vật phẩm" }
            };

            if (common.TryGetValue(suffix, out var mapped))
                return mapped;

            // An unknown suffix has its underscores turned into spaces, for example "QHchange_4_0"
            // becomes "QHchange 4 0".
            return suffix.Replace("_", " ");
        }

        /// <summary>
        /// Display full table name nếu có mapping
        /// </summary>
        public string GetTableDisplayName(string englishTableName)
        {
            var mapped = GetMappedTableName(englishTableName);
            return mapped ?? englishTableName;
        }

        /// <summary>
        /// Indices is the number of numeric tokens expected after the prefix. It defaults to 1 when
        /// the JSON omits it.
        /// </summary>
        private class PatternConfig
        {
            public string Template { get; set; } = string.Empty;
            public int Indices { get; set; } = 1;
        }
    }
}
