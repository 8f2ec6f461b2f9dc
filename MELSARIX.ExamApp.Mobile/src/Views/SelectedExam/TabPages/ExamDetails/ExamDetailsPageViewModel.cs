/*
 * Backs the details tab of a selected exam. It reads the exam from the navigation parameters,
 * builds one presence row per attendee and keeps a running count of the present ones. Initialize
 * sets access, read-only state and the complete button from the exam's state and access date.
 * OnNavigatedTo reloads the exam and its rows when the attendee modal reports changes. Commands
 * mark attendees present or absent through the attendee repository, open the attendee modal for
 * adding or editing, and publish finish, resync or share events for other listeners. Taps on the
 * location or the emergency number hand off to the platform maps app or phone dialer, with
 * fallbacks on failure.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Extensions.Logging;
using MELSARIX.ExamApp.Mobile.Context.Enums;
using MELSARIX.ExamApp.Mobile.Context.Models;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Attendees;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Exams;
using MELSARIX.ExamApp.Mobile.Events;
using MELSARIX.ExamApp.Mobile.PlatformServices;
using MELSARIX.ExamApp.Mobile.Resources.Localization;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services.Dialogs;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace MELSARIX.ExamApp.Mobile.Views.SelectedExam.TabPages.ExamDetails
{
    public class ExamDetailsPageViewModel : ViewModelBase
    {
        private readonly INavigationService navigationService;
        private readonly IEventAggregator eventAggregator;
        private readonly IExamRepository examRepository;
        private readonly IAttendeeRepository attendeeRepository;
        private readonly IToastMessage toastMessage;
        /// <summary>
        /// Backing field for SelectedExam. Initialize, OnNavigatedTo and the phone handler read it
        /// directly; only writes through the SelectedExam setter raise change notification.
        /// </summary>
        private Exam selectedExam;

        private ObservableCollection<AttendeePresenceViewModel> attendees;
        private bool isFullyAccessible;
        private string accessMessage;
        /// <summary>
        /// Number of rows whose IsPresent is true. RefreshAttendees sets it, and the presence
        /// handlers move it by one. It is compared with 16 before adding an attendee or marking one
        /// present.
        /// </summary>
        private int totalAttendees;
        private bool isReadOnly;
        private bool completeButtonVisible;

        /// <summary>
        /// Prefixes to which the URL-encoded location is appended; ExamLocationTapped picks one by
        /// runtime platform.
        /// </summary>
        private const string AppleMapsUrl = "http://maps.apple.com/?daddr=";
        private const string GoogleMapsUrl = "http://maps.google.com/?daddr=";
        private const string BingMapsUrl = "bingmaps:?q=";

        public ExamDetailsPageViewModel(ILogger logger, INavigationService navigationService, IEventAggregator eventAggregator, IExamRepository examRepository, IAttendeeRepository attendeeRepository, IToastMessage toastMessage) : base(logger, navigationService)
        {
            this.navigationService = navigationService;
            this.eventAggregator = eventAggregator;
            this.examRepository = examRepository;
            this.attendeeRepository = attendeeRepository;
            this.toastMessage = toastMessage;
            // Each async handler is wrapped in an async lambda, so the command starts it and
            // returns without waiting for it to finish.
            this.OnAddAttendee = new DelegateCommand(async () => await OnAddAttendee_Execute());
            this.OnEditAttendee = new DelegateCommand<Attendee>(async (selectedAttendee) => await OnEditAttendee_Execute(selectedAttendee));
            this.OnNoShowPresenceState = new DelegateCommand<AttendeePresenceViewModel>(async (attendeePresenceViewModel) => await OnNoShowPresenceState_Execute(attendeePresenceViewModel));
            this.OnOpenPresenceState = new DelegateCommand<AttendeePresenceViewModel>(async (attendeePresenceViewModel) => await OnOpenPresenceState_Execute(attendeePresenceViewModel));
            this.OnCompleteExam = new DelegateCommand(OnCompleteExam_Execute);
            this.OnEmergencyNumberTapped = new DelegateCommand(() => EmergencyPhoneNumberTapped());
            this.OnExamLocationTapped = new DelegateCommand<string>(async (locationString) => await ExamLocationTapped(locationString));
            this.OnExportOralExams = new DelegateCommand(() => ExportOralExams());
        }

        public DelegateCommand OnAddAttendee { get; set; }
        public DelegateCommand<Attendee> OnEditAttendee { get; set; }
        public DelegateCommand<AttendeePresenceViewModel> OnNoShowPresenceState { get; set; }
        public DelegateCommand<AttendeePresenceViewModel> OnOpenPresenceState { get; set; }
        public DelegateCommand OnCompleteExam { get; set; }
        public DelegateCommand OnEmergencyNumberTapped { get; set; }
        public DelegateCommand<string> OnExamLocationTapped { get; set; }
        public DelegateCommand OnExportOralExams { get; set; }

        public override void Initialize(INavigationParameters parameters)
        {
            // The caller must pass an Exam under "selectedExam"; the rest of Initialize
            // dereferences it, and RefreshAttendees reads its Attendees, so it has to be set
            // first.
            SelectedExam = parameters.GetValue<Exam>("selectedExam");
            RefreshAttendees();

            IsFullyAccessible = false;            
            // Date and time are formatted separately with the fixed patterns dd.MM.yyyy and HH:mm
            // into the resource string's two placeholders. This default message remains unless the
            // Finished branch below replaces it.
            AccessMessage = string.Format(AppResources.AccessToAttendeesWithDateTime, selectedExam.AccessDate.ToString("dd.MM.yyyy"), selectedExam.AccessDate.ToString("HH:mm"));

            // Both conditions are needed: full access opens only once AccessDate has passed, and
            // only while the exam is not yet Finished. Before AccessDate, IsFullyAccessible stays false
            // and the access-date message remains.
            if (SelectedExam.ExamStateID < (int)ExamState.Finished && SelectedExam.AccessDate <= DateTime.Now)
            {
                IsFullyAccessible = true;
                CompleteButtonVisible = true;
            }

            // Finished and later states make the page read-only. The complete button stays visible but
            // switches to resync through CompleteButtonString, and the access-date message is
            // replaced.
            if (SelectedExam.ExamStateID >= (int)ExamState.Finished)
            {
                // The setter also raises change notification for CompleteButtonString. Every
                // attendee command checks IsReadOnly and does nothing while it is true.
                IsReadOnly = true;
                CompleteButtonVisible = true;
                AccessMessage = AppResources.AccessToExamAfterFinish;
            }
        }

        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            // Both flags are read from the parameters of this navigation. When neither is set, the
            // page keeps its current exam and rows.
            bool haveAttendeesChanged = parameters.GetValue<bool>("haveAttendeesChanged");
            bool hasAttendeeBeenAdded = parameters.GetValue<bool>("hasAttendeeBeenAdded");

            if (haveAttendeesChanged || hasAttendeeBeenAdded)
            {
                toastMessage.Show(AppResources.AttendeesUpdateSuccessful);
                // The exam is re-read by ID so that its Attendees list includes changes saved
                // elsewhere. The rows are then rebuilt from it and TotalAttendees is recounted.
                SelectedExam = await examRepository.GetExamById(selectedExam.ExamID);
                RefreshAttendees();
            }
        }

        #region -- Public properties --
        public Exam SelectedExam
        {
            get => selectedExam;
            set => SetProperty(ref selectedExam, value);
        }

        public ObservableCollection<AttendeePresenceViewModel> Attendees
        {
            get => attendees;
            set => SetProperty(ref attendees, value);
        }

        public int TotalAttendees
        {
            get => totalAttendees;
            set => SetProperty(ref totalAttendees, value);
        }

        public bool IsFullyAccessible
        {
            get => isFullyAccessible;
            set => SetProperty(ref isFullyAccessible, value);
        }

        public bool CompleteButtonVisible
        {
            get => completeButtonVisible;
            set => SetProperty(ref completeButtonVisible, value);
        }

        public bool IsReadOnly
        {
            get => isReadOnly;
            set
            {
                SetProperty(ref isReadOnly, value);
                // CompleteButtonString has no backing field and is computed from IsReadOnly, so
                // its notification is raised here on every set, even when the value did not
                // change.
                RaisePropertyChanged(nameof(CompleteButtonString));
            }
        }

        public string CompleteButtonString
        {
            get
            {
                if (!IsReadOnly)
                {
                    return AppResources.CompleteExam;
                }
                else
                {
                    return AppResources.Resync;
                }
            }
        }

        public string AccessMessage
        {
            get => accessMessage;
            set => SetProperty(ref accessMessage, value);
        }
        #endregion

        private void RefreshAttendees()
        {
            // A new collection replaces the old one rather than clearing it, so the Attendees
            // setter notifies bindings of the replacement. Rows added afterwards notify through
            // the collection itself.
            Attendees = new ObservableCollection<AttendeePresenceViewModel>();

            foreach (Attendee attendee in SelectedExam.Attendees)
            {
                Attendees.Add(new AttendeePresenceViewModel(attendee));
            }

            // Example: three attendees of whom two are present give TotalAttendees 2.
            TotalAttendees = Attendees.Count(attendee => attendee.IsPresent);
        }

        #region -- Private helpers --
        private async Task OnAddAttendee_Execute()
        {
            if (!IsReadOnly)
            {
                // The cap counts present attendees, not rows. Once 16 are present, the modal is
                // not opened and a toast is shown instead.
                if (TotalAttendees >= 16)
                {
                    toastMessage.Show(AppResources.MaximalNumberOfAttendeesReached);
                    return;
                }

                NavigationParameters navigationParameters = new NavigationParameters
                {
                    { "examId", SelectedExam.ExamID }
                };

                // Only the exam ID is passed, which distinguishes adding from editing, where a
                // selectedAttendee is passed as well.
                await navigationService.NavigateAsync("CreateAttendeeModalPage", navigationParameters, true, true);
            }
        }

        private async Task OnEditAttendee_Execute(Attendee selectedAttendee)
        {
            if (!IsReadOnly)
            {
                // The attendee is re-read from the repository, so the modal gets the stored record
                // rather than the bound instance. If the attendee is no longer stored, the command
                // ends silently.
                Attendee dataAccessAttendee = await attendeeRepository.GetAttendeeById(selectedAttendee.AttendeeID);

                if (dataAccessAttendee == null)
                {
                    return;
                }

                NavigationParameters navigationParameters = new NavigationParameters
                {
                    { "examId", SelectedExam.ExamID },
                    { "selectedAttendee", dataAccessAttendee }
                };

                await navigationService.NavigateAsync("CreateAttendeeModalPage", navigationParameters, true, true);
            }
        }

        private async Task OnNoShowPresenceState_Execute(AttendeePresenceViewModel selectedAttendee)
        {
            if (!IsReadOnly)
            {
                // The stored record is read first, because its OralExamFileID decides below
                // whether the no-show is allowed.
                Attendee dataAccessAttendee = await attendeeRepository.GetAttendeeById(selectedAttendee.Attendee.AttendeeID);

                if (dataAccessAttendee == null)
                {
                    return;
                }

                if (dataAccessAttendee.OralExamFileID.HasValue)
                {
                    toastMessage.Show(AppResources.AttendeeIsAlreadyAssignedToOralExamFile);
                    return;
                }

                // The row is matched by AttendeeID rather than by reference to the command
                // parameter.
                AttendeePresenceViewModel attendeePresenceViewModel = Attendees.FirstOrDefault(a => a.Attendee.AttendeeID == selectedAttendee.Attendee.AttendeeID);

                if (attendeePresenceViewModel != null && attendeePresenceViewModel.IsPresent)
                {
                    // Marking absent is refused above for an attendee already assigned to an oral
                    // exam file; the row and TotalAttendees change only after that check, only
                    // when the row is still in Attendees and only when it was present.
                    dataAccessAttendee.PresenceStateID = (int)PresenceState.NoShow;
                    // The row's Attendee is replaced by the freshly read record carrying the new
                    // state, and that record is what gets saved.
                    attendeePresenceViewModel.Attendee = dataAccessAttendee;
                    attendeePresenceViewModel.IsPresent = false;

                    await attendeeRepository.UpdateAttendee(attendeePresenceViewModel.Attendee);
                    // TotalAttendees is adjusted in place rather than recounted, so it only stays
                    // equal to the number of present rows while every change goes through these
                    // two handlers or RefreshAttendees.
                    TotalAttendees--;
                }
            }
        }

        private async Task OnOpenPresenceState_Execute(AttendeePresenceViewModel selectedAttendee)
        {
            if (!IsReadOnly)
            {
                // The check runs before any repository read, so once 16 attendees are present, no
                // absent attendee can be marked present.
                if (TotalAttendees >= 16)
                {
                    toastMessage.Show(AppResources.MaximalNumberOfAttendeesReached);
                    return;
                }

                Attendee dataAccessAttendee = await attendeeRepository.GetAttendeeById(selectedAttendee.Attendee.AttendeeID);

                if (dataAccessAttendee == null)
                {
                    return;
                }

                AttendeePresenceViewModel attendeePresenceViewModel = Attendees.FirstOrDefault(a => a.Attendee.AttendeeID == selectedAttendee.Attendee.AttendeeID);

                // An attendee already present is not counted a second time.
                if (attendeePresenceViewModel != null && !attendeePresenceViewModel.IsPresent)
                {
                    dataAccessAttendee.PresenceStateID = (int)PresenceState.Present;
                    attendeePresenceViewModel.Attendee = dataAccessAttendee;
                    attendeePresenceViewModel.IsPresent = true;

                    await attendeeRepository.UpdateAttendee(attendeePresenceViewModel.Attendee);
                    TotalAttendees++;
                }
            }
        }

        /// <summary>
        /// The same button runs both actions, chosen by IsReadOnly to match the label from
        /// CompleteButtonString. This method only publishes; the finishing or resyncing is left to
        /// the event's subscribers.
        /// </summary>
        private void OnCompleteExam_Execute()
        {
            if (!IsReadOnly)
            {
                eventAggregator.GetEvent<FinishExamRaisedEvent>().Publish();
            }
            else
            {
                eventAggregator.GetEvent<ResyncExamRaisedEvent>().Publish();
            }
        }

        private async Task ExamLocationTapped(string locationString)
        {
            try
            {
                // Only iOS, Android and UWP are handled, so on any other platform nothing opens
                // and no fallback runs. URL encoding keeps spaces and commas intact in the query;
                // for example, "Main St 1, Town" becomes "Main+St+1%2c+Town".
                if (Device.RuntimePlatform == Device.iOS)
                {
                    await Launcher.OpenAsync(AppleMapsUrl + HttpUtility.UrlEncode(locationString));
                }
                else if (Device.RuntimePlatform == Device.Android)
                {
                    await Launcher.OpenAsync(GoogleMapsUrl + HttpUtility.UrlEncode(locationString));
                }
                else if (Device.RuntimePlatform == Device.UWP)
                {
                    await Launcher.OpenAsync(BingMapsUrl + HttpUtility.UrlEncode(locationString));
                }
            }
            catch (Exception ex)
            {
                // When launching fails, the raw, unencoded location is copied to the clipboard, a
                // toast tells the user, and then the error is logged.
                await Clipboard.SetTextAsync(locationString);
                toastMessage.Show(AppResources.ClipBoard);
                Logger.LogError(ex, "Failed to open address with maps.");
            }
        }

        private void EmergencyPhoneNumberTapped()
        {
            try
            {
                // Dials the exam's stored emergency number. On devices without phone support,
                // FeatureNotSupportedException is swallowed and no message appears.
                PhoneDialer.Open(selectedExam.EmergencyPhoneNumber);
            }
            catch (FeatureNotSupportedException) //Incase we are on a device that doesnt have phone (iPad or iPod)
            {
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to dial phone number.");
                // Any other failure is logged and shown as an alert on the current main page. The
                // alert's task is not awaited, so this method returns at once.
                Application.Current.MainPage.DisplayAlert(AppResources.Error, AppResources.ErrorNumber, "OK");
            }
        }

        /// <summary>
        /// Only publishes ShareRaisedEvent; the export itself is left to that event's subscribers.
        /// </summary>
        public void ExportOralExams()
        {
            eventAggregator.GetEvent<ShareRaisedEvent>().Publish();
        }
        #endregion
    }
}
