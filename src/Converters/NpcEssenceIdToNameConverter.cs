/*
 * Turns an NPC-related ID into a display name by choosing a fixed target table from the field
 * name. It then calls ItemCacheManager.GetItemFromTable for the ID in that table, passing the
 * source table context along. It returns an empty string when the ID is missing, zero or not
 * numeric, when the context is empty, when SetCacheManager has not been called, when the field
 * name maps to no table, or when the lookup finds nothing.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Data;
using DalsaLix.Services;

namespace DalsaLix.Converters
{
    public class NpcEssenceIdToNameConverter : IMultiValueConverter
    {
        private static ItemCacheManager? _cacheManager;

        /// <summary>
        /// The manager is static and shared by every instance, so this must run before conversions
        /// can produce names.
        /// </summary>
        public static void SetCacheManager(ItemCacheManager cacheManager)
        {
            _cacheManager = cacheManager;
            Debug.WriteLine("✓ NpcEssenceIdToNameConverter: CacheManager set");
        }

        public object? Convert(object?[]? values, Type targetType, object? parameter, CultureInfo culture)
        {
            // values[0] = ID (int)
            // values[1] = field name (string)
            // values[2] = source table context (optional)

            if (values == null || values.Length < 2)
                return string.Empty;

            if (!int.TryParse(values[0]?.ToString(), out int npcEssenceId) || npcEssenceId == 0)
                return string.Empty;

            string fieldName = values[1]?.ToString() ?? string.Empty;
            string? sourceTableContext = values.Length >= 3 ? values[2]?.ToString() : null;

            if (string.IsNullOrEmpty(sourceTableContext) || _cacheManager == null)
                return string.Empty;

            // Shop maps to table 24, any Exchange_1_ key to 95 and any Exchange_2_ key to 221.
            // Other names give 0 and an empty result.
            int targetTableId = GetTargetTableId(fieldName);
            if (targetTableId == 0)
                return string.Empty;

            // Only return name if ID exists in target table
            var npcEssence = _cacheManager.GetItemFromTable(npcEssenceId, targetTableId, sourceTableContext);
            return npcEssence?.Name ?? string.Empty;
        }

        private int GetTargetTableId(string fieldName)
        {
            if (fieldName == "Shop")
                return 24;
            
            if (fieldName.StartsWith("Exchange_1_", StringComparison.Ordinal))
                return 95;
            
            if (fieldName.StartsWith("Exchange_2_", StringComparison.Ordinal))
                return 221;
            
            return 0;
        }

        public object?[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
