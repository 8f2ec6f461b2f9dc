using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MELSARIX.ExamApp.Mobile.Context.Models;
using MELSARIX.ExamApp.Mobile.Core.Authentication;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Exams;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.OralExamFiles;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Protocols;
using MELSARIX.ExamApp.Mobile.PlatformServices;
using MELSARIX.ExamApp.Mobile.Core.LocalAudioFileHandling;
using MELSARIX.ExamApp.Mobile.Events;
using MELSARIX.ExamApp.Mobile.Resources.Localization;
using Prism.AppModel;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;
using Microsoft.Extensions.Logging;
using MELSARIX.ExamApp.Mobile.Context.Enums;

namespace MELSARIX.ExamApp.Mobile.Views.SelectedExam.TabPages.OralExamOverview
{
    public class OralExamOverviewPageViewModel : ViewModelBase, IPageLifecycleAware
    {
        /// <summary>
        /// The navigation service
        /// </summary>
        private readonly INavigationService navigationService;
        /// <summary>
        /// The page dialog service
        /// </summary>
        private readonly IPageDialogService pageDialogService;
        /// <summary>
        /// The oral exam file repository
        /// </summary>
        private readonly IOralExamFileRepository oralExamFileRepository;
        /// <summary>
        /// The exam repository
        /// </summary>
        private readonly IExamRepository examRepository;
        /// <summary>
        /// The audio player
        /// </summary>
        private readonly IAudioPlayer audioPlayer;
        /// <summary>
        /// The toast message
        /// </summary>
        private readonly IToastMessage toastMessage;
        /// <summary>
        /// The audio file handler
        /// </summary>
        private readonly IAudioFileHandler audioFileHandler;
        /// <summary>
        /// The event aggregator
        /// </summary>
        private readonly IEventAggregator eventAggregator;
        /// <summary>
        /// The authentication service
        /// </summary>
        private readonly IAuthenticationService authenticationService;
        /// <summary>
        /// The protocol repository
        /// </summary>
        private readonly IProtocolRepository protocolRepository;
        /// <summary>
        /// The timer cancellation token source
        /// </summary>
        private CancellationTokenSource stopCancellationTokenSource;
        /// <summary>
        /// The selected exam
        /// </summary>
        private Exam selectedExam;
        /// <summary>
        /// A value indicating whether this instance is fully accessible.
        /// </summary>
        private bool isFullyAccessible;
        /// <summary>
        /// The access message.
        /// </summary>
        private string accessMessage;
        /// <summary>
        /// A value indicating whether this instance is completed.
        /// </summary>
        private bool isReadOnly;
        /// <summary>
        /// A value indicating whether the complete button is visible.
        /// </summary>
        private bool completeButtonVisible;
        /// <summary>
        /// The oral exam files
        /// </summary>
        private List<OralExamFile> oralExamFiles;
        /// <summary>
        /// The semaphore
        /// </summary>
        private readonly SemaphoreSlim navigationSemaphore = new SemaphoreSlim(1);

        /// <summary>
        /// Initializes a new instance of the <see cref="OralExamOverviewPageViewModel"/> class.
        /// </summary>
        /// <param name="navigationService">The navigation service.</param>
        /// <param name="pageDialogService">The page dialog service.</param>
        /// <param name="oralExamFileRepository">The oral exam file repository.</param>
        /// <param name="examRepository">The exam repository.</param>
        /// <param name="audioPlayer">The audio player.</param>
        /// <param name="toastMessage">The toast message.</param>
        /// <param name="audioFileHandler">The audio file handler.</param>
        /// <param name="eventAggregator">The event aggregator.</param>
        /// <param name="authenticationService">The authentication service.</param>
        /// <param name="protocolRepository">The protocol repository.</param>
        public OralExamOverviewPageViewModel(
            ILogger logger,
            INavigationService navigationService,
            IPageDialogService pageDialogService,
            IOralExamFileRepository oralExamFileRepository,
            IExamRepository examRepository,
            IAudioPlayer audioPlayer,
            IToastMessage toastMessage,
            IAudioFileHandler audioFileHandler,
            IEventAggregator eventAggregator,
            IAuthenticationService authenticationService,
            IProtocolRepository protocolRepository
            )
            : base(logger, navigationService)
        {
            this.navigationService = navigationService;
            this.pageDialogService = pageDialogService;
            this.oralExamFileRepository = oralExamFileRepository;
            this.examRepository = examRepository;
            this.audioPlayer = audioPlayer;
            this.toastMessage = toastMessage;
            this.audioFileHandler = audioFileHandler;
            this.eventAggregator = eventAggregator;
            this.authenticationService = authenticationService;
            this.protocolRepository = protocolRepository;

            this.OnOpenRecordAudioModal = new DelegateCommand(async () => await this.OnOpenRecordAudioModal_Execute());

            this.OnStartPlayingAudio = new DelegateCommand<OralExamFile>(async (audioFile) => await this.OnStartPlayingAudio_Execute(audioFile));

            this.OnStopPlayingAudio = new DelegateCommand<OralExamFile>(async (audioFile) => await this.OnStopPlayingAudio_Execute(audioFile));

            this.OnDeleteOralExamFile = new DelegateCommand<OralExamFile>(async (oralExamFile) => await this.OnDeleteOralExamFile_Execute(oralExamFile));

            this.OnEditOralExamFile = new DelegateCommand<OralExamFile>(async (oralExamFile) => await this.OnEditOralExamFile_Execute(oralExamFile));

            this.OnCompleteExam = new DelegateCommand(this.OnCompleteExam_Execute);

            this.DragStartCommand = new DelegateCommand<OralExamFile>(async (oralExamFile) => await this.DragStarted(oralExamFile));

            this.DragStoppedCommand = new DelegateCommand<OralExamFile>(async (oralExamFile) => await this.DragStopped(oralExamFile));

            this.OnExportOralExams = new DelegateCommand(() => this.ExportOralExams());
        }

        /// <summary>
        /// Loads the exam's files, then brings each file's stored byte size and duration in line
        /// with the fragments on disk. It runs on initialize, on navigation back and on appearing,
        /// so it has to stay cheap when nothing has changed.
        /// </summary>
        private async Task InitDurationAndByteSize()
        {
            this.OralExamFiles = await this.oralExamFileRepository.GetOralExamFilesByExamIdAsync(this.selectedExam.ExamID);
            this.RaisePropertyChanged(nameof(IsOralExamFilesEmpty));

            // The repository may return null; IsOralExamFilesEmpty treats null the same as an
            // empty list.
            if (this.OralExamFiles == null)
            {
                return;
            }

            var anyFileUpdated = false;

            foreach (var oralExamFile in this.OralExamFiles)
            {
                try
                {
                    var directory = oralExamFile.Filename?.Replace(".zip", "");

                    if (string.IsNullOrEmpty(directory))
                    {
                        continue;
                    }

                    // From Finished on, the payload stored with the file is unpacked into its
                    // fragment directory before sizes are read, so the directory reflects the
                    // stored recording rather than whatever was left on the device.
                    if (this.selectedExam.ExamStateID >= (int)ExamState.Finished)
                    {
                        this.audioFileHandler.UnzipOralExamFileFragments(directory, oralExamFile.Payload);
                    }

                    var fragmentsByteSize = this.audioFileHandler.GetTotalByteSizeOfOralExamFileFragmentsFromDirectory(directory);
                    // Metadata is only recomputed when fragments exist on disk and their total
                    // size differs from the stored value; a size of 0 (no fragments) leaves the
                    // stored duration and size untouched.
                    if (fragmentsByteSize > 0 && fragmentsByteSize != oralExamFile.FragmentsByteSize)
                    {
                        if (!this.audioPlayer.IsOralExamFilePlayable(directory, out var damagedFragmentPaths))
                        {
                            // Damaged fragments are removed before size and duration are read
                            // again, so the stored values describe only the fragments that remain
                            // playable; the 20*1024 value is passed on to the handler as given.
                            this.audioFileHandler.DeleteOralExamFileFragments(damagedFragmentPaths,20*1024);
                        }

                        // Size and duration are read a second time because the deletion above may
                        // have changed the directory since the first measurement.
                        oralExamFile.FragmentsByteSize = this.audioFileHandler.GetTotalByteSizeOfOralExamFileFragmentsFromDirectory(directory);
                        oralExamFile.Duration = this.audioPlayer.GetTotalOralExamFileDuration(directory);
                        anyFileUpdated = true;

                        await this.oralExamFileRepository.UpdateOralExamFileAsync(oralExamFile);
                    }
                }
                catch (Exception ex)
                {
                    this.Logger.LogError(ex, $"Failed to update metadata of oral exam file '{oralExamFile?.Filename}' in exam '{this.selectedExam.ExamID}'.");
                }
            }           

            // The list is only reloaded from the repository when at least one file was written
            // back, which avoids a second query and a rebind of the whole list on every
            // appearance.
            if (anyFileUpdated)
            {
                this.OralExamFiles = await this.oralExamFileRepository.GetOralExamFilesByExamIdAsync(this.selectedExam.ExamID);
                this.RaisePropertyChanged(nameof(IsOralExamFilesEmpty));
            }
        }

        public override async void Initialize(INavigationParameters parameters)
        {
            this.selectedExam = parameters.GetValue<Exam>("selectedExam");

            this.IsFullyAccessible = false;
            this.AccessMessage = string.Format(AppResources.AccessToExamWithDateTime, this.selectedExam.AccessDate.ToString("dd.MM.yyyy"), this.selectedExam.AccessDate.ToString("HH:mm"));

            // Metadata is refreshed before the access flags are set, so the list is populated by
            // the time the buttons become usable.
            await this.InitDurationAndByteSize();

            // The exam is fully accessible only when it is not yet Finished and its access date has
            // passed; from Finished on the page is read-only and the button switches to resync.
            if (this.selectedExam.ExamStateID < (int)ExamState.Finished && this.selectedExam.AccessDate <= DateTime.Now)
            {
                this.IsFullyAccessible = true;
                this.CompleteButtonVisible = true;
            }

            if (this.selectedExam.ExamStateID >= (int)ExamState.Finished)
            {
                this.IsReadOnly = true;
                this.CompleteButtonVisible = true;
            }
        }

        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            var fileAdded = parameters.GetValue<bool>("hasAddedOralExamFile");
            var fileUpdated = parameters.GetValue<bool>("hasUpdatedOralExamFile");
            var fileDeleted = parameters.GetValue<bool>("hasDeletedOralExamFile");
            var destroyFinishedSemaphore = parameters.GetValue<SemaphoreSlim>("destroyFinishedSemaphore");

            if (fileAdded)
            {
                this.toastMessage.Show(AppResources.OralExamFileSuccessfullyAdded);
            }
            else if (fileUpdated)
            {
                this.toastMessage.Show(AppResources.OralExamFileSuccessfullyUpdated);
            }
            else if(fileDeleted)
            {
                this.toastMessage.Show(AppResources.OralExamFileDeleteSuccess);
            }

            // When the previous page hands over a semaphore, the refresh waits until that page
            // signals its teardown is finished, so fragments it is still writing or deleting are
            // not measured half-done.
            if (destroyFinishedSemaphore != null)
            {
                await destroyFinishedSemaphore.WaitAsync();
            }

            await InitDurationAndByteSize();
        }

        /// <summary>
        /// Gets or sets the access message.
        /// </summary>
        public string AccessMessage
        {
            get { return this.accessMessage; }
            set { this.SetProperty(ref this.accessMessage, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is fully accessible.
        /// </summary>
        public bool IsFullyAccessible
        {
            get { return this.isFullyAccessible; }
            set { this.SetProperty(ref this.isFullyAccessible, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is read only.
        /// </summary>
        public bool IsReadOnly
        {
            get { return this.isReadOnly; }
            set 
            { 
                this.SetProperty(ref this.isReadOnly, value);
                this.RaisePropertyChanged(nameof(this.CompleteButtonString));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the complete button is visible.
        /// </summary>
        public bool CompleteButtonVisible
        {
            get { return this.completeButtonVisible; }
            set { this.SetProperty(ref this.completeButtonVisible, value); }
        }

        /// <summary>
        /// Gets the complete button string
        /// </summary>
        public string CompleteButtonString => this.IsReadOnly ? AppResources.Resync : AppResources.CompleteExam;

        /// <summary>
        /// Gets or sets the oral exam files.
        /// </summary>
        public List<OralExamFile> OralExamFiles
        {
            get { return this.oralExamFiles; }
            set { this.SetProperty(ref this.oralExamFiles, value); } 
        }

        /// <summary>
        /// Gets a value indicating whether this instance is oral exam files empty.
        /// </summary>
        public bool IsOralExamFilesEmpty => this.OralExamFiles == null || this.OralExamFiles.Count == 0;

        /// <summary>
        /// Gets or sets the on open record audio modal.
        /// </summary>
        public DelegateCommand OnOpenRecordAudioModal { get; set; }

        /// <summary>
        /// Gets or sets the on start playing audio.
        /// </summary>
        public DelegateCommand<OralExamFile> OnStartPlayingAudio { get; set; }

        /// <summary>
        /// Gets or sets the on stop playing audio.
        /// </summary>
        public DelegateCommand<OralExamFile> OnStopPlayingAudio { get; set; }

        /// <summary>
        /// Gets or sets the on delete oral exam file.
        /// </summary>
        public DelegateCommand<OralExamFile> OnDeleteOralExamFile { get; set; }

        /// <summary>
        /// Gets or sets the on edit oral exam file.
        /// </summary>
        public DelegateCommand<OralExamFile> OnEditOralExamFile { get; set; }

        /// <summary>
        /// Gets or sets the on complete exam or resync exam
        /// </summary>
        public DelegateCommand OnCompleteExam { get; set; }

        /// <summary>
        /// Gets or sets the drag start command.
        /// </summary>
        public DelegateCommand<OralExamFile> DragStartCommand { get; set; }

        /// <summary>
        /// Gets or sets the drag stop command.
        /// </summary>
        public DelegateCommand<OralExamFile> DragStoppedCommand { get; set; }

        /// <summary>
        /// Gets or sets the on export oral exams.
        /// </summary>
        public DelegateCommand OnExportOralExams { get; set; }

        /// <summary>
        /// On open record audio modal_ execute.
        /// </summary>
        /// <returns>The async</returns>
        private async Task OnOpenRecordAudioModal_Execute()
        {
            // Wait(0) returns at once instead of queueing, so a double tap opens the modal only
            // once; the finally block always releases the slot.
            if (!this.navigationSemaphore.Wait(0))
            {
                return;
            }

            try
            {
                var exam = await this.examRepository.GetExamById(this.selectedExam.ExamID);
                var navigationParam = new NavigationParameters
                {
                    { "selectedExam", exam }
                };

                await this.navigationService.NavigateAsync($"RecordAudioModalPage", navigationParam, useModalNavigation: true);
            }
            finally
            {
                this.navigationSemaphore.Release();
            }
        }

        /// <summary>
        /// On start playing audio_ execute
        /// </summary>
        /// <returns>The async</returns>
        private async Task OnStartPlayingAudio_Execute(OralExamFile audioFile)
        {
            // Any running completion timer is cancelled first, so a timer from a previous file
            // cannot stop the newly started one.
            this.stopCancellationTokenSource?.Cancel();

            foreach (var oralExamFile in this.OralExamFiles)
            {
                if (oralExamFile.Equals(audioFile))
                {
                    oralExamFile.IsPlaying = true;
                }
                else
                {
                    oralExamFile.IsPlaying = false;
                }
            }

            // A missing or zero duration marks the recording as unplayable; every file is reset to
            // not playing so no play state stays set.
            if (audioFile?.Duration == null || audioFile.Duration <= 0)
            {
                this.toastMessage.Show(AppResources.AudioRecordingDamaged + " " + AppResources.PlayingNotPossible);
                this.OralExamFiles?.ForEach(file => file.IsPlaying = false);
                return;
            }

            
            // Damaged fragments are logged in the protocol but do not block playback; their paths
            // are passed to the player along with the file.
            if (!this.audioPlayer.IsOralExamFilePlayable((audioFile?.Filename)?.Replace(".zip", ""), out var damagedFragmentPaths) 
                && damagedFragmentPaths != null
                && damagedFragmentPaths.Count > 0)
            {
                await CreateAndSaveProtocolEntry(ProtocolState.Error, audioFile, $"Start playing oral exam file with {damagedFragmentPaths.Count} damaged audio fragments.");
            }

            // A positive ElapsedTime resumes from that offset in milliseconds; for example, 30000
            // resumes 30 seconds in.
            if (audioFile.ElapsedTime > 0)
            {
                this.audioPlayer.PlayOralExamFrom(audioFile?.Filename?.Replace(".zip", ""), (int)audioFile?.ElapsedTime, damagedFragmentPaths);
            }
            else
            {
                this.audioPlayer.PlayOralExam(audioFile?.Filename?.Replace(".zip", ""), damagedFragmentPaths);
            }
            
            // The completion timer is started only after playback has begun, and the protocol
            // entry is written last.
            this.OralExamFileCompletionTimer(audioFile);

            await CreateAndSaveProtocolEntry(ProtocolState.Start, audioFile);
        }

        /// <summary>
        /// On stop playing audio_ execute.
        /// </summary>
        /// <returns>The async.</returns>
        private async Task OnStopPlayingAudio_Execute(OralExamFile audioFile)
        {
            // Stopping resets ElapsedTime to 0, so the next play starts from the beginning, while
            // a drag only pauses and keeps the offset.
            audioFile.IsPlaying = false;

            this.audioPlayer.StopOralExam();

            this.stopCancellationTokenSource?.Cancel();

            audioFile.ElapsedTime = 0;

            await CreateAndSaveProtocolEntry(ProtocolState.Stop, audioFile);
        }

        /// <summary>
        /// Tracks the elapsed playback time and stops the playback when the oral exam file has been played completely.
        /// </summary>
        /// <param name="audioFile"></param>
        private void OralExamFileCompletionTimer(OralExamFile audioFile)
        {
            if(audioFile == null || !audioFile.Duration.HasValue)
            {
                return;
            }

            if(this.stopCancellationTokenSource != null) 
            { 
                this.stopCancellationTokenSource.Cancel(); 
            }
            // A new token source replaces the old one, so only the most recent playback's timer is
            // able to keep running.
            this.stopCancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = this.stopCancellationTokenSource.Token;

            Func<bool> timerElapsedEvent = () =>
            {
                if (audioFile.ElapsedTime < audioFile.Duration && audioFile.IsPlaying is true)
                {
                    audioFile.ElapsedTime += 1000;
                }

                if (audioFile.ElapsedTime >= audioFile.Duration)
                {
                    this.OnStopPlayingAudio_Execute(audioFile);
                }

                // Returning false ends the Device.StartTimer loop, which happens either on
                // cancellation or once the file is no longer playing.
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }
                else
                {
                    return audioFile.IsPlaying is true;
                }
            };

            // On UWP the timer is a Task.Delay loop on a background task rather than
            // Device.StartTimer; the loop only ends when cancellation is requested.
            if(Device.RuntimePlatform == Device.UWP)
            {
                _ = Task.Run(async () => {
                    while (true)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(1));
                        if (audioFile.ElapsedTime < audioFile.Duration && audioFile.IsPlaying is true)
                        {
                            audioFile.ElapsedTime += 1000;
                        }
                        if(audioFile.ElapsedTime >= audioFile.Duration)
                        {
                            _ = this.OnStopPlayingAudio_Execute(audioFile);
                        }if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }
                    }
                    await Task.Delay(audioFile.Duration.Value, cancellationToken);
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        await this.OnStopPlayingAudio_Execute(audioFile);
                    }
                });
                return;
            }

            _ = Task.Run(async () => {
                Device.StartTimer(TimeSpan.FromSeconds(1), timerElapsedEvent);
                // Besides the ticking timer, a delay of the full duration stops playback as a
                // fallback unless it has been cancelled first.
                await Task.Delay(audioFile.Duration.Value, cancellationToken);
                if (!cancellationToken.IsCancellationRequested)
                {
                    await this.OnStopPlayingAudio_Execute(audioFile);
                }
            });
        }

        /// <summary>
        /// On delete oral exam file_ execute
        /// </summary>
        /// <returns>The async</returns>
        private async Task OnDeleteOralExamFile_Execute(OralExamFile oralExamFile)
        {
            var userResponse = await this.pageDialogService.DisplayAlertAsync(AppResources.DeleteOralExamFile, AppResources.DeleteOralExamFileMessage, AppResources.Ok, AppResources.Cancel);

            if(userResponse)
            {
                // Fragments are removed from the device only after the repository delete succeeds;
                // if removing them fails, the database entry is already gone and only a toast
                // reports the failure.
                if (await oralExamFileRepository.DeleteOralExamFileAsync(oralExamFile))
                {
                    try
                    {
                        this.audioFileHandler.DeleteOralExamFileFragmentsDirectory(oralExamFile.Filename);
                        this.toastMessage.Show(AppResources.OralExamFileDeleteSuccess);
                    }
                    catch (Exception e)
                    {
                        this.Logger.LogError(e, "Failed to delete OralExamFileFragmentsDirectory from device.");
                        this.toastMessage.Show(AppResources.OralExamFileFragmentsDeleteFailed);
                    }
                        
                    // The list is reloaded after a successful delete even when removing the
                    // fragments failed, so the deleted entry disappears from the view.
                    this.OralExamFiles = await this.oralExamFileRepository.GetOralExamFilesByExamIdAsync(this.selectedExam.ExamID);
                    this.RaisePropertyChanged(nameof(IsOralExamFilesEmpty));
                }
                else
                {
                    this.toastMessage.Show(AppResources.OralExamFileDeleteFailed);
                }
            }
        }

        /// <summary>
        /// On edit oral exam file_ execute.
        /// </summary>
        /// <returns>The async.</returns>
        private async Task OnEditOralExamFile_Execute(OralExamFile oralExamFile)
        {
            if (!this.navigationSemaphore.Wait(0))
            {
                return;
            }

            try
            {
                // The exam is read again from the repository, so the modal receives its current
                // state rather than the instance captured when this page was initialized.
                var exam = await this.examRepository.GetExamById(this.selectedExam.ExamID);

                var navigationParams = new NavigationParameters
            {
                { "selectedExam", exam },
                { "oralExamFile", oralExamFile }
            };
                await this.navigationService.NavigateAsync($"RecordAudioModalPage", navigationParams, useModalNavigation: true);
            }
            catch (Exception e)
            {
                this.Logger.LogError(e, "Failed to edit existing OralExamFile.");
                this.toastMessage.Show(AppResources.AudioRecordingDamaged + " " + AppResources.EditingNotPossible);
                return;
            }
            finally
            {
                this.navigationSemaphore.Release();
            }
        }


        /// <summary>
        /// On Complete Exam or Resync Exam_ execute
        /// </summary>
        /// <returns>The complete exam or resynce exam</returns>
        private void OnCompleteExam_Execute()
        {
            // The same button completes an editable exam and resyncs a read-only one; the work
            // itself is done by subscribers of the published events.
            if (!this.IsReadOnly)
            {
                this.eventAggregator.GetEvent<FinishExamRaisedEvent>().Publish();
            }
            else
            {
                this.eventAggregator.GetEvent<ResyncExamRaisedEvent>().Publish();
            }
        }

        /// <summary>
        /// On appearing
        /// </summary>
        public async void OnAppearing()
        {
            await InitDurationAndByteSize();
        }

        /// <summary>
        /// On Disappearing
        /// </summary>
        public void OnDisappearing()
        {
            // Leaving the page cancels the timer, clears every play flag and stops the player, so
            // audio never continues on another page.
            this.stopCancellationTokenSource?.Cancel();

            foreach (var oralExamFile in this.oralExamFiles ?? new List<OralExamFile>())
            {
                oralExamFile.IsPlaying = false;
            }

            this.audioPlayer.StopOralExam();
        }

        /// <summary>
        /// Creates a protocol entry and saves it in the sqlite database
        /// </summary>
        /// <param name="protocolState"></param>
        /// <param name="oralExamFile"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        private async Task<bool> CreateAndSaveProtocolEntry(ProtocolState protocolState, OralExamFile oralExamFile, string message = null)
        {

            // Each protocol entry records the exam, this module, the current local time, the file
            // name and the signed-in user's principal name.
            var protocol = new Protocol
            {
                ExamID = oralExamFile.ExamID,
                ExamModule = Module.Oral,
                ProtocolDate = DateTime.Now,
                FileName = oralExamFile.Filename,
                Username = authenticationService.UserAuthenticationContext.UserPrincipalName,
                ProtocolStateID = (int)protocolState
            };

            // The message is only set when one is given, so entries without a message leave the
            // property at its default.
            if (message != null)
            {
                protocol.Message = message;
            }

            return await protocolRepository.AddProtocolEntry(protocol);
        }

        public async Task DragStarted(OralExamFile oralExamFile)
        {
            if (oralExamFile == null)
            {
                return;
            }

            // Starting a drag pauses playback but keeps ElapsedTime, so the position chosen by the
            // drag takes effect when playback resumes.
            if (oralExamFile.IsPlaying is true)
            {
                oralExamFile.IsPlaying = false;

                this.audioPlayer.StopOralExam();

                this.stopCancellationTokenSource?.Cancel();
            }

        }

        public async Task DragStopped(OralExamFile oralExamFile)
        {
            if (oralExamFile == null)
            {
                return;
            }
            // Ending a drag restarts playback from the file's current ElapsedTime.
            await OnStartPlayingAudio_Execute(oralExamFile);
        }

        /// <summary>
        /// Export oral exams
        /// </summary>
        public void ExportOralExams()
        {
            this.eventAggregator.GetEvent<ShareRaisedEvent>().Publish();
        }
    }
}
