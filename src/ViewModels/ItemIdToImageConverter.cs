using System;
using System.Globalization;
using System.Windows.Data;
using DalsaLix.Services;

namespace DalsaLix.ViewModels;

/// <summary>
/// Item id -> its icon: the item cache gives the item's Icon_Path_ID, the icon atlas its image.
/// Null when any step finds nothing.
/// </summary>
public class ItemIdToImageConverter : IValueConverter
{
    private static ItemCacheManager? _cacheManager;

    public static void SetCacheManager(ItemCacheManager cacheManager)
    {
        _cacheManager = cacheManager;
        System.Diagnostics.Debug.WriteLine("✓ ItemIdToImageConverter: CacheManager set");
    }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value == null || _cacheManager == null || !int.TryParse(value.ToString(), out int itemId) || itemId <= 0)
            return null;
        var iconPathId = _cacheManager.GetItem(itemId)?.IconPathId;
        return iconPathId > 0 ? IconAtlasService.Instance.GetIconByIconPathId(iconPathId.Value) : null;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
