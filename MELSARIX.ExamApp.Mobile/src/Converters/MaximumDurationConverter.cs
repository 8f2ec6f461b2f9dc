using System;
using System.Globalization;
using Xamarin.Forms;

namespace MELSARIX.ExamApp.Mobile.Converters
{
    /// <summary>
    /// Turns a recording's duration in milliseconds into a slider's Maximum.
    /// </summary>
    public class MaximumDurationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A slider refuses a Maximum that is not above its Minimum of 0, so an unknown or
            // zero duration gets a range of 100, as the listening comprehension slider starts with.
            if (!(value is int duration) || duration <= 0)
            {
                return 100d;
            }

            return (double)duration;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
