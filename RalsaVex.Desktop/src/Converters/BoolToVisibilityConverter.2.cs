/*
 * WPF binding converter that maps only a boxed true to Visible and anything else, including null,
 * to Collapsed; the string parameter "Invert" flips the outcome, and ConvertBack returns true only
 * for Visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RalsaVex.Desktop.Converters
{
    public sealed class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool b = value is true;
            // Inverting happens after the bool test, so with "Invert" a null value ends up
            // Visible.
            if (parameter is string s && s == "Invert") b = !b;
            return b ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value is Visibility v && v == Visibility.Visible;
    }
}
