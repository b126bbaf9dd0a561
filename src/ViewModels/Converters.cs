/*
 * WPF value converters used by bindings. Three of them map a dark-theme bool to a label, a menu
 * text or an icon, with a fixed fallback for non-bool input. SafeTextConverter flattens text to
 * one line. ValidationConverter parses numeric edits and returns Binding.DoNothing for unparseable
 * text, so the source keeps its old value. BoolToThemeLabelConverter also hosts the static Log
 * helper that IconPathConverter writes its diagnostics through.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media;

namespace DalsaLix.ViewModels;

public class BoolToThemeLabelConverter : IValueConverter
{
    /// <summary>
    /// Stays empty until the first Log call resolves it to icon_debug.log beside the executable.
    /// </summary>
    private static string _logFile = "";

    public static void Log(string message)
    {
        try
        {
            if (string.IsNullOrEmpty(_logFile))
                _logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon_debug.log");

            // Each call opens, appends and closes the file. The timestamp has only the time of
            // day, and any failure is swallowed so logging cannot break a conversion.
            File.AppendAllText(_logFile, $"{DateTime.Now:HH:mm:ss.fff} {message}\n");
            Debug.WriteLine(message);
        }
        catch
        {
            // Logging is best-effort only.
        }
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Anything that is not a bool, such as null or an unset binding value, gets the generic
        // "Theme" text.
        if (value is bool isDark)
            return isDark ? "🌙 Dark" : "☀\uFE0F Light";
        return "Theme";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public class BoolToThemeMenuConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The menu text names the opposite of the current theme.
        if (value is bool isDark)
            return isDark ? "☀\uFE0F Switch to Light Theme" : "🌙 Switch to Dark Theme";
        return "Switch Theme";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public class BoolToThemeIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool isDark)
            return isDark ? "☀\uFE0F" : "🌙";
        return "🎨";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public class SafeTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value == null)
            return string.Empty;

        var text = value.ToString() ?? string.Empty;
        // Carriage returns are removed before newlines become spaces, so "a\r\nb" turns into "a b"
        // with one space, not two.
        text = text.Replace("\0", "");
        text = text.Replace("\r", "");
        text = text.Replace("\n", " ");
        text = text.Replace("\t", " ");
        return text;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Edited text is passed back as is, without the cleanup applied in Convert.
        return value;
    }
}

public class ValidationConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Shown in the binding's culture, the one ConvertBack parses with
        return System.Convert.ToString(value, culture) ?? string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null value becomes empty text and takes the cleared-box path: string targets get an
        // empty string, nullable targets get null, and a non-nullable number keeps its value
        // through Binding.DoNothing.
        var text = value?.ToString() ?? string.Empty;

        // A cleared box clears a nullable number
        if (string.IsNullOrWhiteSpace(text))
            return targetType == typeof(string) ? string.Empty : Nullable.GetUnderlyingType(targetType) != null ? null! : Binding.DoNothing;

        try
        {
            if (targetType == typeof(int) || targetType == typeof(int?))
            {
                // Integer parsing allows only a sign and surrounding whitespace, so "1,000" fails
                // and the source is left unchanged.
                if (int.TryParse(text, out int intValue))
                    return intValue;
                // Binding.DoNothing leaves the source property untouched instead of raising a
                // conversion error.
                return Binding.DoNothing;
            }

            if (targetType == typeof(float) || targetType == typeof(float?))
            {
                // NumberStyles.Float accepts a decimal point and an exponent, but no group
                // separators. "1e3" gives 1000, and in a culture with a comma decimal, "1,5" gives
                // 1.5.
                if (float.TryParse(text, NumberStyles.Float, culture, out float floatValue))
                    return floatValue;
                return Binding.DoNothing;
            }

            if (targetType == typeof(double) || targetType == typeof(double?))
            {
                if (double.TryParse(text, NumberStyles.Float, culture, out double doubleValue))
                    return doubleValue;
                return Binding.DoNothing;
            }

            if (targetType == typeof(long) || targetType == typeof(long?))
            {
                if (long.TryParse(text, out long longValue))
                    return longValue;
                return Binding.DoNothing;
            }

            // Targets of any other type receive the raw text.
            return text;
        }
        catch
        {
            return Binding.DoNothing;
        }
    }
}

public class ValidationBorderBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Ignores the value and creates a new transparent brush on every call.
        return new SolidColorBrush(Colors.Transparent);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
