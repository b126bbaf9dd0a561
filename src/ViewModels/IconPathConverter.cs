/*
 * Multi-value converter that turns a data row, a dictionary of field name to value, plus an
 * IconPathService into a small frozen bitmap. It looks for the first matching icon field, parses
 * its value as a positive int and asks the service for a file path, which it loads at 20x20. If
 * the value parses but that image cannot be loaded, a fixed image under data/png is used at 28x28.
 * Every other outcome returns null. Each step is logged through BoolToThemeLabelConverter.Log,
 * tagged with a running call count that also limits some diagnostics to the first calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using DalsaLix.Services;

namespace DalsaLix.ViewModels;

public class IconPathConverter : IMultiValueConverter
{
    /// <summary>
    /// Static and never reset, so the count is shared by all instances for the life of the process.
    /// </summary>
    private static int _convertCallCount = 0;
    
    public object? Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        _convertCallCount++;
        
        // The binding must supply the row first and the icon service second.
        if (values == null || values.Length < 2)
        {
            BoolToThemeLabelConverter.Log($"[IconConverter #{_convertCallCount}] Invalid values array");
            return null;
        }

        // Only a Dictionary<string, object> is accepted; other dictionary types return null.
        if (values[0] is not Dictionary<string, object> row)
        {
            BoolToThemeLabelConverter.Log($"[IconConverter #{_convertCallCount}] values[0] is not Dictionary, type: {values[0]?.GetType().Name}");
            return null;
        }

        if (values[1] is not IconPathService iconService)
        {
            BoolToThemeLabelConverter.Log($"[IconConverter #{_convertCallCount}] values[1] is not IconPathService, type: {values[1]?.GetType().Name}");
            return null;
        }

        // Get row ID for debugging
        var rowId = row.ContainsKey("ID") ? row["ID"]?.ToString() : "?";
        // The ID and name are used only in log messages.
        var rowName = row.ContainsKey("Name") ? row["Name"]?.ToString() : "";
        
        // Try multiple possible field names (case-insensitive)
        var possibleFieldNames = new[] { "icon_path_id", "file_icon", "icon_file", "file_model", "file_img", "icon", "pathid", "path_id" };
        // Array order sets priority: a row with both file_icon and icon uses file_icon.
        string? iconFieldName = null;
        object? iconFieldValue = null;
        
        foreach (var fieldName in possibleFieldNames)
        {
            // Keys are matched case-insensitively, so "ICON_PATH_ID" matches. If several keys
            // differ only by case, the first in enumeration order wins.
            var key = row.Keys.FirstOrDefault(k => k.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
            if (key != null)
            {
                iconFieldName = key;
                iconFieldValue = row[key];
                break;
            }
        }
        
        if (iconFieldName == null)
        {
            // Only log for the first few conversions, not for every row
            if (_convertCallCount <= 3)
            {
                // Logged only while the call count is at most 3, so later rows without an icon
                // field are silent.
                var allKeys = string.Join(", ", row.Keys);
                BoolToThemeLabelConverter.Log($"[IconConverter #{_convertCallCount}] Row ID={rowId} - ALL FIELDS: {allKeys}");
                BoolToThemeLabelConverter.Log($"[IconConverter #{_convertCallCount}] NO icon field found. Looking for: {string.Join(", ", possibleFieldNames)}");
            }
            return null;
        }
        
        // The field exists but holds null; this is logged only within the first ten calls.
        if (iconFieldValue == null)
        {
            // Only log for the first few conversions, not for every NULL
            if (_convertCallCount <= 10)
                BoolToThemeLabelConverter.Log($"[IconConverter #{_convertCallCount}] Row ID={rowId} has {iconFieldName} = NULL");
            return null;
        }
        
        // Log success with icon value
        BoolToThemeLabelConverter.Log($"[IconConverter #{_convertCallCount}] ✓ Row ID={rowId} ({rowName}), {iconFieldName} = '{iconFieldValue}' (type: {iconFieldValue.GetType().Name})");

        // Parse icon value as an integer ID
        if (int.TryParse(iconFieldValue.ToString(), out int iconValue))
        {
            // Special case: 0 means "no icon" - skip it
            if (iconValue <= 0)
            {
                // Zero and negative ids return null directly, without the fallback image.
                BoolToThemeLabelConverter.Log($"[IconConverter #{_convertCallCount}] Skipped: {iconFieldName} is {iconValue} (zero or negative)");
                return null;
            }
            
            // Get icon path from the icon service
            var iconPath = iconService.GetIconPath(iconValue);
            // A null or empty path skips to the fallback image.
            if (!string.IsNullOrEmpty(iconPath))
            {
                // A path that does not exist on disk also leads to the fallback.
                var fileExists = File.Exists(iconPath);
                BoolToThemeLabelConverter.Log($"[IconConverter #{_convertCallCount}] Path: {iconPath}, Exists: {fileExists}");
                
                if (fileExists)
                {
                    try
                    {
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        // An absolute URI is required. A relative path throws here, is caught
                        // below, and falls through to the fallback.
                        bitmap.UriSource = new Uri(iconPath, UriKind.Absolute);
                        // With both sizes set, the image is decoded to exactly 20x20 whatever its
                        // aspect ratio.
                        bitmap.DecodePixelWidth = 20;
                        bitmap.DecodePixelHeight = 20;
                        // OnLoad reads the whole file during EndInit, so the file is not held open
                        // afterwards.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.EndInit();
                        // Freezing makes the bitmap immutable and usable from threads other than
                        // the one that created it.
                        bitmap.Freeze();
                        
                        BoolToThemeLabelConverter.Log($"[IconConverter #{_convertCallCount}] ✓✓✓ SUCCESS! Image loaded!");
                        return bitmap;
                    }
                    catch (Exception ex) 
                    { 
                        // After a load error, control continues to the fallback image.
                        BoolToThemeLabelConverter.Log($"[IconConverter #{_convertCallCount}] ✗ ERROR: {ex.Message}");
                    }
                }
            }
            else
            {
                BoolToThemeLabelConverter.Log($"[IconConverter #{_convertCallCount}] ✗ No path found for {iconFieldName}={iconValue}");
            }
            
            // Fallback: use generic icon
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // The fallback is resolved relative to the executable's folder.
            var fallbackPath = Path.Combine(baseDir, "data", "png", "《大佛顶首楞严经》.png");
            
            if (File.Exists(fallbackPath))
            {
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(fallbackPath, UriKind.Absolute);
                    // The fallback is decoded larger than a found icon: 28 pixels instead of 20.
                    bitmap.DecodePixelWidth = 28;
                    bitmap.DecodePixelHeight = 28;
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    
                    return bitmap;
                }
                catch { /* ignore fallback errors */ }
            }
        }
        else
        {
            // A value that is not an int, such as "12.0" or a number beyond int range, returns
            // null without the fallback.
            BoolToThemeLabelConverter.Log($"[IconConverter #{_convertCallCount}] ✗ Failed to parse '{iconFieldValue}' as int");
        }
        
        return null;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
