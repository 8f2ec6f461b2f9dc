/*
 * A modal view model that either adds an attendee to an exam or edits an existing one. Initialize
 * reads "examId" and an optional "selectedAttendee" from the navigation parameters. When an
 * attendee is passed, the title changes to Edit, the fields are prefilled and IsAttendeeSelected
 * becomes true. Each setter of Name, GivenName and DateOfBirth re-evaluates the add and update
 * commands, which share one guard. Both commands store through the repository, then close the
 * modal and pass the repository's bool result back to the page underneath.
 */
using MELSARIX.ExamApp.Mobile.Context.Enums;
using MELSARIX.ExamApp.Mobile.Context.Models;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Attendees;
using MELSARIX.ExamApp.Mobile.Resources.Localization;
using Prism.Commands;
using Prism.Navigation;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace MELSARIX.ExamApp.Mobile.Views.Modals.CreateAttendee
{
    public class CreateAttendeeModalPageViewModel : ViewModelBase
    {
        /// <summary>
        /// The same service is also passed to the base constructor; this copy is the one used to
        /// close the modal.
        /// </summary>
        private readonly INavigationService navigationService;
        private readonly IAttendeeRepository attendeeRepository;

        /// <summary>
        /// Null in add mode. In edit mode it is the caller's object, and OnUpdateAttendee_Execute
        /// modifies it in place.
        /// </summary>
        private Attendee selectedAttendee;

        /// <summary>
        /// Used only when building a new attendee in OnAddAttendee_Execute.
        /// </summary>
        private string examId;

        public CreateAttendeeModalPageViewModel(ILogger logger,
                                                INavigationService navigationService,
                                                IAttendeeRepository attendeeRepository)
            : base(logger, navigationService)
        {
            this.navigationService = navigationService;
            this.attendeeRepository = attendeeRepository;

            OnCloseModal = new DelegateCommand(async () => await OnCloseModal_Execute());
            OnAddAttendee = new DelegateCommand(async () => await OnAddAttendee_Execute(), OnSubmitAttendee_CanExecute);
            OnUpdateAttendee = new DelegateCommand(async () => await OnUpdateAttendee_Execute(), OnSubmitAttendee_CanExecute);
        }

        public override void Initialize(INavigationParameters parameters)
        {
            Title = AppResources.Add;
            examId = parameters.GetValue<string>("examId");

            selectedAttendee = parameters.GetValue<Attendee>("selectedAttendee");
            if(selectedAttendee != null)
            {
                // IsAttendeeSelected is computed from selectedAttendee and has no backing field,
                // so it needs an explicit notification after the field is set.
                RaisePropertyChanged(nameof(IsAttendeeSelected));
                Title = AppResources.Edit;
                // Assigning through the setters also refreshes both commands, so edit mode opens
                // enabled when the stored name and given name are non-empty.
                Name = selectedAttendee.Name;
                GivenName = selectedAttendee.GivenName;
                DateOfBirth = selectedAttendee.DateOfBirth;
            }
        }

        #region -- Public properties --

        public string Name
        {
            get => name;
            set
            {
                SetProperty(ref name, value);
                // Every keystroke re-evaluates OnSubmitAttendee_CanExecute for both buttons.
                OnAddAttendee.RaiseCanExecuteChanged();
                OnUpdateAttendee.RaiseCanExecuteChanged();
            }
        }
        private string name;

        public string GivenName
        {
            get => givenName;
            set
            {
                SetProperty(ref givenName, value);
                OnAddAttendee.RaiseCanExecuteChanged();
                OnUpdateAttendee.RaiseCanExecuteChanged();
            }
        }
        private string givenName;

        public DateTime DateOfBirth
        {
            get => dateOfBirth;
            set
            {
                SetProperty(ref dateOfBirth, value);
                OnAddAttendee.RaiseCanExecuteChanged();
                OnUpdateAttendee.RaiseCanExecuteChanged();
            }
        }
        /// <summary>
        /// Start value shown in add mode; Initialize overwrites it in edit mode.
        /// </summary>
        private DateTime dateOfBirth = new DateTime(2000, 1, 1);
        
        public bool IsAttendeeSelected
        {
            get => selectedAttendee != null;
        }

        public DelegateCommand OnCloseModal { get; set; }
        public DelegateCommand OnAddAttendee { get; set; }
        public DelegateCommand OnUpdateAttendee { get; set; }

        #endregion

        #region -- private functions --

        private async Task OnCloseModal_Execute()
        {
            await navigationService.GoBackAsync(useModalNavigation: true, animated: true);
        }

        /// <summary>
        /// A new attendee is created as PresenceState.Present and linked to examId.
        /// </summary>
        private async Task OnAddAttendee_Execute()
        {
            // Add new attendee to the selected exam
            var newAttendee = new Attendee
            {
                Name = Name,
                GivenName = GivenName,
                DateOfBirth = DateOfBirth,
                ExamID = examId,
                PresenceStateID = (int)PresenceState.Present
            };
            bool hasAttendeesChanged = await attendeeRepository.AddAttendee(newAttendee);

            // Navigation parameters to transfer to the next page
            var navigationParameters = new NavigationParameters();
            navigationParameters.Add("haveAttendeesChanged", hasAttendeesChanged);
            // Only the add path sends this second key; the update path sends just
            // "haveAttendeesChanged".
            navigationParameters.Add("hasAttendeeBeenAdded", hasAttendeesChanged);

            // Closes the modal and hands the parameters to the page it returns to.
            await navigationService.GoBackAsync(navigationParameters, useModalNavigation: true, animated: true);
        }

        private async Task OnUpdateAttendee_Execute()
        {
            // The caller's object is changed before the repository call, so it keeps the edits
            // even if UpdateAttendee returns false.
            selectedAttendee.Name = Name;
            selectedAttendee.GivenName = GivenName;
            selectedAttendee.DateOfBirth = DateOfBirth;
            bool hasAttendeesChanged = await attendeeRepository.UpdateAttendee(selectedAttendee);

            // Navigation parameters to transfer to the next page
            var navigationParameters = new NavigationParameters();
            navigationParameters.Add("haveAttendeesChanged", hasAttendeesChanged);

            await navigationService.GoBackAsync(navigationParameters, useModalNavigation: true, animated: true);
        }

        private bool OnSubmitAttendee_CanExecute()
        {
            // DateOfBirth is not checked. Whitespace counts as filled: Name " " passes, because
            // IsNullOrEmpty rejects only null and "".
            return !String.IsNullOrEmpty(Name) && !String.IsNullOrEmpty(GivenName);
        }

        #endregion
    }
}
