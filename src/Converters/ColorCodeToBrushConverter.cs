using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;
using System.Windows.Media;

namespace DalsaLix.Converters
{
    /// <summary>
    /// Converter parses color codes from game text (^RRGGBB format -> SolidColorBrush RGB)
    /// Example: "^000000Ở Hà Bắc" -> Black color brush
    /// </summary>
    public class ColorCodeToBrushConverter : IValueConverter
    {
        // Match pattern ^RRGGBB at start of string
        // Captures the RGB portion for color mapping
        private static readonly Regex ColorCodePattern = new Regex(
            @"^\^([0-9A-Fa-f]{6})(.*)$", 
            RegexOptions.Compiled);

        /// <summary>
        /// Always returns a brush and never null, falling back to black for null, empty or uncoded
        /// text.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value == null)
                return System.Windows.Media.Brushes.Black;

            string? text = value.ToString();
            if (string.IsNullOrEmpty(text))
                return System.Windows.Media.Brushes.Black;

            // Check if text starts with color code
            var match = ColorCodePattern.Match(text);
            // Only a leading code counts. Codes later in the text have no effect on the brush.
            if (match.Success)
            {
                string hexColor = match.Groups[1].Value;
                try
                {
                    // Parse RGB hex (captured group 1 holds the six RGB digits)
                    byte r = System.Convert.ToByte(hexColor.Substring(0, 2), 16);
                    byte g = System.Convert.ToByte(hexColor.Substring(2, 2), 16);
                    byte b = System.Convert.ToByte(hexColor.Substring(4, 2), 16);

                    System.Windows.Media.Color color = System.Windows.Media.Color.FromRgb(r, g, b);

                    // A new brush is made on every call and it is not frozen.
                    return new System.Windows.Media.SolidColorBrush(color);
                }
                catch
                {
                    // If parsing fails, return default black
                    return System.Windows.Media.Brushes.Black;
                }
            }

            // No color code found, return default black
            return System.Windows.Media.Brushes.Black;
        }

        /// <summary>
        /// One-way converter; two-way bindings will throw.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
