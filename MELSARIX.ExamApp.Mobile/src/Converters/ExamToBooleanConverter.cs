using System;
using System.Globalization;
using MELSARIX.ExamApp.Mobile.Context.Enums;
using MELSARIX.ExamApp.Mobile.Context.Models;
using Xamarin.Forms;

namespace MELSARIX.ExamApp.Mobile.Converters
{
    /// <summary>
    /// True for an exam that can be opened: one not finished yet, or a finished one while its
    /// AccessUntil (the access the server grants after the exam) has not passed.
    /// </summary>
    public class ExamToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is Exam exam))
            {
                return false;
            }

            return exam.ExamStateID < (int)ExamState.Finished || exam.AccessUntil > DateTime.Now;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
