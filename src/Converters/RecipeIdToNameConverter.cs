/*
 * Resolves a recipe ID to its name by looking it up only in table 37 through the shared
 * ItemCacheManager, passing the second binding value as the source table context. A missing,
 * non-numeric, zero or negative ID, an empty context, or an unset cache manager all give null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using DalsaLix.Services;

namespace DalsaLix.Converters
{
    public class RecipeIdToNameConverter : IMultiValueConverter
    {
        private static ItemCacheManager? _cacheManager;

        public static void SetCacheManager(ItemCacheManager cacheManager)
        {
            _cacheManager = cacheManager;
            System.Diagnostics.Debug.WriteLine("✓ RecipeIdToNameConverter: CacheManager set");
        }

        public object? Convert(object?[]? values, Type targetType, object? parameter, CultureInfo culture)
        {
            // values[0] = ID (int)
            // values[1] = source table context

            if (values == null || values.Length < 2)
                return null;

            // Negative IDs are rejected here as well as zero.
            if (!int.TryParse(values[0]?.ToString(), out int recipeId) || recipeId <= 0)
                return null;

            var sourceTableContext = values[1]?.ToString();
            if (string.IsNullOrEmpty(sourceTableContext) || _cacheManager == null)
                return null;

            // Only show Recipes (Table 37) for Recipe_ID field
            var recipe = _cacheManager.GetItemFromTable(recipeId, 37, sourceTableContext);
            return recipe?.Name;
        }

        public object?[]? ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
