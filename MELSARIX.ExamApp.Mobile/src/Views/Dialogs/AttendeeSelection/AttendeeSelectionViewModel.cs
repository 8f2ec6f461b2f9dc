/*
 * Bindable wrapper that pairs an Attendee with IsSelected and IsEnabled flags. SetProperty raises
 * a change notification only when a value actually changes, so bound views and the dialog's
 * selection limit see each update.
 */
using MELSARIX.ExamApp.Mobile.Context.Models;
using Prism.Mvvm;

namespace MELSARIX.ExamApp.Mobile.Views.Dialogs.AttendeeSelection
{
    public class AttendeeSelectionViewModel : BindableBase
    {
        private bool isSelected;
        private bool isEnabled;
        public Attendee Attendee { get; set; }
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                SetProperty(ref isSelected, value);
            }
        }
        public bool IsEnabled
        {
            get => isEnabled;
            set
            {
                SetProperty(ref isEnabled, value);
            }
        }
    }
}
