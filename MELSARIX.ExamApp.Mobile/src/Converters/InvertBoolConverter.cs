/*
 * Negates a bool for Xamarin.Forms bindings in both directions, so a true source shows as false
 * and a false target writes back true.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace MELSARIX.ExamApp.Mobile.Converters
{
    public class InvertBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or any other non-bool value gives false rather than an exception, and
            // ConvertBack does the same.
            if (!(value is bool))
            {
                return false;
            }
            var boolValue = (bool)value;
            return !boolValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is bool))
            {
                return false;
            }
            var boolValue = (bool)value;
            return !boolValue;
        }
    }
}
