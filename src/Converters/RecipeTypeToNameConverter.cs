/*
 * Turns a Type or Sub_Type value into a name by choosing the lookup table from the field name, 35
 * for Type and 36 for Sub_Type. It then queries the shared ItemCacheManager for the ID in that
 * table, passing the source table context. Any missing or zero input, an unset cache manager or
 * any other field name gives null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using DalsaLix.Services;

namespace DalsaLix.Converters
{
    public class RecipeTypeToNameConverter : IMultiValueConverter
    {
        private static ItemCacheManager? _cacheManager;

        public static void SetCacheManager(ItemCacheManager cacheManager)
        {
            _cacheManager = cacheManager;
            System.Diagnostics.Debug.WriteLine("✓ RecipeTypeToNameConverter: CacheManager set");
        }

        public object? Convert(object?[]? values, Type targetType, object? parameter, CultureInfo culture)
        {
            // values[0] = Type or Sub_Type ID (int)
            // values[1] = field name (string)
            // values[2] = source table context

            if (values == null || values.Length < 2)
                return null;

            // Only zero is rejected; a negative ID still goes on to the lookup.
            if (!int.TryParse(values[0]?.ToString(), out int typeId) || typeId == 0)
                return null;

            var fieldName = values[1]?.ToString() ?? string.Empty;
            var sourceTableContext = values.Length >= 3 ? values[2]?.ToString() : null;

            // The third binding value is required in practice. With only two values the context is
            // null, and so is the result.
            if (string.IsNullOrEmpty(sourceTableContext) || _cacheManager == null)
                return null;

            var targetTableId = GetTargetTableId(fieldName);
            if (targetTableId == 0)
                return null;

            var recipeType = _cacheManager.GetItemFromTable(typeId, targetTableId, sourceTableContext);
            return recipeType?.Name;
        }

        private int GetTargetTableId(string fieldName)
        {
            if (fieldName == "Type")
                return 35;

            if (fieldName == "Sub_Type")
                return 36;

            return 0;
        }

        public object?[]? ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
