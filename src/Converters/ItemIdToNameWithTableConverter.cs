using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using DalsaLix.Services;

namespace DalsaLix.Converters
{
    /// <summary>
    /// Converts an item/reference ID to its display name, scoped to the source table
    /// of the field being rendered.
    ///
    /// Resolution rules:
    /// - Candidate tables come from the mapping of the referenced field, or from the
    ///   valid item source tables of the source table when no field is given.
    /// - Returns null when the source table context is missing, no candidate table
    ///   exists or no candidate table contains the ID; there is no global fallback.
    /// - When several tables contain the ID, the name is followed by the table of
    ///   the first match.
    /// </summary>
    public class ItemIdToNameWithTableConverter : IMultiValueConverter
    {
        /// <summary>
        /// Shared static cache. Convert returns null until SetCacheManager has been called.
        /// </summary>
        private static ItemCacheManager? _cacheManager;

        public static void SetCacheManager(ItemCacheManager cacheManager)
        {
            _cacheManager = cacheManager;
            Debug.WriteLine("✓ ItemIdToNameWithTableConverter: CacheManager set");
        }

        /// <summary>
        /// values are [0] ID, [1] table context, [2] referenced field, [3] current field. With
        /// fewer than four, currentField is null and the result is always null.
        /// </summary>
        public object? Convert(object?[]? values, Type targetType, object? parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 2)
                return null;

            // Zero is treated as "no reference". Negative IDs are not filtered here and still go
            // through the lookup.
            if (!int.TryParse(values[0]?.ToString(), out int itemId) || itemId == 0)
                return null;

            string? currentField = values.Length >= 4 ? values[3]?.ToString() : null;
            if (string.IsNullOrEmpty(currentField))
            {
                return null;
            }

            if (_cacheManager == null)
                return null;

            // table context must be the source table of the current field/table being edited.
            int sourceTableId = GetSourceTableId(values[1]);
            // Zero comes from GetSourceTableId when the context is missing or unreadable.
            if (sourceTableId == 0)
            {
                Debug.WriteLine($"[Lookup] Missing source table context for item ID {itemId}. Global fallback is disabled to avoid wrong names.");
                return null;
            }

            string? referencedField = values.Length > 2 ? values[2]?.ToString() : null;
            bool hasSpecificReferenceMapping = false;
            List<int> candidateTables;
            if (!string.IsNullOrEmpty(referencedField))
            {
                // Sorting the tables makes the order of matches stable, so the ambiguous case
                // below always reports the lowest matching table ID.
                candidateTables = TableReferenceManager.Instance.GetValidTablesForField(sourceTableId, referencedField)
                    .Distinct().OrderBy(tableId => tableId).ToList();
                hasSpecificReferenceMapping = TableReferenceManager.Instance.HasFieldMapping(sourceTableId, referencedField);
                Debug.WriteLine($"🔍 Field '{referencedField}' in table {sourceTableId} → valid tables: [{string.Join(", ", candidateTables)}] (specific mapping: {hasSpecificReferenceMapping})");
            }
            else
            {
                candidateTables = TableReferenceManager.Instance.GetValidItemSourceTables(sourceTableId)
                    .Distinct().OrderBy(tableId => tableId).ToList();
            }

            if (candidateTables.Count == 0)
            {
                Debug.WriteLine($"[Lookup] No candidate tables for source table {sourceTableId}, field '{referencedField}', item ID {itemId}");
                return null;
            }

            // Every candidate table is queried, not only until the first hit, so that ambiguity
            // can be detected.
            var matches = new List<ItemCacheEntry>();
            foreach (var candidateTable in candidateTables)
            {
                var matched = _cacheManager.GetItemFromTable(itemId, candidateTable, currentField);
                if (matched != null)
                    matches.Add(matched);
            }

            if (matches.Count == 0)
            {
                Debug.WriteLine(
                    $"[Lookup] No match for item ID {itemId} in source table {sourceTableId}, field '{referencedField}', candidate tables [{string.Join(", ", candidateTables)}]");
                if (hasSpecificReferenceMapping)
                    Debug.WriteLine("[Lookup] Field has specific mapping. Returning null instead of global fallback.");
                return null;
            }

            if (matches.Count == 1)
            {
                Debug.WriteLine($"[Lookup] Resolved item ID {itemId} -> '{matches[0].Name}' from table {matches[0].TableId}");
                return matches[0].Name; // Return ONLY the name, no T-format
            }

            var primaryMatch = matches[0];
            Debug.WriteLine($"[Lookup] Ambiguous item ID {itemId} for source table {sourceTableId}, field '{referencedField}'. Matches: {string.Join(", ", matches.Select(item => $"T{item.TableId}:{item.Name}"))}");
            // For example, ID 500 found in tables 3 and 12 shows as "Name (T3)", because table 3
            // sorts first.
            return $"{primaryMatch.Name} (T{primaryMatch.TableId})"; // For ambiguous cases, show name + table as distinguishing factor
        }

        /// <summary>
        /// Returns 0 when no explicit table context can be derived; the caller
        /// then refuses to fall back to other tables.
        /// </summary>
        private int GetSourceTableId(object? tableContext)
        {
            // Accepts a plain number such as "24", or a "24 - Name" label whose leading part is
            // numeric. Anything else gives 0.
            if (tableContext == null)
                return 0;
            if (int.TryParse(tableContext.ToString(), out int tableId))
                return tableId;

            var str = tableContext.ToString() ?? "";
            if (str.Contains(" - "))
            {
                var idPart = str.Split(new[] { " - " }, StringSplitOptions.None)[0];
                if (int.TryParse(idPart, out int id))
                    return id;
            }
            return 0;
        }

        public object?[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
