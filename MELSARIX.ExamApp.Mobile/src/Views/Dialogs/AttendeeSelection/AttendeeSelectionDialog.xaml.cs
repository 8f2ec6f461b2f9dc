/*
 * Grid-based dialog code-behind that passes the attendee view model of a toggled checkbox to the
 * dialog view model's AttendeeSelectionChanged command.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MELSARIX.ExamApp.Mobile.Views.Dialogs.AttendeeSelection
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AttendeeSelectionDialog : Grid
    {
        public AttendeeSelectionDialog()
        {
            InitializeComponent();
        }

        private void OnAttendeeSelectionChanged(object sender, CheckedChangedEventArgs e)
        {
            // Events from anything but a CheckBox bound to an AttendeeSelectionViewModel are
            // dropped, so the command only receives attendee items.
            if (!(sender is CheckBox checkBox) || !(checkBox.BindingContext is AttendeeSelectionViewModel viewModel))
            {
                return;
            }

            (BindingContext as AttendeeSelectionDialogViewModel)?.AttendeeSelectionChanged.Execute(viewModel);
        }
    }
}
