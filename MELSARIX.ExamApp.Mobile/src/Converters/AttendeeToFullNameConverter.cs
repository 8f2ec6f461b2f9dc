/*
 * Binding converter that turns an Attendee into a display name, the upper-cased Name followed by
 * GivenName; converting back is not supported.
 */
using MELSARIX.ExamApp.Mobile.Context.Models;
using System;
using System.Globalization;
using Xamarin.Forms;

namespace MELSARIX.ExamApp.Mobile.Converters
{
    public class AttendeeToFullNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that is not an Attendee, including null, is returned unchanged.
            if (!(value is Attendee attendee))
            {
                return value;
            }

            // Given Name "smith" and GivenName "Jo", this gives "SMITH Jo"; a null Name formats as
            // empty, leaving a leading space.
            return string.Format("{0} {1}", attendee.Name?.ToUpper(), attendee.GivenName);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
