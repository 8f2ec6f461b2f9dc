/*
 * Backs the exam history tab: it lists the signed-in user's synchronized exams and opens a chosen
 * exam. Sign-in and sign-out events from the authentication service set the signed-in flag and
 * reload or clear the list, and OnAppearing reloads it when the flag is set. The sign-in command
 * starts interactive sign-in only when the device is online. Destroy must run to unsubscribe the
 * handlers attached in the constructor.
 */
using MELSARIX.ExamApp.Mobile.Context.Models;
using MELSARIX.ExamApp.Mobile.Core.Authentication;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Exams;
using MELSARIX.ExamApp.Mobile.PlatformServices;
using Prism.Commands;
using Prism.Navigation;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Prism.AppModel;

namespace MELSARIX.ExamApp.Mobile.Views.ExamsOverview.TabPages.ExamHistory
{
    public class ExamHistoryPageViewModel : ViewModelBase, IPageLifecycleAware
    {
        private readonly IExamRepository examRepository;
        private readonly IAuthenticationService authenticationService;
        private readonly INavigationService navigationService;
        private readonly IAirPlaneMode airPlaneMode;

        private ObservableCollection<Exam> synchronizedExams = new ObservableCollection<Exam>();
        private bool isUserSignedIn;

        public ExamHistoryPageViewModel(ILogger logger, 
            INavigationService navigationService,
            IExamRepository examRepository,
            IAuthenticationService authenticationService,
            IAirPlaneMode airPlaneMode) : base(logger, navigationService)
        {
            this.examRepository = examRepository;
            this.authenticationService = authenticationService;
            this.airPlaneMode = airPlaneMode;
            this.navigationService = navigationService;
            // These subscriptions are the only place IsUserSignedIn becomes true or false, so
            // before a UserSignedIn event OnAppearing loads nothing; Destroy removes them so the
            // service stops calling this instance.
            authenticationService.UserSignedIn += AuthenticationService_UserSignedIn;
            authenticationService.UserSignedOut += AuthenticationService_UserSignedOut;

            OnSignInUser = new DelegateCommand(async () => await OnSignInUser_ExecuteAsync());
            OnExamSelected = new DelegateCommand<Exam>(async (selectedExam) => await OnExamSelected_Execute(selectedExam));
        }

        public async void OnAppearing()
        {
            if (IsUserSignedIn)
            {
                // If signed in, fetch all synchronized exams from database
                await FetchSynchronizedExamsFromDatabase();
            }
            // If not signed in, no need to retrieve exams from database
        }

        public void OnDisappearing()
        {
        }

        public override void Destroy()
        {
            authenticationService.UserSignedIn -= AuthenticationService_UserSignedIn;
            authenticationService.UserSignedOut -= AuthenticationService_UserSignedOut;
        }

        public DelegateCommand OnSynchronizeExams { get; set; }
        public DelegateCommand OnSignInUser { get; set; }
        public DelegateCommand<Exam> OnExamSelected { get; set; }

        public ObservableCollection<Exam> SynchronizedExams
        {
            get { return synchronizedExams; }
            set { SetProperty(ref synchronizedExams, value); }
        }

        public bool IsUserSignedIn
        {
            get { return isUserSignedIn; }
            set { SetProperty(ref isUserSignedIn, value); }
        }

        /// <summary>
        /// Computed from the collection and not stored, so it raises no change of its own; the
        /// fetch and sign-out paths raise it by hand after changing the list. A null list yields
        /// false.
        /// </summary>
        public bool IsSynchronizedExamsEmpty
        {
            get
            {
                return (SynchronizedExams != null) && (SynchronizedExams.Count == 0);
            }
        }

        private async Task OnSignInUser_ExecuteAsync()
        {
            // When online, the result of interactive sign-in is not read here; the list is
            // refreshed by the UserSignedIn handler instead.
            if (App.IsInternetOnline())
            {
                await authenticationService.SignInInteractiveAsync();
            }
            else
            {
                App.ActivateConnection(airPlaneMode);
            }
        }

        /// <summary>
        /// Callback for the UserSignedIn event. Retrieves the synchronized exams of the user.
        /// </summary>
        private async void AuthenticationService_UserSignedIn(object sender, EventArgs e)
        {
            IsUserSignedIn = true;
            // The flag is set before fetching so bound views switch state even while the
            // repository call is still pending.
            await FetchSynchronizedExamsFromDatabase();
        }

        private async Task FetchSynchronizedExamsFromDatabase()
        {
            // Reads the user principal name from the authentication context, so this runs only
            // after sign-in; both callers check or set IsUserSignedIn first.
            var userPrincipalName = authenticationService.UserAuthenticationContext.UserPrincipalName;
            var synchronizedExams = await examRepository.GetSynchronizedExams(userPrincipalName);
            // Empties the current instance item by item before it is replaced, so views still
            // bound to the old collection see it emptied.
            while (SynchronizedExams.Count > 0)
            {
                SynchronizedExams.RemoveAt(0);
            }
            SynchronizedExams = new ObservableCollection<Exam>(synchronizedExams);
            // Needed because replacing SynchronizedExams does not notify the computed
            // IsSynchronizedExamsEmpty.
            RaisePropertyChanged(nameof(IsSynchronizedExamsEmpty));
        }

        private void AuthenticationService_UserSignedOut(object sender, EventArgs e)
        {
            IsUserSignedIn = false;
            // Clears in place rather than replacing, so bound views keep the same instance.
            SynchronizedExams.Clear();
            RaisePropertyChanged(nameof(IsSynchronizedExamsEmpty));
        }

        private async Task OnExamSelected_Execute(Exam selectedExam)
        {
            // The exam travels under the "selectedExam" key, which is the key the target page has
            // to read to get it.
            var navParams = new NavigationParameters
                {
                    { "selectedExam", selectedExam }
                };
            await navigationService.NavigateAsync("ExamMainPage", navParams);
        }
    }
}
