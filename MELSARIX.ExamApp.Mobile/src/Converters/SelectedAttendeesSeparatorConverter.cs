/*
 * Builds a one-line attendee summary for a binding: a localized label, then each attendee as
 * upper-cased name and given name, or a localized no-attendees text for an empty list. Any input
 * other than a List<Attendee> throws, null included because the is test fails for it, and
 * converting back is not supported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using MELSARIX.ExamApp.Mobile.Context.Models;
using MELSARIX.ExamApp.Mobile.Resources.Localization;
using Xamarin.Forms;

namespace MELSARIX.ExamApp.Mobile.Converters
{
    public class SelectedAttendeesSeparatorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is List<Attendee>))
            {
                throw new ArgumentException("Parameter value has to be of type List.");
            }
            
            var attendees = value as List<Attendee>;
            
            var isAttendeesChecked = attendees.Any();

            if (isAttendeesChecked)
            {
                var builder = new StringBuilder();
                builder.Append(AppResources.Attendees + ": ");

                foreach (var attendee in attendees)
                {
                    // ToUpper uses the current culture and applies only to the family name, so the
                    // given name keeps its casing.
                    var name = attendee.Name.ToUpper();
                    var firstname = attendee.GivenName;
                    builder.Append(name + " " + firstname);
                    
                    // Comparing the attendee's position with Count - 1 puts ", " between entries,
                    // so two attendees give "label: NAME1 Given1, NAME2 Given2".
                    if (attendees.IndexOf(attendee) < attendees.Count - 1)
                    {
                        builder.Append(", ");
                    }
                }

                return builder.ToString();
            }

            return AppResources.NoAttendeesSelected;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    
}
