/*
 * Chooses whether a value is shown as a date or a time.
 */
namespace MELSARIX.ExamApp.Mobile.Converters
{
    public enum DateTimeFormat
    {
        DateOnly,
        TimeOnly
    }
}
