using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace DalsaLix.Converters
{
    /// <summary>
    /// Converter formats game text with a leading color code (ex: ^FFFF97Jade -> Jade colored FFFF97)
    /// Found in Translate.bin: Stringf_ShowName, Variableform_ShowName, Technologyfo_ShowName columns
    /// </summary>
    public class ColoredTextConverter : IValueConverter
    {
        // Match pattern ^RRGGBB at the start, followed by the rest of the text
        // Matches: ^FFFF97Jade or ^000000Test or ^808080Normal gray
        private static readonly Regex ColorCodePattern = new Regex(
            @"^\^([0-9A-Fa-f]{6})(.*)$",
            RegexOptions.Compiled);

        /// <summary>
        /// Returns a Run with the color code removed, the plain text when there is no code, or null
        /// for null or empty input, so the binding target must accept any of these.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value == null)
                return null;

            string? text = value.ToString();
            if (string.IsNullOrEmpty(text))
                return null;

            // Check if text starts with color code
            var match = ColorCodePattern.Match(text);
            // The regex already requires six hex digits, so the catch branch is only a fallback.
            if (match.Success)
            {
                string hexColor = match.Groups[1].Value;
                // Everything after the six digits is kept, including further ^ sequences, which
                // are not parsed.
                string displayText = match.Groups[2].Value; // Text AFTER the color code
                try
                {
                    // Parse RGB hex
                    byte r = System.Convert.ToByte(hexColor.Substring(0, 2), 16);
                    byte g = System.Convert.ToByte(hexColor.Substring(2, 2), 16);
                    byte b = System.Convert.ToByte(hexColor.Substring(4, 2), 16);

                    Color color = Color.FromRgb(r, g, b);
                    
                    // Return colored run containing non-color text (the actual display text)
                    return new Run(displayText)
                    {
                        Foreground = new SolidColorBrush(color)
                    };
                }
                catch
                {
                    // If parsing fails, return plain text
                    return text;
                }
            }

            // No color code found, return plain text
            return text;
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
