/*
 * Binds a group of radio buttons to one enum property: a button is checked when the property's
 * value has the name given as ConverterParameter, and checking it sets the property to that
 * member. Unchecking sets nothing.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BRIRETO.Converters
{
    /// <summary>
    /// enum ↔ RadioButton 체크 상태 컨버터
    /// </summary>
    public class FilterEnumConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null && parameter != null && value.ToString() == parameter.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool isChecked && isChecked && parameter != null)
            {
                return Enum.Parse(targetType, parameter.ToString()!);
            }

            return Binding.DoNothing;
        }
    }
}
