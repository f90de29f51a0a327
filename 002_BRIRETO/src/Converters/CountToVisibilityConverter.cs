/*
 * Shows an element for a positive count (e.g. a list's Count) and collapses it for zero. With a
 * ConverterParameter the element shows only when the value equals that number, as the tab panels
 * bound to an index use it. One-way only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BRIRETO.Converters
{
    /// <summary>
    /// 개수 → Visibility 컨버터 (0보다 크면 Visible)
    /// </summary>
    public class CountToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var count = value is int i ? i : 0;
            if (parameter != null && int.TryParse(parameter.ToString(), out var expected))
            {
                return count == expected ? Visibility.Visible : Visibility.Collapsed;
            }

            return count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
