/*
 * Decides whether a control is shown by checking whether a name or text appears in that control's
 * list of valid entries. The first value is the control to show or hide; the second is a control,
 * whose Name is used, or any other object, whose ToString is used. The list comes from
 * ValidEntries, failing that from Tag. A parameter containing INVERTED swaps every result.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using PrilaVio.AttachedProperties;

namespace PrilaVio.Converter {
    public class ListContainsStringToVisibilityConverter : IMultiValueConverter {
        /// <summary>
        /// Overwritten on each Convert call and used only within it.
        /// </summary>
        private FrameworkElement _controlToBeChanged;
        private FrameworkElement _triggeringControl;
        private string _value;
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
            bool _supportInverse = parameter != null && ((string)parameter).Contains("INVERTED");
            // Fewer than two values, or a null one, count as no match.
            if (values == null || values.Length < 2 || values[0] == null || values[1] == null) {
                return _supportInverse ? Visibility.Visible : Visibility.Collapsed;
            }
            _controlToBeChanged = values[0] as FrameworkElement;
            _triggeringControl = values[1] as FrameworkElement;
            if (_triggeringControl == null) { //We got Text as String
                _value = values[1].ToString();
            }
            else {
                _value = _triggeringControl.Name;
            }
            if (string.IsNullOrWhiteSpace(_value)) {
                return _supportInverse ? Visibility.Visible : Visibility.Collapsed;
            }
            // Splits on spaces and needs an exact, case-sensitive match: ValidEntries "btnSave
            // btnOpen" with a triggering control named btnOpen gives Visible, or Collapsed with
            // INVERTED.
            if (_controlToBeChanged.GetValue(ElementProperties.ValidEntriesProperty) != null && !string.IsNullOrWhiteSpace((string)_controlToBeChanged.GetValue(ElementProperties.ValidEntriesProperty)) && !string.IsNullOrWhiteSpace(_value) && Array.FindIndex((((string)_controlToBeChanged.GetValue(ElementProperties.ValidEntriesProperty)).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)), _compareValue => _compareValue == _value) >= 0) {
                return _supportInverse ? Visibility.Collapsed : Visibility.Visible;
            } 
            // Tag is cast to string, so when set it must hold a string.
            if (_controlToBeChanged.Tag != null && !string.IsNullOrWhiteSpace((string)_controlToBeChanged.Tag) && !string.IsNullOrWhiteSpace(_value) && Array.FindIndex((((string)_controlToBeChanged.Tag).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)), _compareValue => _compareValue == _value) >= 0) {
                return _supportInverse ? Visibility.Collapsed : Visibility.Visible;
            } 

            return _supportInverse ? Visibility.Visible : Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) {
            throw new NotImplementedException();
        }
    }
}
