/*
 * Maps a bool to Visibility in reverse for WPF bindings, so true collapses the element and false
 * shows it.
 */
using System;
using System.Windows.Data;
using System.Windows;
namespace RsnBimDownloadModels {
    public class InverseBooleanToVisibilityConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if(value is bool boolValue) {
                return boolValue ? Visibility.Collapsed : Visibility.Visible;
            }
            return Visibility.Visible; // Значение по умолчанию
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if(value is Visibility visibility) {
                // Both Hidden and Collapsed convert back to true, so only Collapsed survives a
                // round trip unchanged.
                return visibility != Visibility.Visible;
            }
            return false; // Значение по умолчанию
        }
    }
}
