/*
 * Formats a bound double as text with exactly one decimal place; null becomes an empty string and
 * any other value its own ToString text, while ConvertBack returns the value unchanged.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace ZenbeTro.Converters
{
    public class DoubleToOneDecimalStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double doubleValue)
            {
                // Rounds to one place using the thread's current culture rather than the culture
                // argument, so 2.46 gives "2.5".
                return doubleValue.ToString("0.0");
            }
            if (value == null)
                return "";
            return value.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
