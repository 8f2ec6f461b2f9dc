/*
 * Pairs an attendee with a bindable presence flag that starts from the attendee's presence state
 * and notifies bound views when changed.
 */
using MELSARIX.ExamApp.Mobile.Context.Enums;
using MELSARIX.ExamApp.Mobile.Context.Models;
using Prism.Mvvm;

namespace MELSARIX.ExamApp.Mobile.Views.SelectedExam.TabPages.ExamDetails
{
    public class AttendeePresenceViewModel : BindableBase
    {
        private bool isPresent;

        public AttendeePresenceViewModel(){}
        
        public AttendeePresenceViewModel(Attendee attendee)
        {
            Attendee = attendee;
            // Anything but no-show counts as present; a null attendee compares unequal too, so it
            // starts present.
            IsPresent = Attendee?.PresenceStateID != (int)PresenceState.NoShow;
        }

        public bool IsPresent
        {
            get => isPresent;
            set
            {
                // Prism raises PropertyChanged only when the value actually changes.
                SetProperty(ref isPresent, value);
            }
        }
        
        public Attendee Attendee { get; set; }
    }
}
