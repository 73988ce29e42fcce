/*
 * WPF binding converter that collapses an element when its bound value is null, empty or
 * whitespace-only text and shows it otherwise; the parameter "Invert" swaps the two results, and
 * converting back throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RalsaVex.Desktop.Converters
{
    public sealed class NullToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any non-string object, even an empty collection or zero, counts as present.
            static bool IsNone(object? v)
                => v is null || (v is string text && string.IsNullOrWhiteSpace(text));

            var isNull = IsNone(value);
            if (parameter is string s && s == "Invert") isNull = !isNull;
            return isNull ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
