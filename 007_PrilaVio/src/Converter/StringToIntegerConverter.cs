/*
 * Shows zero as an empty field and reads typed text back as an integer.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;

namespace PrilaVio.Converter {
    public class StringToIntegerConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            int? _value = value as int?;

            // Values that are not an int pass through unchanged.
            return _value == 0 ? null : value;
        }

        /// <summary>
        /// Joins every run of digits and drops all else: "12 ab 34" gives 1234, "-5" gives 5. No
        /// digits, or a number too large for int, makes TryParse fail and returns 0.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            int result = 0;
            if (value != null && value.GetType() == typeof(string)) {
                Regex _regex = new Regex(@"\d+");
                MatchCollection _matchCollection = _regex.Matches(value as string);
                string _valueOnlyNumbers = "";
                foreach (Match _match in _matchCollection) {
                    if (_match.Length > 0) {
                        _valueOnlyNumbers += _match.Value.Trim();
                    }
                }

                int.TryParse(_valueOnlyNumbers, out result);
            }

            return result;
        }
    }
}
