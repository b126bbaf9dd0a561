/*
 * Shows a name for a point ID, read from a tab-separated point_mapping.txt in the application's
 * cache/json folder. The file is loaded lazily into a static dictionary on the first conversion. A
 * lock with a second null check keeps concurrent first calls from loading it twice. ReloadCache
 * clears the dictionary so the next conversion rereads the file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Data;

namespace DalsaLix.Converters
{
    public class PointIdToNameConverter : IValueConverter
    {
        private static Dictionary<int, string>? _pointCache;
        private static readonly object _lock = new object();

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value == null)
                return string.Empty;

            if (!int.TryParse(value.ToString(), out int pointId))
                return string.Empty;

            // Zero counts as no point and shows nothing, before the cache is touched.
            if (pointId == 0)
                return string.Empty;

            EnsureCacheLoaded();
            
            if (_pointCache != null && _pointCache.TryGetValue(pointId, out string? pointName))
            {
                return pointName ?? string.Empty;
            }

            // IDs absent from the file, and every ID when the file is missing or failed to load,
            // show as Unknown Point (n), for example Unknown Point (7).
            return $"Unknown Point ({pointId})";
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        private static void EnsureCacheLoaded()
        {
            if (_pointCache != null)
                return;

            lock (_lock)
            {
                if (_pointCache != null)
                    return;

                try
                {
                    var cachepath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache", "json", "point_mapping.txt");
                    if (File.Exists(cachepath))
                    {
                        _pointCache = new Dictionary<int, string>();
                        var lines = File.ReadAllLines(cachepath);
                        
                        foreach (var line in lines)
                        {
                            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("["))
                            {
                                continue;
                            }

                            // RemoveEmptyEntries collapses repeated tabs, so 5, two tabs, then
                            // Gold gives the parts 5 and Gold. Extra columns are ignored, and a
                            // later line with the same ID overwrites the earlier name.
                            var parts = line.Split('\t', StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length >= 2)
                            {
                                if (int.TryParse(parts[0].Trim(), out int pointId))
                                {
                                    _pointCache[pointId] = parts[1].Trim();
                                }
                            }
                        }
                        
                        Debug.WriteLine($"[PointCache] Loaded {_pointCache.Count} point types from {cachepath}");
                    }
                    else
                    {
                        Debug.WriteLine($"[PointCache] File not found at: cache/json/point_mapping.txt");
                        // An empty dictionary rather than null marks the cache as loaded, so a
                        // missing file is not checked again on each conversion until ReloadCache
                        // runs.
                        _pointCache = new Dictionary<int, string>();
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[PointCache] Error loading: {ex.Message}");
                    _pointCache = new Dictionary<int, string>();
                }
            }
        }

        public static void ReloadCache()
        {
            lock (_lock)
            {
                // This only clears the dictionary; the file is reread lazily by the next Convert
                // call.
                _pointCache = null;
            }
        }
    }
}
