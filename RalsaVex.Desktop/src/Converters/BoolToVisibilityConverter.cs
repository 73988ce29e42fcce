using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RalsaVex.Desktop.Converters;

/// <summary>
/// Maps a <see cref="bool"/> to <see cref="Visibility.Visible"/> (true) / <see cref="Visibility.Collapsed"/> (false).
/// </summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b && b ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Visibility v && v == Visibility.Visible;
}
