using System;
using System.Globalization;
using Xamarin.Forms;

namespace MELSARIX.ExamApp.Mobile.Converters
{
    /// <summary>
    /// Shows a date and time as "dd.MM.yyyy HH:mm", or only its date or time part when the
    /// parameter is a <see cref="DateTimeFormat"/>.
    /// </summary>
    public class DateTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null DateTime? (e.g. an exam not synchronized yet) shows nothing.
            if (!(value is DateTime dateTime))
            {
                return string.Empty;
            }

            switch (parameter)
            {
                case DateTimeFormat.DateOnly:
                    return dateTime.ToString("dd.MM.yyyy");
                case DateTimeFormat.TimeOnly:
                    return dateTime.ToString("HH:mm");
                default:
                    return dateTime.ToString("dd.MM.yyyy HH:mm");
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
