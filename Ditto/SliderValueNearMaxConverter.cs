/*
 * Multi-binding converter that returns true when a slider value is within 1 of its maximum. It
 * returns false for fewer than two values or for non-double inputs. ConvertBack throws, so the
 * converter works in one direction only.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Ditto
{
    public class SliderValueNearMaxConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length >= 2)
            {
                if(values[0] is double)
                {
                    double value = (double)values[0];
                    if (values[1] is double)
                    {
                        double max = (double)values[1];
                        // Example: max 100 with value 99.5 gives true (99.5 > 99), while value 99
                        // gives false.
                        return value > max - 1;
                    }
                }
            }
            return false;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
