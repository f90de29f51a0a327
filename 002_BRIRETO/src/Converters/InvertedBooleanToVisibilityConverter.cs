/*
 * The reverse of BooleanToVisibilityConverter: true collapses the element, anything else shows it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BRIRETO.Converters
{
    /// <summary>
    /// bool 반전 → Visibility 컨버터 (true = Collapsed)
    /// </summary>
    public class InvertedBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool b && b ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is Visibility visibility && visibility == Visibility.Visible);
        }
    }
}
