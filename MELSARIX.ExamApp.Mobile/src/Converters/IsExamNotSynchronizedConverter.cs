using System;
using System.Globalization;
using MELSARIX.ExamApp.Mobile.Context.Models;
using Xamarin.Forms;

namespace MELSARIX.ExamApp.Mobile.Converters
{
    /// <summary>
    /// True for an exam whose ExamStateID is 6; Invert swaps the result so one converter can drive
    /// both show and hide bindings.
    /// </summary>
    public class IsExamNotSynchronizedConverter : IValueConverter
    {
        public bool Invert { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var exam = value as Exam;

            // mandatory protection against null
            if (exam == null) return false;

            return (exam.ExamStateID == 6) ? !Invert : Invert;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
