/*
 * Backs a Prism dialog for choosing attendees: OnDialogOpened loads the selection items passed
 * under "availableAttendees", the selection-changed command caps the number of selected items at
 * four, and the dialog then closes with or without a result. Confirm sends the AvailableAttendees
 * list back under "updatedAttendeeSelection", while cancel closes with null parameters, so the
 * caller has to check for null to tell the two apart.
 */
using Microsoft.Extensions.Logging;
using MELSARIX.ExamApp.Mobile.Context.Models;
using MELSARIX.ExamApp.Mobile.PlatformServices;
using MELSARIX.ExamApp.Mobile.Resources.Localization;
using Prism;
using Prism.Commands;
using Prism.Common;
using Prism.Navigation;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace MELSARIX.ExamApp.Mobile.Views.Dialogs.AttendeeSelection
{
    public class AttendeeSelectionDialogViewModel : ViewModelBase, IDialogAware
    {
        #region Fields

        private List<AttendeeSelectionViewModel> availableAttendees;
        private readonly IToastMessage toastMessage;

        #endregion

        /// <inheritdoc />
        public AttendeeSelectionDialogViewModel(ILogger logger, INavigationService navigationService,
            IToastMessage toastMessage)
            : base(logger, navigationService)
        {
            this.toastMessage = toastMessage;

            ConfirmCommand = new DelegateCommand(ConfirmCommand_Execute);
            CancelCommand = new DelegateCommand(CancelCommand_Execute);
            // The handler takes the item whose IsSelected was just toggled, but its limit check
            // counts selections across the whole AvailableAttendees list, not only this item.
            AttendeeSelectionChanged = new DelegateCommand<AttendeeSelectionViewModel>(selectedAttendee =>
                AttendeeSelectionChanged_Execute(selectedAttendee));
        }

        #region Properties

        /// <inheritdoc />
        public event Action<IDialogParameters> RequestClose;

        public DelegateCommand ConfirmCommand { get; set; }

        public DelegateCommand CancelCommand { get; set; }

        public ICommand AttendeeSelectionChanged { get; set; }

        public List<AttendeeSelectionViewModel> AvailableAttendees
        {
            get => availableAttendees;
            set
            {
                SetProperty(ref availableAttendees, value);
            }
        }

        #endregion

        #region Methods
        /// <inheritdoc />
        public bool CanCloseDialog()
        {
            return true;
        }

        /// <inheritdoc />
        public void OnDialogClosed()
        {
        }

        /// <inheritdoc />
        public void OnDialogOpened(IDialogParameters parameters)
        {
            AvailableAttendees = parameters.GetValue<List<AttendeeSelectionViewModel>>("availableAttendees");
        }

        private void ConfirmCommand_Execute()
        {
            DialogParameters dialogParameters = new DialogParameters();
            dialogParameters.Add("updatedAttendeeSelection", AvailableAttendees);

            RequestClose?.Invoke(dialogParameters);
        }

        private void CancelCommand_Execute()
        {
            RequestClose?.Invoke(null);
        }

        private void AttendeeSelectionChanged_Execute(AttendeeSelectionViewModel selectedAttendee)
        {
            // Runs after a toggle: with four items already selected, selecting a fifth makes the
            // count 5, which exceeds 4, so that item is deselected again, while a count of exactly
            // 4 is allowed.
            if (AvailableAttendees.Count(a => a.IsSelected) > 4)
            {
                // The item to undo is found by AttendeeID in AvailableAttendees, so the first list
                // entry with that ID is the one reset.
                AvailableAttendees.FirstOrDefault(a => a.Attendee.AttendeeID == selectedAttendee.Attendee.AttendeeID).IsSelected = false;
                toastMessage.Show(AppResources.MaximumOfFourAttendeesSelectable);
            }
        }
        #endregion
    }
}
