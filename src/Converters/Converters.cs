/*
 * Supplies WPF binding converters that turn bound values into display text, booleans, visibility
 * and colour brushes. Each one looks only at its own value and parameter. Most are one-way and
 * throw NotSupportedException if a binding tries to write back.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace ValvoVio.Converters;

public sealed class NameOrDefaultConverter : IValueConverter
{
    /// <summary>
    /// Returns the bound string unless it is null, non-string or whitespace. In those cases it uses
    /// the ConverterParameter string, or an empty string when no string parameter is given.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string text && !string.IsNullOrWhiteSpace(text))
            return text;
        return parameter as string ?? "";
    }

    /// <summary>
    /// Writing back passes the value through unchanged, turning null into an empty string.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value ?? "";
}

public sealed class BoolToChevronConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true counts. False, null and non-bool values all give the second glyph.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? "▾" : "▸";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public sealed class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Null and non-bool values convert to true, since only a boxed true is negated to false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => !(value is true);

    /// <summary>
    /// Back-conversion yields true only for a bool false. Null or a non-bool gives false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool flag && !flag;
}

public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Collapses on true and shows the element for false, null or any non-bool.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Visible when the bound value is null. Set ConverterParameter to "invert" to flip this.</summary>
public sealed class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var isNull = value is null;
        // Any parameter other than "invert", compared ignoring case, keeps the default meaning.
        var invert = string.Equals(parameter as string, "invert", StringComparison.OrdinalIgnoreCase);
        var visible = invert ? !isNull : isNull;
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Converts a "#RRGGBB" hex string into a SolidColorBrush (used for thema tag colour dots).</summary>
public sealed class HexToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string hex && !string.IsNullOrWhiteSpace(hex))
        {
            // TrimStart drops any number of leading # characters. For example, "#1A2B3C" splits
            // into 1A, 2B and 3C, which become bytes 26, 43 and 60. Three-digit, eight-digit or
            // malformed strings fall through.
            var trimmed = hex.TrimStart('#');
            if (trimmed.Length == 6
                && byte.TryParse(trimmed.Substring(0, 2), NumberStyles.HexNumber, culture, out var r)
                && byte.TryParse(trimmed.Substring(2, 2), NumberStyles.HexNumber, culture, out var g)
                && byte.TryParse(trimmed.Substring(4, 2), NumberStyles.HexNumber, culture, out var b))
            {
                return new SolidColorBrush(Color.FromRgb(r, g, b));
            }
        }
        // Returning UnsetValue makes WPF use the binding's fallback or the property default
        // instead of a null brush.
        return DependencyProperty.UnsetValue;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
