/*
 * Turns an enum value into display text, one way only: each member whose bits are set in the value
 * adds its Description attribute text, or its own name if it has none, joined by " | ".
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;

namespace PrilaVio.Converter {
    public class GetEnumerationDescription : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            System.Enum _reflectionValue = value as System.Enum;
            string _returnValue = "";
            // The value must be an enum; anything else leaves _reflectionValue null and throws
            // here. A member equal to zero passes HasFlag for every value. Example: Read=1
            // described as "Can read", Write=2 undescribed, value 3 gives "Can read | Write".
            foreach (System.Enum _value in Enum.GetValues(_reflectionValue.GetType())) {
                if (_reflectionValue.HasFlag(_value)) {
                    DescriptionAttribute[] _descriptionAttribute = (DescriptionAttribute[]) _value.GetType().GetField(_value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
                    if (_returnValue.Length > 0) {
                        _returnValue += " | ";
                    }
                    if (_descriptionAttribute.Length > 0) {
                        _returnValue += _descriptionAttribute[0].Description;
                    } else {
                        _returnValue += _value.ToString();
                    }
                }
            }

            return _returnValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotImplementedException();
        }
    }
}
