/*
 * Takes four bound doubles (start, current, minimum, maximum, in that order) and passes them to
 * ColoredSliderControl.ComputeSelectedWidth. A wrong count, any non-double, a NaN current, minimum
 * or maximum, or a maximum of zero yields 0.0.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using ZenbeTro.CustomControls;

namespace ZenbeTro.Converters
{
    public class ValueToWidthConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The type check rejects boxed ints and nulls as well, so a binding that supplies an
            // int yields 0.0.
            if (values.Length != 4 || AnyValueNotDouble(values))
            {
                return 0.0;
            }

            double startValue = (double)values[0];
            double currentValue = (double)values[1];
            double min = (double)values[2];
            double max = (double)values[3];

            // Use currentValue if startValue is NaN
            if (double.IsNaN(startValue))
            {
                // A NaN start falls back to the current value, so a start of NaN with a current of
                // 40 passes 40 for both.
                startValue = currentValue;
            }

            if (double.IsNaN(currentValue) || double.IsNaN(min) || double.IsNaN(max))
            {
                return 0.0;
            }

            // Prevent division by zero
            if (max == 0)
            {
                return 0.0;
            }

            return ColoredSliderControl.ComputeSelectedWidth(startValue, currentValue, min, max);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return [];
        }

        private static bool AnyValueNotDouble(object[] values)
        {
            foreach (var value in values)
            {
                if (!(value is double))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
