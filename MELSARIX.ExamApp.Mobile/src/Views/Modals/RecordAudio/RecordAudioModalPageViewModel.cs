/*
 * Runs a modal that records audio for an oral exam, either as a new recording or by continuing an
 * existing one, and keeps the attendee links and file metadata in the local database up to date.
 * Initialize reads the exam and an optional existing file, and the attendee dialog fills
 * SelectedAttendees. Starting or continuing a recording runs the recorder, the stopwatch-driven
 * display loop and the 30-second caching timer together; pausing and resuming switch all three.
 * Close, submit and delete only ask for confirmation and navigate back with a flag. The saving,
 * deleting and attendee updates happen later in Destroy, which then releases the semaphore that
 * was handed back with the navigation parameters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.Extensions.Logging;
using MELSARIX.ExamApp.Mobile.Context.Models;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Attendees;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.OralExamFiles;
using MELSARIX.ExamApp.Mobile.Core.LocalAudioFileHandling;
using MELSARIX.ExamApp.Mobile.PlatformServices;
using MELSARIX.ExamApp.Mobile.Resources.Localization;
using MELSARIX.ExamApp.Mobile.Views.Dialogs.AttendeeSelection;
using Prism.Commands;
using Prism.Common;
using Prism.Navigation;
using Prism.Services;
using Prism.Services.Dialogs;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace MELSARIX.ExamApp.Mobile.Views.Modals.RecordAudio
{
    public class RecordAudioModalPageViewModel : ViewModelBase
    {
        private readonly INavigationService navigationService;
        private readonly IAudioRecorder audioRecorder;
        private readonly IAudioFileHandler audioFileHandler;
        private readonly IAudioPlayer audioPlayer;
        private readonly IToastMessage toastMessage;
        private readonly IDialogService dialogService;
        private readonly IPageDialogService pageDialogService;
        private readonly IOralExamFileRepository oralExamFileRepository;
        private readonly IAttendeeRepository attendeeRepository;

        /// <summary>
        /// All attendees of the selected exam, wrapped for the selection dialog; the dialog
        /// callback replaces this list with the one the dialog returns.
        /// </summary>
        private List<AttendeeSelectionViewModel> availableAttendees;

        /// <summary>
        /// The attendees linked to the recording; Destroy and the add/remove helpers write
        /// OralExamFileID for these entries.
        /// </summary>
        private ObservableCollection<AttendeeSelectionViewModel> selectedAttendees;

        private string recordingState;

        /// <summary>
        /// Measures only the time recorded in this session: it is restarted on each start or
        /// continue and stopped while paused, so the display loop shows stored duration plus this
        /// value.
        /// </summary>
        private readonly Stopwatch RecordingStopWatch = new Stopwatch();
        /// <summary>
        /// Periodically asks the recorder to cache the audio recorded so far; it is enabled only
        /// while recording is in progress.
        /// </summary>
        private readonly System.Timers.Timer fragmentCachingTimer = new System.Timers.Timer();
        /// <summary>
        /// Starts with no permits (0, max 1) and is released once at the end of Destroy, so code
        /// holding it from the navigation parameters can wait until saving or deleting has
        /// finished.
        /// </summary>
        private readonly SemaphoreSlim destroyFinishedSemaphore = new SemaphoreSlim(0, 1);

        private bool hasRecordingStarted = false;
        private bool isRecording = false;
        private string recordingTime = "00:00";
        /// <summary>
        /// Set only when the modal is opened with an "oralExamFile" parameter; its presence drives
        /// IsExistingOralExamFile and the edit path in Destroy.
        /// </summary>
        private OralExamFile existingOralExamFile;
        /// <summary>
        /// The database row created when a new recording starts; Destroy later updates or deletes
        /// it.
        /// </summary>
        private OralExamFile generatedOralExamFile;
        private Exam selectedExam;
        /// <summary>
        /// Set by a confirmed delete and read in Destroy to choose the delete branch.
        /// </summary>
        private bool isDeletingOralExamFile;

        public RecordAudioModalPageViewModel(ILogger logger, INavigationService navigationService, IDialogService dialogService, IPageDialogService pageDialogService, IOralExamFileRepository oralExamFileRepository, IAttendeeRepository attendeeRepository, IToastMessage toastMessage, IAudioRecorder audioRecorder, IAudioFileHandler audioFileHandler, IAudioPlayer audioPlayer)
            : base(logger, navigationService)
        {
            this.navigationService = navigationService;
            this.dialogService = dialogService;
            this.pageDialogService = pageDialogService;
            this.oralExamFileRepository = oralExamFileRepository;
            this.attendeeRepository = attendeeRepository;
            this.toastMessage = toastMessage;
            this.audioRecorder = audioRecorder;
            this.audioFileHandler = audioFileHandler;
            this.audioPlayer = audioPlayer;

            InitializeCommands();
            InitializeOralExamFileFragmentCachingTimer();
        }

        /// <summary>
        /// Resets the delete flag and builds the default UI from the "selectedExam" parameter
        /// before checking for "oralExamFile", because the existing-file setup adds to the
        /// SelectedAttendees collection that the default setup creates.
        /// </summary>
        public override void Initialize(INavigationParameters parameters)
        {
            isDeletingOralExamFile = false;
            InitializeDefaultUi(parameters);

            existingOralExamFile = parameters.GetValue<OralExamFile>("oralExamFile");
            if (existingOralExamFile != null)
            {
                InitializeUiForExistingOralExamFile();
            }
        }

        public ObservableCollection<AttendeeSelectionViewModel> SelectedAttendees
        {
            get => selectedAttendees;
            set => SetProperty(ref selectedAttendees, value);
        }

        public DelegateCommand OnSelectAttendees { get; set; }

        public DelegateCommand OnStartRecording { get; set; }

        public DelegateCommand OnPauseRecording { get; set; }

        public DelegateCommand OnResumeRecording { get; set; }

        public DelegateCommand OnDeleteRecording { get; set; }

        public DelegateCommand OnSubmitRecording { get; set; }

        public DelegateCommand OnCacheAudioRecording { get; set; }

        public DelegateCommand OnCloseModal { get; set; }

        public DelegateCommand OnContinueExistingRecording { get; set; }

        public string RecordingTime
        {
            get => recordingTime;
            set => SetProperty(ref recordingTime, value);
        }

        public string RecordingState
        {
            get => recordingState;
            set => SetProperty(ref recordingState, value);
        }

        public bool HasRecordingStarted
        {
            get => hasRecordingStarted;
            set => SetProperty(ref hasRecordingStarted, value);
        }

        public bool IsRecording
        {
            get => isRecording;
            set => SetProperty(ref isRecording, value);
        }

        /// <summary>
        /// Computed with no backing setter, so the existing-file setup raises its change
        /// notification by hand.
        /// </summary>
        public bool IsExistingOralExamFile => existingOralExamFile != null;

        /// <summary>
        /// DelegateCommand takes a synchronous action, so the Task-returning handlers are wrapped
        /// in async lambdas.
        /// </summary>
        private void InitializeCommands()
        {
            OnSelectAttendees = new DelegateCommand(OnSelectAttendees_Execute);
            OnStartRecording = new DelegateCommand(async () => await OnStartRecording_Execute());
            OnDeleteRecording = new DelegateCommand(async () => await OnDeleteRecording_Execute());
            OnPauseRecording = new DelegateCommand(OnPauseRecording_Execute);
            OnResumeRecording = new DelegateCommand(OnResumeRecording_Execute);
            OnCloseModal = new DelegateCommand(async () => await OnCloseModal_Execute());
            OnSubmitRecording = new DelegateCommand(async () => await OnSubmitRecording_Execute());
            OnCacheAudioRecording = new DelegateCommand(OnCacheAudioRecording_Execute);
            OnContinueExistingRecording = new DelegateCommand(async () => await OnContinueExistingRecording_Execute());
        }

        /// <summary>
        /// 30 * 1000 ms gives a cache call every 30 seconds while the timer is enabled; it is not
        /// enabled here, only in StartRecording and ResumeRecording.
        /// </summary>
        private void InitializeOralExamFileFragmentCachingTimer()
        {
            fragmentCachingTimer.Interval = 30 * 1000;
            fragmentCachingTimer.Elapsed += OralExamFileFragmentCachingTimer_Elapsed;
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread, and this
        /// handler goes through the command to CacheAudioRecord.
        /// </summary>
        private void OralExamFileFragmentCachingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            OnCacheAudioRecording.Execute();
        }

        /// <summary>
        /// Every attendee of the exam gets a selection entry. Whether an entry can be chosen is
        /// decided later, in ApplySelectionToAvailableAttendees.
        /// </summary>
        private void InitializeDefaultUi(INavigationParameters parameters)
        {
            Title = AppResources.RecordAudio;
            SelectedAttendees = new ObservableCollection<AttendeeSelectionViewModel>();

            selectedExam = parameters.GetValue<Exam>("selectedExam");
            availableAttendees = new List<AttendeeSelectionViewModel>();
            foreach (var attendee in selectedExam.Attendees)
            {
                availableAttendees.Add(new AttendeeSelectionViewModel()
                {
                    Attendee = attendee
                });
            }
        }

        /// <summary>
        /// Shows the stored duration and pre-selects the attendees already linked to the file. For
        /// example, a Duration of 125000 ms becomes "02:05".
        /// </summary>
        private void InitializeUiForExistingOralExamFile()
        {
            Title = AppResources.EditAudioRecording;

            RaisePropertyChanged(nameof(IsExistingOralExamFile));

            var duration = TimeSpan.Zero;
            if (IsExistingOralExamFile)
            {
                duration = TimeSpan.FromMilliseconds(existingOralExamFile.Duration.Value);
            }

            RecordingTime = duration.ToString(@"mm\:ss");

            foreach (var attendee in existingOralExamFile.Attendees)
            {
                SelectedAttendees.Add(new AttendeeSelectionViewModel()
                {
                    Attendee = attendee,
                    IsSelected = true
                });
            }
        }

        /// <summary>
        /// Refreshes the flags on availableAttendees from the current selection before the dialog
        /// sees them, then passes the same list so the dialog can hand back its updated state.
        /// </summary>
        private void OnSelectAttendees_Execute()
        {
            ApplySelectionToAvailableAttendees();

            var parameters = new DialogParameters
            {
                {"availableAttendees", availableAttendees }
            };

            dialogService.ShowDialog("AttendeeSelectionDialog", parameters, CloseAttendeeSelectionDialogCallback);
        }

        /// <summary>
        /// Attendees already linked to some recording are disabled, but those currently selected
        /// are re-enabled. For example, attendee A linked elsewhere and not selected ends up
        /// IsEnabled false, while attendee B, linked to this file and selected, ends up selected
        /// and enabled. selectedAttendeeIds is a deferred query, so each Contains call walks
        /// SelectedAttendees again.
        /// </summary>
        private void ApplySelectionToAvailableAttendees()
        {
            var selectedAttendeeIds = SelectedAttendees.Select(s => s.Attendee.AttendeeID);

            availableAttendees.ForEach(a =>
            {
                a.IsSelected = false;
                a.IsEnabled = a.Attendee?.OralExamFileID == null;
            });

            availableAttendees.Where(a => selectedAttendeeIds.Contains(a.Attendee.AttendeeID))
                .ForEach(a =>
                {
                    a.IsSelected = true;
                    a.IsEnabled = true;
                });
        }

        /// <summary>
        /// A result with no parameters leaves the selection unchanged. Otherwise the dialog's list
        /// becomes the new available list, and a new collection is assigned so that SetProperty
        /// raises a change notification for SelectedAttendees.
        /// </summary>
        private void CloseAttendeeSelectionDialogCallback(IDialogResult dialogResult)
        {
            if (dialogResult.Parameters.Any())
            {
                var updatedAvailableAttendees = dialogResult.Parameters.GetValue<List<AttendeeSelectionViewModel>>("updatedAttendeeSelection");
                var updatedSelectedAttendees = updatedAvailableAttendees.Where(a => a.IsSelected)
                    .ToList();

                SelectedAttendees = new ObservableCollection<AttendeeSelectionViewModel>(updatedSelectedAttendees);
                availableAttendees = updatedAvailableAttendees;
            }
        }

        /// <summary>
        /// On UWP the microphone must be available first. If it is not, the user may open the
        /// system app settings, but the method returns in both cases without recording.
        /// </summary>
        private async Task OnStartRecording_Execute()
        {
            if (Device.RuntimePlatform == Device.UWP)
            {
                var isMicAvailable = await audioRecorder.IsMicAvailable();

                if (!isMicAvailable)
                {
                    var navigationPage = PageUtilities.GetCurrentPage(Application.Current.MainPage);
                    var goToSettings = await navigationPage.DisplayAlert(AppResources.Attention, AppResources.AllowMicro, AppResources.Yes, AppResources.No);
                    if (goToSettings)
                    {
                        await Launcher.TryOpenAsync(new Uri("ms-settings:appsfeatures-app"));
                    }

                    return;
                }
            }
            
            // With no attendees selected, recording starts only after the user confirms the
            // warning dialog; cancelling does nothing.
            if (SelectedAttendees.Any())
            {
                await StartNewRecording();
            }
            else if (await HasConfirmedRecordingWithoutSelectedAttendees())
            {
                await StartNewRecording();
            }
        }

        private async Task<bool> HasConfirmedRecordingWithoutSelectedAttendees()
        {
            return await pageDialogService.DisplayAlertAsync(AppResources.NoAttendeesSelected, AppResources.NoAttendeesSelectedMessage, AppResources.Ok, AppResources.Cancel);
        }

        /// <summary>
        /// Same attendee check as a new start, but it appends to the existing file instead of
        /// creating a new one.
        /// </summary>
        private async Task OnContinueExistingRecording_Execute()
        {
            if (SelectedAttendees.Any())
            {
                await ContinueExistingRecording();
            }
            else if (await HasConfirmedRecordingWithoutSelectedAttendees())
            {
                await ContinueExistingRecording();
            }
        }

        /// <summary>
        /// Continues recording into the existing file's Filename, which holds the recording
        /// directory name. No new database row is created here; the existing row is updated in
        /// Destroy.
        /// </summary>
        private async Task ContinueExistingRecording()
        {
            bool hasPermissionToUseMicrophone = await HasPermissionToUseMicrophone();
            if (hasPermissionToUseMicrophone)
            {
                bool hasSuccess = audioRecorder.Continue(existingOralExamFile.Filename);
                if (hasSuccess)
                {
                    StartRecording();
                }
                else
                {
                    toastMessage.Show(AppResources.StartAudioRecordingFailed);
                }
            }
        }

        /// <summary>
        /// Shared by new and continued recordings: it starts a new display loop, sets the state
        /// flags the view binds to and enables fragment caching.
        /// </summary>
        private void StartRecording()
        {
            StartRecordingTimer();

            RecordingState = AppResources.RecordingStateInProgress;
            HasRecordingStarted = true;
            IsRecording = true;

            fragmentCachingTimer.Enabled = true;
        }
        
        /// <summary>
        /// Returns the recorder's permission result unchanged and shows an explanation only when it
        /// is denied.
        /// </summary>
        private async Task<bool> HasPermissionToUseMicrophone()
        {
            bool hasPermissionToUseMicrophone = await audioRecorder.HasPermissionToUseMicrophone();
            if (!hasPermissionToUseMicrophone)
            {
                await pageDialogService.DisplayAlertAsync(AppResources.NoPermission, AppResources.YouMustAllowAccessToMicrophone, AppResources.Ok);
            }

            return hasPermissionToUseMicrophone;
        }

        /// <summary>
        /// The recorder creates a directory named from the exam number and returns its name. The UI
        /// starts recording before the database row pointing to that directory is written.
        /// </summary>
        private async Task StartNewRecording()
        {
            bool hasPermissionToUseMicrophone = await HasPermissionToUseMicrophone();
            if (hasPermissionToUseMicrophone)
            {
                (bool hasSuccess, string oralExamFileDirectoryName) = audioRecorder.Start(selectedExam.Number);
                  
                if (hasSuccess)
                {
                    StartRecording();
                    await AddOralExamFileToLocalDatabase(oralExamFileDirectoryName);
                }
                else
                {
                    toastMessage.Show(AppResources.StartAudioRecordingFailed);
                }
            }
        }

        /// <summary>
        /// Ignored unless a recording is in progress, so the recorder is not paused twice.
        /// </summary>
        private void OnPauseRecording_Execute()
        {
            if (isRecording)
            {
                PauseRecording();
            }
        }

        /// <summary>
        /// Stopping the stopwatch freezes the displayed time, and disabling the timer stops caching
        /// while paused. HasRecordingStarted stays true, so the display loop keeps running.
        /// </summary>
        private void PauseRecording()
        {
            audioRecorder.Pause();
            RecordingStopWatch.Stop();

            RecordingState = AppResources.RecordingStatePaused;
            IsRecording = false;

            fragmentCachingTimer.Enabled = false;
        }

        private void OnResumeRecording_Execute()
        {
            ResumeRecording();
        }

        /// <summary>
        /// Unlike pause, this has no guard and assumes a paused recording. The stopwatch resumes
        /// from its stopped value, so the displayed time continues from where it stopped.
        /// </summary>
        private void ResumeRecording()
        {
            audioRecorder.Resume();
            RecordingStopWatch.Start();

            RecordingState = AppResources.RecordingStateInProgress;
            IsRecording = true;
            fragmentCachingTimer.Enabled = true;
        }
        
        /// <summary>
        /// Persistence happens here when the modal is torn down, driven by the flags the commands
        /// left behind. An existing file takes the first branch even if delete was confirmed, so
        /// isDeletingOralExamFile only applies to a new recording. ResetRecordingState runs before
        /// the metadata update, and clearing HasRecordingStarted also ends the display loop.
        /// </summary>
        public override async void Destroy()
        {
            // Unhooked first so a pending 30-second tick cannot cache audio while the recorder is
            // being saved or reset; the timer itself ends with the modal.
            fragmentCachingTimer.Elapsed -= OralExamFileFragmentCachingTimer_Elapsed;
            // Disposing also stops the timer for good; this modal cannot record again after this
            // point.
            fragmentCachingTimer.Dispose();

            bool success = false;

            try
            {
                // For an existing file, the attendee links are rewritten whether or not new audio
                // was recorded. The success flag combines the metadata result with the result of
                // linking the selected attendees.
                if (IsExistingOralExamFile)
                {
                    if (HasRecordingStarted)
                    {
                        audioRecorder.Save();
                        ResetRecordingState();
                        success = await UpdateOralExamFileMetaData(existingOralExamFile);
                    }
                    else
                    {
                        success = true;
                    }
                  
                    await RemoveDeselectedAttendeesFromOralExamFile();
                    success &= await AddSelectedAttendeesToOralExamFile(existingOralExamFile.ID);
                }
                else if (isDeletingOralExamFile)
                {
                    // The recorder is reset before the row is deleted, then the local state is
                    // cleared.
                    audioRecorder.Reset();
                    success = await oralExamFileRepository.DeleteOralExamFileAsync(generatedOralExamFile);
                    generatedOralExamFile = null;
                    ResetRecordingState();
                    SelectedAttendees.Clear();
                }
                else if (HasRecordingStarted)
                {
                    audioRecorder.Save();
                    ResetRecordingState();
                    success = await UpdateOralExamFileMetaData(generatedOralExamFile);
                }
                else
                {
                    success = true;
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to save audio record.");
                success = false;
            }
            finally
            {
                // Released in finally so a waiter is never left blocked, even when saving throws;
                // this happens before the error alert is shown.
                destroyFinishedSemaphore.Release();
            }

            if (!success)
            {
                await pageDialogService.DisplayAlertAsync(AppResources.ErrorWhileModifyingOralExam, AppResources.ErrorWhileModifyingOralExamMessage, AppResources.Ok);
            }
        }

        /// <summary>
        /// Closing before any recording has started navigates back with only the semaphore and no
        /// result flag. Otherwise recording is paused while the user decides, and it resumes only
        /// if it was running before and the user cancels.
        /// </summary>
        private async Task OnCloseModal_Execute()
        {
            if (!HasRecordingStarted)
            {
                await NavigateBackAsync();
                return;
            }

            bool wasRecording = isRecording;

            if (isRecording)
            {
                PauseRecording();
            }

            var navigationConfirmed = await pageDialogService.DisplayAlertAsync(AppResources.CloseOralExamFile,
                AppResources.CloseOralExamFileMessage, AppResources.Ok, AppResources.Cancel);
            if (navigationConfirmed)
            {
                if (IsExistingOralExamFile)
                {
                    await NavigateBackAsync("hasUpdatedOralExamFile");
                }
                else
                {
                    await NavigateBackAsync("hasAddedOralExamFile");
                }
            }
            else if (wasRecording)
            {
                ResumeRecording();
            }
        }

        /// <summary>
        /// The semaphore is always passed back. A non-blank key, such as "hasAddedOralExamFile", is
        /// added with the value true so the previous page can tell what happened; the default empty
        /// string adds nothing.
        /// </summary>
        private async Task NavigateBackAsync(string navigationParameter = "")
        {
            var navigationParameters = new NavigationParameters();
            navigationParameters.Add("destroyFinishedSemaphore", this.destroyFinishedSemaphore);

            if (!string.IsNullOrWhiteSpace(navigationParameter))
            {
                navigationParameters.Add(navigationParameter, true);
            }

            await navigationService.GoBackAsync(parameters: navigationParameters, useModalNavigation: true);
        }

        /// <summary>
        /// Only sets the flag and navigates back; the recording and its row are removed later in
        /// Destroy.
        /// </summary>
        private async Task OnDeleteRecording_Execute()
        {
            bool wasRecording = isRecording;

            if (isRecording)
            {
                PauseRecording();
            }

            var confirmed = await pageDialogService.DisplayAlertAsync(AppResources.DeleteOralExamFile,
                AppResources.DeleteOralExamFileMessage, AppResources.Ok, AppResources.Cancel);
            if (confirmed)
            {
                isDeletingOralExamFile = true;
                await NavigateBackAsync("hasDeletedOralExamFile");
            }
            else if (wasRecording)
            {
                ResumeRecording();
            }
        }

        /// <summary>
        /// Confirming saves only through navigation and Destroy. The flag sent back depends on
        /// whether an existing file was being edited.
        /// </summary>
        private async Task OnSubmitRecording_Execute()
        {
            bool wasRecording = isRecording;

            if (isRecording)
            {
                PauseRecording();
            }

            var confirmed = await pageDialogService.DisplayAlertAsync(AppResources.SaveOralExamFile,
                AppResources.SaveOralExamFileMessage, AppResources.Ok, AppResources.Cancel);
            if (confirmed)
            {
                if (IsExistingOralExamFile)
                {
                    await NavigateBackAsync("hasUpdatedOralExamFile");
                }
                else
                {
                    await NavigateBackAsync("hasAddedOralExamFile");
                }
            }
            else if (wasRecording)
            {
                ResumeRecording();
            }
        }

        /// <summary>
        /// Clearing HasRecordingStarted also makes the display loop return false and stop.
        /// </summary>
        private void ResetRecordingState()
        {
            RecordingStopWatch.Reset();
            RecordingState = null;
            HasRecordingStarted = false;
            IsRecording = false;
        }

        /// <summary>
        /// Attendees linked to the stored file but no longer selected are unlinked one at a time.
        /// For example, if the stored attendees are A and B and the selection is A and C, B loses
        /// its OralExamFileID; C is linked afterwards by AddSelectedAttendeesToOralExamFile.
        /// </summary>
        private async Task RemoveDeselectedAttendeesFromOralExamFile()
        {
            var selectedAttendeeIds = SelectedAttendees.Select(a => a.Attendee.AttendeeID).ToList();

            var deselectedAttendees = existingOralExamFile.Attendees.Where(a => !selectedAttendeeIds.Contains(a.AttendeeID));

            foreach (var attendee in deselectedAttendees)
            {
                attendee.OralExamFileID = null;
                await attendeeRepository.UpdateAttendee(attendee);
            }
        }

        /// <summary>
        /// Damaged fragments are deleted before size and duration are measured, so both values
        /// describe only the remaining fragments. Failures while measuring return false without
        /// writing anything, while exceptions from the repository update are left to the caller.
        /// Duration is read elsewhere as milliseconds.
        /// </summary>
        private async Task<bool> UpdateOralExamFileMetaData(OralExamFile oralExamFile)
        {
            try
            {
                if (!audioPlayer.IsOralExamFilePlayable(oralExamFile.Filename, out var damagedFragmentPaths))
                {
                    audioFileHandler.DeleteOralExamFileFragments(damagedFragmentPaths);
                }
                oralExamFile.FragmentsByteSize = audioFileHandler.GetTotalByteSizeOfOralExamFileFragmentsFromDirectory(oralExamFile.Filename);
                oralExamFile.Duration = audioPlayer.GetTotalOralExamFileDuration(oralExamFile.Filename);
            }
            catch (Exception e)
            {
                Logger.LogError(e, $"Failed to update OralExamFile metadata in Exam '{selectedExam.ExamID}'.");
                return false;
            }

            return await oralExamFileRepository.UpdateOralExamFileAsync(oralExamFile);
        }

        private void OnCacheAudioRecording_Execute()
        {
            audioRecorder.CacheAudioRecord();
        }

        /// <summary>
        /// generatedOralExamFile is assigned before the insert, so Destroy can still update or
        /// delete it if the insert fails. The method returns true only if both the insert and the
        /// attendee linking succeed.
        /// </summary>
        private async Task<bool> AddOralExamFileToLocalDatabase(string oralExamFileDirectoryName)
        {
            var oralExamFileId = Guid.NewGuid();

            generatedOralExamFile = new OralExamFile()
            {
                ID = oralExamFileId,
                ExamID = selectedExam.ExamID,
                Filename = oralExamFileDirectoryName
            };

            try
            { 
                if (await oralExamFileRepository.AddOralExamFileAsync(generatedOralExamFile))
                {
                    if (await AddSelectedAttendeesToOralExamFile(oralExamFileId))
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, $"Failed to add OralExamFile with selected attendees to local database.");
                return false;
            }

            return false;
        }

        /// <summary>
        /// Stops at the first failed update, and attendees earlier in the list keep the new ID. An
        /// empty selection returns true.
        /// </summary>
        private async Task<bool> AddSelectedAttendeesToOralExamFile(Guid oralExamFileId)
        {
            foreach (var attendeeSelection in SelectedAttendees)
            {
                try
                {
                    attendeeSelection.Attendee.OralExamFileID = oralExamFileId;
                    if (!await attendeeRepository.UpdateAttendee(attendeeSelection.Attendee))
                    {
                        return false;
                    }
                }
                catch (Exception e)
                {
                    Logger.LogError(e, $"Failed to update attendee with OralExamFileId.");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Drives the on-screen timer. Device.StartTimer keeps running for as long as the callback
        /// returns true, which it does until ResetRecordingState, when the modal is torn down,
        /// clears HasRecordingStarted. A new loop is started on every start or continue.
        /// </summary>
        private void StartRecordingTimer()
        {
            // On UWP the callback runs every 0.1 s; elsewhere the interval is zero.
            TimeSpan totalTime = new TimeSpan();
            TimeSpan initialTime = TimeSpan.Zero;
            var timeoutInterval = Device.RuntimePlatform == Device.UWP ? TimeSpan.FromSeconds(0.1) : TimeSpan.FromMilliseconds(0);

            // Restart sets the stopwatch to zero, so a continued recording counts only new time on
            // top of the stored duration.
            RecordingStopWatch.Restart();

            Device.StartTimer(timeoutInterval /* Interval */, () =>
            {
                var currentTime = RecordingStopWatch.Elapsed;

                if (IsExistingOralExamFile)
                {
                    // For example, a stored Duration of 65000 ms plus 10 s on the stopwatch gives
                    // 75 s, shown as "01:15". Only the minutes and seconds components are
                    // formatted, so hours do not appear.
                    initialTime = TimeSpan.FromMilliseconds(existingOralExamFile.Duration.Value);
                }

                // Once ResetRecordingState clears this flag, totalTime is no longer updated, the
                // display stays at its last value and the loop ends.
                if (HasRecordingStarted)
                {
                    totalTime = initialTime + currentTime;
                }

                RecordingTime = totalTime.ToString(@"mm\:ss");
                return HasRecordingStarted;
            });
        }
    }
}
