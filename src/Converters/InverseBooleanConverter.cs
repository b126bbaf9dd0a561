/*
 * Negates a bool in both directions so a binding can show the opposite of a flag. Any non-bool
 * value, null included, converts to true either way.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DalsaLix.Converters
{
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool b)
                return !b;
            return true;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool b)
                return !b;
            return true;
        }
    }
}
