using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Data;
using DalsaLix.Services;

namespace DalsaLix.Converters
{
    /// <summary>
    /// Global item-name lookup converter.
    /// 
    /// LEGACY CONVERTER: kept only as an explicit fallback path.
    /// It resolves an item name without scoping the lookup to the current source table,
    /// so it can return an unrelated entry with the same ID.
    ///
    /// Use <see cref="ItemIdToNameWithTableConverter"/> for table-scoped field lookups.
    /// </summary>
    public class ItemIdToNameConverter : IValueConverter
    {
        /// <summary>
        /// Static and shared by every instance. It stays null until SetCacheManager runs, and until
        /// then every lookup yields null.
        /// </summary>
        private static ItemCacheManager? _cacheManager;

        public static void SetCacheManager(ItemCacheManager cacheManager)
        {
            _cacheManager = cacheManager;
            Debug.WriteLine("✓ ItemIdToNameConverter: CacheManager set");
        }

        /// <summary>
        /// Looks the ID up across all tables, with no table scoping. Null, zero, negative and
        /// non-numeric values all yield null.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value == null)
                return null;

            Debug.WriteLine("[Lookup] ItemIdToNameConverter is legacy/global. Prefer ItemIdToNameWithTableConverter for field lookups.");

            if (int.TryParse(value.ToString(), out int itemId) && itemId > 0)
            {
                if (_cacheManager != null)
                {
                    var item = _cacheManager.GetItem(itemId);
                    if (item != null)
                    {
                        return item.Name;
                    }
                }
            }

            return null;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
