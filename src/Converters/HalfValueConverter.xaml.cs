/*
 * Halves a bound double or int and always returns a double; any other input type, including null,
 * throws, and ConvertBack returns its input unchanged.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace ZenbeTro.Converters
{
    public class HalfValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double doubleValue)
            {
                return doubleValue / 2.0;
            }

            if (value is int intValue)
            {
                // Dividing by 2.0 yields a double, so an odd int such as 5 gives 2.5 rather than
                // 2.
                return (double)intValue / 2.0;
            }

            // Boxed floats, longs and decimals also land here.
            throw new ArgumentException("Value must be of type double or int.");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
