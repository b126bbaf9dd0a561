/*
 * Loads a JSON table-reference configuration once and answers which table IDs a table, or one of
 * its fields, may point to. LoadConfig fills the per-table configs, the item-table token list and
 * a name-to-ID map, and RegisterTables later adds runtime names to that map or overwrites them.
 * Configured entries stay raw tokens (IDs, names, suffix wildcards, @ITEM_TABLES) until
 * ResolveTableIds turns them into IDs at query time, so names registered after loading still take
 * effect. Field lookups try an exact field name, then wildcard patterns, then the table's item
 * source list, then the global item tables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using DalsaLix.Models;

namespace DalsaLix.Services
{
    /// <summary>
    /// Manages table reference constraints - defines which tables can be referenced by each table's template_id field
    /// Loads configuration from table_references.json
    /// </summary>
    public class TableReferenceManager
    {
        /// <summary>
        /// Lazily created singleton; LoadConfig runs only from the private constructor, so the
        /// configuration is read once per process.
        /// </summary>
        private static TableReferenceManager? _instance;
        /// <summary>
        /// Per-table configs keyed by numeric table ID; entries whose JSON key is not an integer
        /// are dropped during loading.
        /// </summary>
        private Dictionary<int, TableReferenceConfig> _references;
        private List<string> _itemTableTokens = new List<string>();
        /// <summary>
        /// Case-insensitive name-to-ID map fed in turn by item_table_names, table_references names
        /// and RegisterTables; a later writer overwrites an earlier one for the same name.
        /// </summary>
        private readonly Dictionary<string, int> _tableNameToId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names already warned about, so each unknown token is logged once per process rather than
        /// on every resolution.
        /// </summary>
        private readonly HashSet<string> _unresolvedTableNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _lock = new object();

        public static TableReferenceManager Instance
        {
            get
            {
                // Double-checked locking: the unlocked test skips the lock once the instance
                // exists, and ??= inside the lock stops a second thread that passed the outer
                // check from building another instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        _instance ??= new TableReferenceManager();
                    }
                }
                return _instance;
            }
        }

        private TableReferenceManager()
        {
            LoadConfig();
        }

        private void LoadConfig()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                // The path is built from the application base directory, not the working
                // directory, under cache/json.
                string configFile = Path.Combine(baseDir, "cache", "json", "table_references.json");

                if (File.Exists(configFile))
                {
                    string jsonString = File.ReadAllText(configFile);
                    var root = JsonSerializer.Deserialize<TableReferenceRoot>(jsonString);

                    _references = new Dictionary<int, TableReferenceConfig>();
                    // item_tables may be an array or a single string or number; a missing property
                    // deserializes to an Undefined element and gives an empty list.
                    _itemTableTokens = root?.ItemTables != null ? ConvertTableTokens(root.ItemTables) : new List<string>();
                    _tableNameToId.Clear();
                    _unresolvedTableNames.Clear();

                    // Item table names are added before table_references, so a table_references
                    // entry with the same name replaces the ID given here; keys that are not
                    // integers and blank names are skipped.
                    if (root?.ItemTableNames != null)
                    {
                        foreach (var itemTableName in root.ItemTableNames)
                        {
                            if (!int.TryParse(itemTableName.Key, out var tableId))
                            {
                                continue;
                            }

                            if (string.IsNullOrWhiteSpace(itemTableName.Value))
                            {
                                continue;
                            }

                            _tableNameToId[itemTableName.Value.Trim()] = tableId;
                        }
                    }

                    if (root?.TableReferences != null)
                    {
                        foreach (var entry in root.TableReferences)
                        {
                            if (!int.TryParse(entry.Key, out int tableId))
                            {
                                continue;
                            }

                            // Names and descriptions are trimmed and null becomes empty; field
                            // mappings with no entries become null, which the lookups treat as
                            // having no field mappings.
                            var config = new TableReferenceConfig
                            {
                                Name = entry.Value.Name?.Trim() ?? string.Empty,
                                Description = entry.Value.Description?.Trim() ?? string.Empty,
                                FieldMappings = ConvertFieldMappings(entry.Value.FieldMappings),
                                ItemSourceTables = ConvertTableTokens(entry.Value.ItemSourceTables)
                            };

                            _references[tableId] = config;

                            // The configured name is also registered, so other entries can refer
                            // to this table by name instead of ID.
                            if (!string.IsNullOrWhiteSpace(config.Name))
                            {
                                _tableNameToId[config.Name] = tableId;
                            }
                        }
                    }

                    Debug.WriteLine($"✓ Loaded table references: {_references?.Count ?? 0} tables");
                }
                else
                {
                    Debug.WriteLine($"⚠ table_references.json not found, using empty config");
                    _references = new Dictionary<int, TableReferenceConfig>();
                    _itemTableTokens = new List<string>();
                }
            }
            catch (Exception ex)
            {
                // Any read or parse error is logged and leaves empty references and item tokens,
                // so building the singleton does not throw.
                Debug.WriteLine($"❌ Error loading table references: {ex.Message}");
                _references = new Dictionary<int, TableReferenceConfig>();
                _itemTableTokens = new List<string>();
            }
        }

        /// <summary>
        /// Register loaded tables so configured table names can be resolved to current runtime IDs.
        /// </summary>
        public void RegisterTables(IEnumerable<ElementTable> tables)
        {
            // Both the display Name and TableName map to the same runtime ID, overwriting any ID
            // from the JSON for those names; because tokens resolve lazily, calls made after this
            // see the new IDs.
            foreach (var table in tables)
            {
                if (!string.IsNullOrWhiteSpace(table.Name))
                {
                    _tableNameToId[table.Name.Trim()] = table.Id;
                }

                if (!string.IsNullOrWhiteSpace(table.TableName))
                {
                    _tableNameToId[table.TableName.Trim()] = table.Id;
                }
            }

            Debug.WriteLine($"✓ Registered runtime tables for table reference resolution: {_tableNameToId.Count} names");
        }

        /// <summary>
        /// Get list of table IDs that are valid references for a given source table
        /// </summary>
        public List<int> GetValidItemSourceTables(int sourceTableId)
        {
            // A table without a config may reference any item table.
            if (_references == null || !_references.ContainsKey(sourceTableId))
            {
                return ResolveItemTableIds();
            }

            var config = _references[sourceTableId];
            
            // If field mappings are defined, merge all mapped tables
            if (config.FieldMappings != null && config.FieldMappings.Count > 0)
            {
                // Gives the union of every field's tables in first-seen order without duplicates,
                // e.g. mappings A: [12, 30] and B: [30, 7] give [12, 30, 7].
                return ResolveTableIds(config.FieldMappings.Values.SelectMany(tables => tables));
            }
            
            // Without field mappings the resolved item source list is returned as is, even when
            // empty; unlike GetValidTablesForField there is no item-table fallback here.
            return ResolveTableIds(config.ItemSourceTables);
        }

        /// <summary>
        /// Get valid referenced tables for a specific field name
        /// Supports both exact field name match and pattern matching (with wildcards)
        /// </summary>
        public List<int> GetValidTablesForField(int sourceTableId, string fieldName)
        {
            if (_references == null || !_references.ContainsKey(sourceTableId))
            {
                // Quest materials live under dynamic item/item-type containers.
                // If no explicit mapping exists, default to item table only.
                if (!string.IsNullOrEmpty(fieldName) &&
                    fieldName.StartsWith("Materials_", StringComparison.Ordinal) &&
                    fieldName.EndsWith("_ID", StringComparison.Ordinal))
                {
                    // Fixed ID returned for fields shaped Materials_..._ID on tables with no
                    // config, e.g. Materials_2_ID gives [45]; the prefix and suffix match
                    // case-sensitively.
                    return new List<int> { 45 };
                }

                return ResolveItemTableIds();
            }

            var config = _references[sourceTableId];
            
            // If field mappings are not defined, fall back to item_source_tables
            if (config.FieldMappings == null)
            {
                var configFallback = ResolveTableIds(config.ItemSourceTables);
                // An empty or unresolvable item source list falls back to all item tables.
                return configFallback.Count > 0 ? configFallback : ResolveItemTableIds();
            }

            // Try exact match first
            if (config.FieldMappings.TryGetValue(fieldName, out var exactMatchTables))
            {
                // The exact lookup uses the dictionary's default case-sensitive key comparison,
                // and its result is returned even when none of its tokens resolve.
                var exactMatchResult = ResolveTableIds(exactMatchTables);
                Debug.WriteLine($"✓ EXACT MATCH: Field '{fieldName}' in table {sourceTableId} → tables [{string.Join(", ", exactMatchResult)}]");
                return exactMatchResult;
            }

            // Log what we're looking for and what's available
            Debug.WriteLine($"⚠ NO MATCH: Field '{fieldName}' in table {sourceTableId} - available fields: [{string.Join(", ", config.FieldMappings.Keys)}]");

            // Try pattern matching with wildcards
            foreach (var mapping in config.FieldMappings)
            {
                // The first matching entry in the dictionary's enumeration wins, so when wildcards
                // overlap the result depends on that order.
                if (IsPatternMatch(fieldName, mapping.Key))
                {
                    Debug.WriteLine($"✓ Pattern match: '{fieldName}' matches pattern '{mapping.Key}'");
                    return ResolveTableIds(mapping.Value);
                }
            }

            // No specific mapping found, fall back to item_source_tables
            var fallback = ResolveTableIds(config.ItemSourceTables);
            return fallback.Count > 0 ? fallback : ResolveItemTableIds();
        }

        /// <summary>
        /// Check if fieldName matches a pattern with * wildcards
        /// </summary>
        private bool IsPatternMatch(string fieldName, string pattern)
        {
            // Keys without * never match here, so plain keys are found only by the exact lookup.
            if (!pattern.Contains("*"))
                return false;

            // Convert wildcard pattern to regex
            // * matches any sequence
            string regexPattern = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*") + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(fieldName, regexPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Check if a field has specific table mappings (field_mappings)
        /// </summary>
        public bool HasFieldMapping(int sourceTableId, string fieldName)
        {
            // Follows the same lookup order as GetValidTablesForField without resolving tables, so
            // true here means that method answers from a field mapping rather than a fallback.
            if (_references == null || !_references.ContainsKey(sourceTableId))
                return false;

            var config = _references[sourceTableId];
            if (config.FieldMappings == null)
                return false;
            
            // Check exact match first
            if (config.FieldMappings.ContainsKey(fieldName))
                return true;
            
            // Check pattern matches
            foreach (var mapping in config.FieldMappings)
            {
                if (IsPatternMatch(fieldName, mapping.Key))
                    return true;
            }
            
            return false;
        }

        /// <summary>
        /// Check if a field can reference a specific table (field-level check)
        /// </summary>
        public bool IsValidTableForField(int sourceTableId, string fieldName, int targetTableId)
        {
            // Inherits every fallback of GetValidTablesForField, so on a table with no config any
            // item table is accepted.
            var validTables = GetValidTablesForField(sourceTableId, fieldName);
            return validTables.Contains(targetTableId);
        }

        /// <summary>
        /// Resolve a configured table name to a database ID.
        /// </summary>
        public int ResolveTableId(string tableName)
        {
            // Returns 0 for blank or unknown names; only exact names are looked up, so numeric
            // strings, wildcards and @ITEM_TABLES are not resolved here.
            if (string.IsNullOrWhiteSpace(tableName))
            {
                return 0;
            }

            return _tableNameToId.TryGetValue(tableName.Trim(), out int tableId)
                ? tableId
                : 0;
        }

        /// <summary>
        /// Get the complete field mappings for a table (for debugging/display)
        /// </summary>
        public Dictionary<string, List<int>> GetFieldMappings(int tableId)
        {
            // Returns null when the table has no config or no field mappings, otherwise each key
            // with its resolved IDs.
            if (_references == null || !_references.ContainsKey(tableId))
                return null;

            var config = _references[tableId];
            if (config.FieldMappings == null)
                return null;

            return config.FieldMappings.ToDictionary(
                mapping => mapping.Key,
                mapping => ResolveTableIds(mapping.Value)
            );
        }

        /// <summary>
        /// Check if a referenced table ID is valid for a source table
        /// </summary>
        public bool IsValidItemSource(int sourceTableId, int targetTableId)
        {
            // Checks against the table-wide union from GetValidItemSourceTables, not a single
            // field's list.
            var validTables = GetValidItemSourceTables(sourceTableId);
            return validTables.Contains(targetTableId);
        }

        /// <summary>
        /// Get the full configuration for a table
        /// </summary>
        public TableReferenceConfig? GetTableConfig(int tableId)
        {
            // Returns the stored object itself, so changes a caller makes to it affect later
            // lookups.
            return _references?.GetValueOrDefault(tableId);
        }

        /// <summary>
        /// Check if a table is considered an "ItemTable" (can hold item definitions)
        /// </summary>
        public bool IsItemTable(int tableId)
        {
            // Resolves the item tokens on each call, so it reflects names registered after
            // loading.
            return ResolveItemTableIds().Contains(tableId);
        }

        private List<int> ResolveItemTableIds()
        {
            return ResolveTableIds(_itemTableTokens);
        }

        private List<int> ResolveTableIds(IEnumerable<string>? tableTokens)
        {
            var result = new List<int>();
            // A null or empty token list gives an empty result.
            if (tableTokens == null) return result;

            // Each token is tried in order as @ITEM_TABLES, *suffix, integer ID, exact name, then
            // name with _ESSENCE appended, and the first rule that applies decides it; output
            // keeps first-seen order without duplicates, e.g. ["12", "ARMOR", "12"] with ARMOR
            // mapped to 30 gives [12, 30].
            foreach (var rawToken in tableTokens)
            {
                if (string.IsNullOrWhiteSpace(rawToken)) continue;

                var token = rawToken.Trim();

                if (token.Equals("@ITEM_TABLES", StringComparison.OrdinalIgnoreCase))
                {
                    // Expands to the resolved item-table IDs, merged without duplicates.
                    foreach (var itemId in ResolveItemTableIds())
                    {
                        if (!result.Contains(itemId)) result.Add(itemId);
                    }
                    continue;
                }

                // A leading * matches every known name ending in the rest, case-insensitively; a
                // lone * falls through to the later rules.
                if (token.StartsWith("*") && token.Length > 1)
                {
                    string suffix = token.Substring(1);
                    foreach (var key in _tableNameToId.Keys)
                    {
                        if (key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                        {
                            if (_tableNameToId.TryGetValue(key, out int foundId))
                            {
                                if (!result.Contains(foundId)) result.Add(foundId);
                            }
                        }
                    }
                    continue;
                }

                // Numeric tokens are used as IDs directly, without checking that such a table is
                // known.
                if (int.TryParse(token, out int numericId))
                {
                    if (!result.Contains(numericId)) result.Add(numericId);
                    continue;
                }

                // If it's exactly in the dictionary
                if (_tableNameToId.TryGetValue(token, out int exactId))
                {
                    if (!result.Contains(exactId)) result.Add(exactId);
                    continue;
                }
                
                // Legacy suffix behavior (*_ESSENCE)
                if (!token.EndsWith("_ESSENCE", StringComparison.OrdinalIgnoreCase) &&
                    _tableNameToId.TryGetValue(token + "_ESSENCE", out int essenceId))
                {
                    if (!result.Contains(essenceId)) result.Add(essenceId);
                    continue;
                }

                // HashSet.Add returns false for a name already seen, so each unknown name is
                // warned about once.
                if (_unresolvedTableNames.Add(token))
                {
                    Debug.WriteLine($"⚠ Unknown table reference name '{token}' in table_references.json");
                }
            }

            return result;
        }

        private static Dictionary<string, List<string>>? ConvertFieldMappings(Dictionary<string, JsonElement>? rawFieldMappings)
        {
            // An empty mapping object is stored as null, so loaded configs never hold an empty
            // FieldMappings.
            if (rawFieldMappings == null || rawFieldMappings.Count == 0)
            {
                return null;
            }

            return rawFieldMappings.ToDictionary(
                mapping => mapping.Key,
                mapping => ConvertTableTokens(mapping.Value)
            );
        }

        private static List<string> ConvertTableTokens(JsonElement rawValue)
        {
            var tokens = new List<string>();

            // Undefined is what a JSON property that is absent deserializes to.
            if (rawValue.ValueKind == JsonValueKind.Undefined || rawValue.ValueKind == JsonValueKind.Null)
            {
                return tokens;
            }

            if (rawValue.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in rawValue.EnumerateArray())
                {
                    var token = ConvertJsonValueToToken(item);
                    if (!string.IsNullOrWhiteSpace(token))
                    {
                        tokens.Add(token);
                    }
                }

                return tokens;
            }

            // A lone string or number is accepted as a one-token list.
            var singleToken = ConvertJsonValueToToken(rawValue);
            if (!string.IsNullOrWhiteSpace(singleToken))
            {
                tokens.Add(singleToken);
            }

            return tokens;
        }

        private static string? ConvertJsonValueToToken(JsonElement value)
        {
            // Numbers keep their JSON text, e.g. 17 becomes "17", which ResolveTableIds later
            // parses as an ID; objects, booleans and nested arrays are dropped.
            return value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.ToString(),
                _ => null
            };
        }
    }

    /// <summary>
    /// Root configuration from JSON file
    /// </summary>
    public class TableReferenceRoot
    {
        [JsonPropertyName("table_references")]
        public Dictionary<string, TableReferenceJsonConfig> TableReferences { get; set; }
        
        /// <summary>
        /// Kept as a raw JsonElement so the property can be either an array or a single value.
        /// </summary>
        [JsonPropertyName("item_tables")]
        public JsonElement ItemTables { get; set; }

        /// <summary>
        /// Keys are table IDs written as strings and values are names; LoadConfig skips keys that
        /// are not integers.
        /// </summary>
        [JsonPropertyName("item_table_names")]
        public Dictionary<string, string> ItemTableNames { get; set; }
    }

    /// <summary>
    /// JSON configuration for a single table entry in table_references.json
    /// </summary>
    public class TableReferenceJsonConfig
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }
        
        [JsonPropertyName("description")]
        public string Description { get; set; }
        
        /// <summary>
        /// Each value may be an array or a single string or number; ConvertTableTokens turns both
        /// into a token list.
        /// </summary>
        [JsonPropertyName("field_mappings")]
        public Dictionary<string, JsonElement> FieldMappings { get; set; }
        
        [JsonPropertyName("item_source_tables")]
        public JsonElement ItemSourceTables { get; set; }
    }

    /// <summary>
    /// Configuration for a single table's reference constraints
    /// </summary>
    public class TableReferenceConfig
    {
        /// <summary>Name of source table</summary>
        public string Name { get; set; } = "";

        /// <summary>Description of reference purpose</summary>
        public string Description { get; set; } = "";

        /// <summary>Field-specific table mappings - allows per-field reference constraints
        /// Dictionary of field name to list of table names or IDs</summary>
        public Dictionary<string, List<string>>? FieldMappings { get; set; }

        /// <summary>List of table names or IDs that can be referenced by template_id field
        /// (used if field mappings not specified)</summary>
        public List<string>? ItemSourceTables { get; set; }
    }
}
