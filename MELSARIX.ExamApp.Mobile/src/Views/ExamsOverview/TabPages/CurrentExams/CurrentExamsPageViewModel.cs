using Microsoft.Extensions.Logging;
using MELSARIX.ExamApp.Mobile.Context.Enums;
using MELSARIX.ExamApp.Mobile.Context.Models;
using MELSARIX.ExamApp.Mobile.Core.Authentication;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Exams;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.SynchronizationLogs;
using MELSARIX.ExamApp.Mobile.Core.Synchronization;
using MELSARIX.ExamApp.Mobile.PlatformServices;
using MELSARIX.ExamApp.Mobile.Resources.Localization;
using Prism.Commands;
using Prism.Common;
using Prism.Navigation;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MELSARIX.ExamApp.Mobile.Views.ExamsOverview.TabPages.CurrentExams
{
    /// <summary>
    /// <see cref="View"/> model for <see cref="CurrentExamsPage"/> page.
    /// </summary>
    public class CurrentExamsPageViewModel : ViewModelBase
    {
        private readonly INavigationService navigationService;
        private readonly IExamRepository examRepository;
        private readonly ISynchronizationLogRepository synchronizationLogRepository;
        private readonly IAuthenticationService authenticationService;
        private readonly ISynchronizationService synchronizationService;
        private readonly IToastMessage toastMessage;
        private readonly IAirPlaneMode airPlaneMode;

        private bool isUserSignedIn;
        private bool isSynchronizing;
        private bool isUploading;
        private bool isDownloading;
        private bool hasBeenSynchronized;
        private DateTime lastSynchronization;
        private string uploadedExam;
        private string uploadedOralExamFile;
        private ObservableCollection<ExamGroup> currentExams = new ObservableCollection<ExamGroup>();

        /// <summary>
        /// Initializes a new instance of the <see cref="CurrentExamsPageViewModel"/> class.
        /// </summary>
        /// <param name="logger">Injected <see cref="ILogger"/>.</param>
        /// <param name="navigationService">The navigation service to use.</param>
        /// <param name="examRepository">The exam repository to use.</param>
        /// <param name="synchronizationLogRepository">The synchronization log repository to use.</param>
        /// <param name="authenticationService">The authentication service to use.</param>
        /// <param name="synchronizationService">The synchronization service to use.</param>
        /// <param name="toastMessage">The toast message service to use.</param>
        /// <param name="airPlaneMode">Activates the Android phone´s connection.</param>
        public CurrentExamsPageViewModel(
            ILogger logger,
            INavigationService navigationService,
            IExamRepository examRepository,
            ISynchronizationLogRepository synchronizationLogRepository,
            IAuthenticationService authenticationService,
            ISynchronizationService synchronizationService,
            IToastMessage toastMessage,
            IAirPlaneMode airPlaneMode)
            : base(logger, navigationService)
        {
            this.navigationService = navigationService;
            this.examRepository = examRepository;
            this.synchronizationLogRepository = synchronizationLogRepository;
            this.authenticationService = authenticationService;
            this.synchronizationService = synchronizationService;
            this.toastMessage = toastMessage;
            this.airPlaneMode = airPlaneMode;

            // These subscriptions must be removed in Destroy.
            this.authenticationService.UserSignedIn += this.AuthenticationService_UserSignedIn;
            this.authenticationService.UserSignedOut += this.AuthenticationService_UserSignedOut;

            // The CanExecute delegate makes the command respect IsSynchronizing.
            this.OnSynchronizeExams = new DelegateCommand(async () => await this.OnSynchronizeExams_ExecuteAsync(), this.OnSynchronizeExams_CanExecute);
            this.OnSignInUser = new DelegateCommand(async () => await this.OnSignInUser_ExecuteAsync());
            this.OnExamSelected = new DelegateCommand<Exam>(async (Exam selectedExam) => await this.OnExamSelected_Execute(selectedExam));
        }

        /// <summary>
        /// Triggers synchronization of local data, and download of newly-assigned exams from the Server.
        /// </summary>
        /// <value>
        /// <see cref="DelegateCommand"/> for triggering synchronization of local data, and download of newly-assigned exams from the Server.
        /// </value>
        public DelegateCommand OnSynchronizeExams { get; set; }

        /// <summary>
        /// Triggers sign-in for users who have not authenticated until now.
        /// </summary>
        /// <value>
        /// <see cref="DelegateCommand"/> for triggering the sign-in of the user.
        /// </value>
        public DelegateCommand OnSignInUser { get; set; }

        /// <summary>
        /// Called when selecting an exam to open it in more detail.
        /// </summary>
        /// <value>
        /// <see cref="DelegateCommand"/> Navigates from <see cref="CurrentExamsPage"/> to <see cref="ExamMainPage"/>.
        /// </value>
        public DelegateCommand<Exam> OnExamSelected { get; set; }

        /// <summary>
        /// The <see cref=" ObservableCollection{ExamGroup}"/> to use for displaying exams.
        /// </summary>
        /// <value>
        /// An <see cref="ObservableCollection{T}"/> of <see cref="ExamGroup"/> which serve to contain the <see cref="Exam"/> items on <see cref="CurrentExamsPage"/>.
        /// </value>
        public ObservableCollection<ExamGroup> CurrentExams
        {
            get
            {
                return this.currentExams;
            }

            set
            {
                this.SetProperty(ref this.currentExams, value);
            }
        }

        /// <summary>
        /// Whether the view liste <see cref="CurrentExams"/> will be filled.
        /// </summary>
        /// <value>
        /// <c>true</c> if the <see cref="CurrentExams"/> view liste is going to be empty.
        /// <c>false</c> if the <see cref="CurrentExams"/> view liste is going to have at least one entry.
        /// </value>
        public bool IsCurrentExamsEmpty
        {
            get
            {
                // The value is true both for a null collection and for a collection with no
                // groups.
                return this.CurrentExams == null || this.CurrentExams.Count == 0;
            }
        }

        /// <summary>
        /// Indicates whether the user has authenticated.
        /// </summary>
        /// <value>
        /// <c>true</c> if the user has authenticated.
        /// <c>false</c> if the user has not authenticated.
        /// </value>
        public bool IsUserSignedIn
        {
            get
            {
                return this.isUserSignedIn;
            }

            set
            {
                this.SetProperty(ref this.isUserSignedIn, value);
            }
        }

        /// <summary>
        /// Indicates the progress of the exam synchronization.
        /// </summary>
        /// <value>
        /// <c>true</c> if the synchronization is in progress.
        /// <c>false</c> if the synchronization is not in progress.
        /// </value>
        public bool IsSynchronizing
        {
            get
            {
                return this.isSynchronizing;
            }

            set
            {
                this.SetProperty(ref this.isSynchronizing, value);
                // The synchronize command's CanExecute reads this flag, so it must be re-queried
                // on every change. Otherwise the button would stay disabled, or enabled, after the
                // flag flips.
                this.OnSynchronizeExams.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Indicates the progress of uploading finished exams.
        /// </summary>
        /// <value>
        /// <c>true</c> if the uploading is in progress.
        /// <c>false</c> if the uploading is not in progress.
        /// </value>
        public bool IsUploading
        {
            get
            {
                return this.isUploading;
            }

            set
            {
                this.SetProperty(ref this.isUploading, value);
            }
        }

        /// <summary>
        /// Indicates the progress of downloading new current exams.
        /// </summary>
        /// <value>
        /// <c>true</c> if the downloading is in progress.
        /// <c>false</c> if the downloading is not in progress.
        /// </value>
        public bool IsDownloading
        {
            get
            {
                return this.isDownloading;
            }

            set
            {
                this.SetProperty(ref this.isDownloading, value);
            }
        }

        /// <summary>
        /// The uploaded exam name displayed by the <see cref="ActivityIndicator"/>.
        /// </summary>
        /// <value>
        /// A <see cref="string"/> representation of the exam being uploaded, e.g. "Exam #E0001:", as part of a continuing message.
        /// </value>
        public string UploadedExam
        {
            get
            {
                return this.uploadedExam;
            }

            set
            {
                this.SetProperty(ref this.uploadedExam, value);
            }
        }

        /// <summary>
        /// The last uploaded optional files in form of a string to be displayed by the <see cref="ActivityIndicator"/>.
        /// </summary>
        /// <value>
        /// A <see cref="string"/> representation of the last optional file being uploaded, e.g. "0 of 2 files uploaded.", as part of a continuing message.
        /// </value>
        public string UploadedOralExamFile
        {
            get
            {
                return this.uploadedOralExamFile;
            }

            set
            {
                this.SetProperty(ref this.uploadedOralExamFile, value);
            }
        }

        /// <summary>
        /// The last synchronization timestamp.
        /// </summary>
        /// <value>
        /// A <see cref="DateTime"/> representation of the last synchronization, which may also be <see cref="DateTime.MinValue"/>.
        /// </value>
        public DateTime LastSynchronization
        {
            get
            {
                return this.lastSynchronization;
            }

            set
            {
                this.SetProperty(ref this.lastSynchronization, value);
            }
        }

        /// <summary>
        /// Whether a synchronization is already happened.
        /// </summary>
        /// <value>
        /// <c>true</c> if a synchronization has been happened.
        /// <c>false</c> if a synchronization has not been happened.
        /// </value>
        public bool HasBeenSynchronized
        {
            get
            {
                return this.hasBeenSynchronized;
            }

            set
            {
                this.SetProperty(ref this.hasBeenSynchronized, value);
            }
        }

        /// <inheritdoc/>
        public override void Destroy()
        {
            this.authenticationService.UserSignedIn -= this.AuthenticationService_UserSignedIn;
            this.authenticationService.UserSignedOut -= this.AuthenticationService_UserSignedOut;
        }

        /// <inheritdoc/>
        /// <param name="parameters">Optional parameters passed together with the main call.</param>
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            // only fetch exams from database when navigating back to this page.
            if (parameters.GetNavigationMode() == NavigationMode.Back)
            {
                await this.FetchExamsFromDatabase();
            }

            // A page that is closed can pass a result message under this key. When the key is
            // absent, nothing is shown.
            string toastMessage = parameters.GetValue<string>("uploadExamStateMessage");

            if (toastMessage != null)
            {
                this.toastMessage.Show(toastMessage);
            }
        }

        private async Task OnExamSelected_Execute(Exam selectedExam)
        {
            NavigationParameters navigationParameters = new NavigationParameters();
            navigationParameters.Add("selectedExam", selectedExam);

            await this.navigationService.NavigateAsync("ExamMainPage", navigationParameters);
        }

        private async Task OnSignInUser_ExecuteAsync()
        {
            // Check if the phone´s connection is activated, if not trigger the airplane mode to activate it.
            if (App.IsInternetOnline() == true)
            {
                await this.authenticationService.SignInInteractiveAsync();
            }
            else
            {
                App.ActivateConnection(this.airPlaneMode);
            }
        }

        private async Task OnSynchronizeExams_ExecuteAsync()
        {
            // Check if the phone´s connection is activated, if not trigger the airplane mode to activate it.
            if (App.IsInternetOnline() == true)
            {
                this.IsSynchronizing = true;
                this.IsUploading = true;

                bool uploadSuccess = false;
                bool downloadSuccess = false;

                // Groups are filtered by ExamState, so only the exams in the Finished group are
                // flattened into one list. ToList takes a snapshot before uploads start, because
                // FetchExamsFromDatabase later replaces this collection.
                IEnumerable<Exam> finishedExams = this.currentExams.Where(exam => exam.ExamState == (int)ExamState.Finished).SelectMany(e => e).ToList();

                try
                {
                    uploadSuccess = await this.SynchronizePendingExamsToWebApi(finishedExams);
                }
                catch (Exception ex)
                {
                    this.Logger.LogError(ex, "Failed to synchronize exams on CurrentExamsPage.");
                }

                // The progress texts are cleared before the download phase, so text about an
                // earlier exam does not stay on screen while downloading.
                this.UploadedExam = string.Empty;
                this.UploadedOralExamFile = string.Empty;

                this.IsUploading = false;
                this.IsDownloading = true;

                // The download runs even when some uploads failed, so newly assigned exams still
                // arrive when one upload has a problem.
                try
                {
                    downloadSuccess = await this.synchronizationService.DownloadCurrentExamsAsync(
                        this.authenticationService.UserAuthenticationContext.UserPrincipalName);

                    this.IsDownloading = false;
                    // The sync is logged only after the download itself succeeded, whatever the
                    // upload result was. LastSynchronization therefore reflects the last
                    // successful download.
                    await this.LogSuccessfulSynchronization();

                    // The list is reloaded from the database, which now holds the Synchronized states
                    // and the newly downloaded exams.
                    await this.FetchExamsFromDatabase();
                }
                catch (Exception ex)
                {
                    this.Logger.LogError(ex, "Failed to display exams on CurrentExamsPage.");

                    await PageUtilities.GetCurrentPage(Application.Current.MainPage).DisplayAlert(
                        AppResources.Error,
                        AppResources.ExamDownloadFailed + Environment.NewLine + Environment.NewLine + string.Format("{0}:{1}{2} {3}", AppResources.ErrorDetails, Environment.NewLine, ex.GetType(), ex.Message),
                        AppResources.Ok);
                }

                // The success toast is shown only when both the upload and the download succeeded.
                // Partial failures have already raised their own alerts.
                if (uploadSuccess == true & downloadSuccess == true)
                {
                    this.toastMessage.Show(AppResources.ExamSynchronizationSuccessful);
                }

                // The flags are reset here on every path through the try blocks. IsSynchronizing
                // goes last, because its setter re-enables the synchronize command.
                this.IsDownloading = false;
                this.IsUploading = false;
                this.IsSynchronizing = false;
            }
            else
            {
                App.ActivateConnection(this.airPlaneMode);
            }
        }

        private bool OnSynchronizeExams_CanExecute()
        {
            // This blocks a second synchronization from starting while one is running. The flag is
            // set only once the connection check has passed.
            return !this.IsSynchronizing;
        }

        /// <summary>
        /// Uploads finished exams containing oral exam files to webapi.
        /// </summary>
        /// <param name="finishedExams">List of exams with state "Finished".</param>
        private async Task<bool> SynchronizePendingExamsToWebApi(IEnumerable<Exam> finishedExams)
        {
            bool success = true;
            // Each exam is uploaded in its own try block, so one failure does not stop the others.
            // The result is true only when every exam succeeded, and it is also true when the list
            // is empty.
            foreach (Exam finishedExam in finishedExams)
            {
                try
                {
                    await this.SynchronizePendingExamToWebApi(finishedExam);
                }
                catch
                {
                    success = false;
                }
            }

            return success;
        }

        /// <summary>
        /// Uploads a finished exam containing oral exam files to webapi.
        /// </summary>
        /// <param name="finishedExam"><see cref="Exam"/> which has to be synchronized.</param>
        private async Task SynchronizePendingExamToWebApi(Exam finishedExam)
        {
            try
            {
                this.UploadedExam = string.Format(AppResources.UploadingExamData, finishedExam.Number + Environment.NewLine);
                await this.synchronizationService.UploadExamAsync(finishedExam);
            }
            catch (Exception ex)
            {
                await PageUtilities.GetCurrentPage(Application.Current.MainPage).DisplayAlert(
                    AppResources.Error,
                    string.Format(AppResources.ErrorDuringUploadOf, $"{finishedExam.Number} ({finishedExam.ExamID})")
                    + Environment.NewLine
                    + Environment.NewLine
                    + string.Format("{0}:{1}{2} {3}", AppResources.ErrorDetails, Environment.NewLine, ex.GetType(), ex.Message),
                    AppResources.Ok);
                // Rethrowing keeps the original stack trace and skips the oral file uploads and
                // the Synchronized update below, so an exam whose data upload failed keeps its
                // current state and is offered again on the next sync.
                ExceptionDispatchInfo.Capture(ex).Throw();
            }

            if (finishedExam.OralExamFiles != null)
            {
                foreach (OralExamFile oralExamFile in finishedExam.OralExamFiles)
                {
                    try
                    {
                        // Recordings already marked as synchronized are skipped, so a sync retried
                        // after a partial failure only sends the files that are still pending.
                        if (oralExamFile.FileSynchronized == false)
                        {
                            // The position is 1-based for display. For example, the second of
                            // three files shows with 2 and 3.
                            this.UploadedOralExamFile = string.Format(
                                AppResources.OralExamFilesAreUploading,
                                finishedExam.OralExamFiles.IndexOf(oralExamFile) + 1,
                                finishedExam.OralExamFiles.Count);
                            await this.synchronizationService.UploadOralExamFileAsync(oralExamFile);
                        }
                    }
                    catch (Exception ex)
                    {
                        this.Logger.LogError(ex, $"Failed to upload oral exam files for exam {finishedExam.Number} ({finishedExam.ExamID}). Exam is set to state {ExamState.NotSynchronized}.");

                        // A failed recording moves the exam back to NotSynchronized and saves it before
                        // rethrowing. The Synchronized update at the end of this method is then never
                        // reached, so the exam is not closed with a recording still unsent.
                        finishedExam.ExamStateID = (int)ExamState.NotSynchronized;
                        await this.examRepository.UpdateExam(finishedExam);

                        await PageUtilities.GetCurrentPage(Application.Current.MainPage).DisplayAlert(
                            AppResources.Error,
                            string.Format(AppResources.ErrorDuringUploadOf, $"{oralExamFile.Filename} ({oralExamFile.ExamID})")
                            + Environment.NewLine
                            + Environment.NewLine
                            + AppResources.ExamMovedToHistory
                            + Environment.NewLine
                            + Environment.NewLine
                            + string.Format("{0}:{1}{2} {3}", AppResources.ErrorDetails, Environment.NewLine, ex.GetType(), ex.Message),
                            AppResources.Ok);

                        // The rethrow stops the remaining recordings of this exam. The caller's
                        // catch records the failure and moves on to the next exam.
                        ExceptionDispatchInfo.Capture(ex).Throw();
                    }
                }

                // IF EXAM FILE IS EMPTY
                if (finishedExam.OralExamFiles.Any(oralExamFile => oralExamFile.Payload == null))
                {
                    await PageUtilities.GetCurrentPage(Application.Current.MainPage).DisplayAlert(
                        AppResources.Error,
                        string.Format(AppResources.ErrorDuringUploadOf, $"{finishedExam.Number} ({finishedExam.ExamID})")
                        + Environment.NewLine
                        + Environment.NewLine
                        + AppResources.ErrorEmptyOralExamFile,
                        AppResources.Ok);
                }
            }

            // This point is reached only when the exam data and every pending recording uploaded
            // without an exception. Setting AccessUntil to now closes access to the exam at the
            // moment it is synchronized.
            finishedExam.ExamStateID = (int)ExamState.Synchronized;
            finishedExam.ExamSynchronized = DateTime.Now;
            finishedExam.AccessUntil = DateTime.Now;
            await this.examRepository.UpdateExam(finishedExam);
        }

        private async Task LogSuccessfulSynchronization()
        {
            SynchronizationLog synchronizationLog = new SynchronizationLog
            {
                UserPrincipalName = this.authenticationService.UserAuthenticationContext.UserPrincipalName,
                SynchronizationLogDateTime = DateTime.Now,
            };
            await this.synchronizationLogRepository.AddSynchronizationLogAsync(synchronizationLog);
            this.RefreshLastSynchronization();
        }

        private void RefreshLastSynchronization()
        {
            SynchronizationLog lastLog = this.synchronizationLogRepository.GetLatestSynchronizationLogByUser(this.authenticationService.UserAuthenticationContext.UserPrincipalName);

            // When the user has no log entry, the previous values are kept unchanged.
            if (lastLog != null)
            {
                this.LastSynchronization = lastLog.SynchronizationLogDateTime;

                // MinValue means no real sync time was recorded, so HasBeenSynchronized stays
                // false in that case. The flag is only ever set to true here and is never reset.
                if (!this.LastSynchronization.Equals(DateTime.MinValue))
                {
                    this.HasBeenSynchronized = true;
                }
            }
        }

        private async void AuthenticationService_UserSignedIn(object sender, EventArgs e)
        {
            this.IsUserSignedIn = true;
            // IsSynchronizing is reused here as a busy flag. It also disables the synchronize
            // command while the initial load runs.
            this.IsSynchronizing = true;

            // Any exceptions thrown will be handled at App level.
            try
            {
                this.RefreshLastSynchronization();
                await this.FetchExamsFromDatabase();
            }
            finally
            {
                this.IsSynchronizing = false;
            }
        }

        private async Task FetchExamsFromDatabase()
        {
            string userPrincipalName = this.authenticationService.UserAuthenticationContext.UserPrincipalName;

            // Exams are grouped by ExamStateID, so each state produces exactly one ExamGroup. A
            // state with no exams produces no group.
            var fetchedExams = from exam in await this.examRepository.GetCurrentExams(userPrincipalName)
                               group exam by exam.ExamStateID into g
                               select g;

            // The old collection is emptied item by item, so bound views see removals before the
            // collection is replaced.
            while (this.CurrentExams.Count > 0)
            {
                this.CurrentExams.RemoveAt(0);
            }

            ObservableCollection<ExamGroup> currentExams = new ObservableCollection<ExamGroup>();
            foreach (var fetchedExam in fetchedExams)
            {
                // Every exam in a group shares the same key, so the first ExamStateID is the
                // group's state. The group is never empty, so FirstOrDefault does not fall back to
                // 0.
                currentExams.Add(new ExamGroup(fetchedExam.Select(g => g.ExamStateID).FirstOrDefault(), fetchedExam.ToList()));
            }

            // Assigning a new collection raises PropertyChanged for CurrentExams.
            // IsCurrentExamsEmpty is computed, so it has to be raised separately on the next line.
            this.CurrentExams = currentExams;
            this.RaisePropertyChanged(nameof(this.IsCurrentExamsEmpty));
        }

        private void AuthenticationService_UserSignedOut(object sender, EventArgs e)
        {
            this.IsUserSignedIn = false;
            // Signing out empties the list, so one user's exams are not shown to the next user.
            this.CurrentExams.Clear();

            this.RaisePropertyChanged(nameof(this.IsCurrentExamsEmpty));
        }
    }

    /// <summary>
    /// Groups the display of exam items into categories according to the <see cref="Exam"/> state.
    /// </summary>
    public class ExamGroup : List<Exam>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExamGroup"/> class.
        /// </summary>
        /// <param name="examState">Category for the exam states.</param>
        /// <param name="exams">Exams with the corresponding <see cref="ExamState"/>.</param>
        public ExamGroup(int examState, List<Exam> exams)
            : base(exams)
        {
            this.ExamState = examState;
        }

        /// <summary>
        /// Contains the exam state ID.
        /// </summary>
        public int ExamState { get; private set; }
    }
}
