/*
 * Turns an oral exam file name into display text by deleting its zip extension. Values that are
 * not strings pass through unchanged, and converting back throws.
 */
using System;
using System.Globalization;
using MELSARIX.ExamApp.Mobile.Context.Models;
using Xamarin.Forms;

namespace MELSARIX.ExamApp.Mobile.Converters
{
    public class OralExamFileNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var fileName = value as string;

            if (fileName != null)
            {
                // Only ".zip" and ".Zip" match, wherever they occur: "exam_01.zip" becomes
                // "exam_01", while ".ZIP" stays.
                return fileName.Replace(".zip", string.Empty).Replace(".Zip", string.Empty); 
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
