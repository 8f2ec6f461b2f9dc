using System;
using System.Globalization;
using MELSARIX.ExamApp.Mobile.Context.Enums;
using MELSARIX.ExamApp.Mobile.Context.Models;
using Xamarin.Forms;

namespace MELSARIX.ExamApp.Mobile.Converters
{
    /// <summary>
    /// True for an exam whose state is NotSynchronized; Invert swaps the result so one converter can drive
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

            return (exam.ExamStateID == (int)ExamState.NotSynchronized) ? !Invert : Invert;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
