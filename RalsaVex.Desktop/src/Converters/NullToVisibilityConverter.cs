using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RalsaVex.Desktop.Converters;

/// <summary>
/// Maps null vs non-null to <see cref="Visibility.Visible"/> / <see cref="Visibility.Collapsed"/>.
/// Non-null => Visible, null => Collapsed. Use for showing content only when a reference exists.
/// </summary>
public sealed class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value == null ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// The mapping is one-way, so there is no reference to recreate from a Visibility.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
