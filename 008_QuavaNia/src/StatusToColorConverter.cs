/*
 * Converts an integer status into a brush for WPF bindings: 0 gives green, -1 red, 1 orange and
 * anything else gray. Conversion works one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace QuavaNia
{
    public class StatusToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // value must be a boxed int; unboxing null or any other type throws before a colour is
            // chosen.
            switch ((int)value)
            {
                case 0:
                    return new SolidColorBrush(Colors.LimeGreen);
                case -1:
                    return new SolidColorBrush(Colors.Red);
                case 1:
                    return new SolidColorBrush(Colors.Orange);
                default:
                    return new SolidColorBrush(Colors.Gray);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting a brush back to a status is unsupported, so bindings must stay one-way.
            throw new NotImplementedException();
        }
    }
}
