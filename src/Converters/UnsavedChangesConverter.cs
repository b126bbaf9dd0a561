/*
 * Turns only a boxed true into an asterisk marker. False, null and any non-bool value become an
 * empty string, and there is no way back.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DalsaLix.Converters
{
    /// <summary>
    /// Converts boolean HasUnsavedChanges to "*" marker
    /// </summary>
    public class UnsavedChangesConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool hasChanges && hasChanges)
            {
                return "*";
            }
            return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The marker cannot be mapped back to a flag.
            throw new NotSupportedException();
        }
    }
}
