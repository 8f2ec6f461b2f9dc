using System;
using System.Globalization;
using Xamarin.Forms;

namespace MELSARIX.ExamApp.Mobile.Converters
{
    /// <summary>
    /// Shows a duration in milliseconds as "mm:ss", or "h:mm:ss" from one hour on.
    /// </summary>
    public class MillisecondsToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Accepts the int, int? and double durations the view models hold; null shows nothing.
            if (!(value is int || value is double))
            {
                return string.Empty;
            }

            TimeSpan time = TimeSpan.FromMilliseconds(System.Convert.ToDouble(value));

            return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"mm\:ss");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
