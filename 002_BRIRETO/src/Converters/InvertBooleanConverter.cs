/*
 * Turns true into false and false into true, both ways; a value that is not a bool gives true.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BRIRETO.Converters
{
    /// <summary>
    /// bool 반전 컨버터
    /// </summary>
    public class InvertBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool b && b);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool b && b);
        }
    }
}
