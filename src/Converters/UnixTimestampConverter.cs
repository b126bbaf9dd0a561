/*
 * Converts between Unix-second values and local DateTime values for WPF bindings. Convert accepts
 * an int, a long or a numeric string, and turns zero, negative, unrecognized or out-of-range input
 * into null. ConvertBack turns a DateTime back into whole seconds as an int.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DalsaLix.Converters
{
    /// <summary>
    /// Converts Unix timestamps (int/long seconds) to DateTime and back for WPF.
    /// </summary>
    public class UnixTimestampConverter : IValueConverter
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return null;
            try
            {
                long unixTime = 0;
                if (value is int iVal) unixTime = iVal;
                else if (value is long lVal) unixTime = lVal;
                else if (value is string sVal && long.TryParse(sVal, out long parsed)) unixTime = parsed;
                else return null;

                // Zero and negative values mean "no date", so they show empty instead of the epoch
                // itself.
                if (unixTime <= 0) return null;

                // For example, 86400 becomes one day after the epoch in UTC, then shifts to the
                // machine's local zone.
                DateTime dt = UnixEpoch.AddSeconds(unixTime);
                return dt.ToLocalTime();
            }
            catch { return null; }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return 0;
            try
            {
                if (value is DateTime dt)
                {
                    // Local and Unspecified kinds are both converted as if they were local time.
                    DateTime utc = dt.Kind == DateTimeKind.Utc ? dt : dt.ToUniversalTime();
                    // The cast drops fractional seconds. Dates before the epoch give a negative
                    // count.
                    long unixTime = (long)(utc - UnixEpoch).TotalSeconds;
                    // A date past 2038 does not fit the int field, so the stored value is kept.
                    return unixTime > int.MaxValue ? Binding.DoNothing : (int)unixTime;
                }
                // Any non-DateTime input, including a string, writes back 0.
                return 0;
            }
            catch { return 0; }
        }
    }
}
