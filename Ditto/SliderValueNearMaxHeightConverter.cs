/*
 * Multi-binding converter that returns true only when a slider value is within 1 of its maximum
 * and the third binding, a height, is exactly 14. It returns false for fewer than three values or
 * for non-double inputs. ConvertBack throws, so the converter works in one direction only.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Ditto
{
    public class SliderValueNearMaxHeightConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length >= 3)
            {
                if (values[0] is double)
                {
                    double value = (double)values[0];
                    if (values[1] is double)
                    {
                        double max = (double)values[1];
                        if (values[2] is double)
                        {
                            double height = (double)values[2];
                            // Example: value 99.5, max 100 and height 14 gives true. A height of
                            // 14.5 gives false because the height must equal 14 exactly.
                            return value > max - 1 && height == 14;
                        }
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
