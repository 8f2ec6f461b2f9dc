/*
 * View model for a page that shows one exam and turns three aggregator events into its finish,
 * resync and share actions. Initialize reads the exam from the navigation parameters, subscribes
 * the handlers, and may ask the user about flight mode. Finishing checks the exam, asks for
 * confirmation, saves it as Finished, then hands it to SynchronizeExamToWebApi, which uploads the
 * exam and its oral exam files, saves the new state and goes back. Resync takes the same upload
 * path with a flag set. Share zips the oral exam files for the system share sheet. Destroy
 * releases the subscription tokens that Initialize stored, so Initialize must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MELSARIX.ExamApp.Mobile.Context.Enums;
using MELSARIX.ExamApp.Mobile.Context.Models;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Exams;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.OralExamFiles;
using MELSARIX.ExamApp.Mobile.Core.LocalAudioFileHandling;
using MELSARIX.ExamApp.Mobile.Core.Synchronization;
using MELSARIX.ExamApp.Mobile.Events;
using MELSARIX.ExamApp.Mobile.PlatformServices;
using MELSARIX.ExamApp.Mobile.Resources.Localization;
using Prism.Common;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using Prism.Services.Dialogs;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace MELSARIX.ExamApp.Mobile.Views.SelectedExam
{
    public class ExamMainPageViewModel : ViewModelBase
    {
        private readonly INavigationService navigationService;
        private readonly IEventAggregator eventAggregator;
        private readonly IPageDialogService pageDialogService;
        private readonly IDialogService dialogService;
        private readonly IExamRepository examRepository;
        private readonly IOralExamFileRepository oralExamFileRepository;
        private readonly ISynchronizationService synchronizationService;
        private readonly IAudioFileHandler audioFileHandler;
        private readonly IAirPlaneMode airPlaneMode;
        private readonly IToastMessage toastMessage;
        /// <summary>
        /// The exam passed in by navigation; every handler reads it, and Share replaces its file
        /// list and state.
        /// </summary>
        private Exam selectedExam;

        /// <summary>
        /// The event objects and their tokens are kept so that Destroy can unsubscribe exactly
        /// these handlers.
        /// </summary>
        private FinishExamRaisedEvent finishExamRaisedEvent;
        private ResyncExamRaisedEvent resyncExamRaisedEvent;
        private ShareRaisedEvent shareRaisedEvent;
        private SubscriptionToken finishExamRaisedSubscriptionToken;
        private SubscriptionToken resyncExamRaisedEventSubscriptionToken;
        private SubscriptionToken shareRaisedEventSubscriptionToken;

        public ExamMainPageViewModel(
            ILogger logger,
            INavigationService navigationService,
            IEventAggregator eventAggregator,
            IPageDialogService pageDialogService,
            IDialogService dialogService,
            IExamRepository examRepository,
            IOralExamFileRepository oralExamFileRepository,
            ISynchronizationService synchronizationService,
            IAudioFileHandler audioFileHandler,
            IAirPlaneMode airPlaneMode,
            IToastMessage toastMessage)
            : base(logger, navigationService)
        {
            this.navigationService = navigationService;
            this.eventAggregator = eventAggregator;
            this.pageDialogService = pageDialogService;
            this.dialogService = dialogService;
            this.examRepository = examRepository;
            this.oralExamFileRepository = oralExamFileRepository;
            this.synchronizationService = synchronizationService;
            this.audioFileHandler = audioFileHandler;
            this.airPlaneMode = airPlaneMode;
            this.toastMessage = toastMessage;
        }

        public override void Initialize(INavigationParameters parameters)
        {
            // The caller must pass an Exam under the key selectedExam, because the next line
            // dereferences it.
            this.selectedExam = parameters.GetValue<Exam>("selectedExam");
            this.Title = this.selectedExam.Number;
            this.finishExamRaisedEvent = this.eventAggregator.GetEvent<FinishExamRaisedEvent>();
            // The async lambdas run as fire-and-forget, so the publisher does not wait for the
            // handler to finish.
            this.finishExamRaisedSubscriptionToken = this.finishExamRaisedEvent.Subscribe(async () => await this.OnFinishExamRaised());

            this.resyncExamRaisedEvent = this.eventAggregator.GetEvent<ResyncExamRaisedEvent>();
            this.resyncExamRaisedEventSubscriptionToken = this.resyncExamRaisedEvent.Subscribe(async () => await this.OnResyncExamRaised());

            this.shareRaisedEvent = this.eventAggregator.GetEvent<ShareRaisedEvent>();
            this.shareRaisedEventSubscriptionToken = this.shareRaisedEvent.Subscribe(async () => await this.Share());

            // The prompt appears only for exams whose state id is below Finished and whose access
            // date has been reached; for example, an open exam with yesterday's access date
            // qualifies.
            if (selectedExam.ExamStateID < (int)ExamState.Finished && selectedExam.AccessDate <= DateTime.Now)
            {
                // The check runs on a background task, so Initialize returns at once; the alert
                // itself is shown through the main thread.
                Task.Run(async () =>
                {
                    // The flight mode question is asked only while an internet connection is
                    // online; answering Yes opens the app settings.
                    if (App.IsInternetOnline())
                    {
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            if (await PageUtilities.GetCurrentPage(App.Current.MainPage)
                                .DisplayAlert(
                                    AppResources.Attention,
                                    AppResources.FlightModeMessage,
                                    AppResources.Yes,
                                    AppResources.No))
                            {
                                this.airPlaneMode.OpenAppSettings();
                            }
                        });
                    }
                });
            }
        }

        private async Task OnFinishExamRaised()
        {
            // If no connection can be activated, the handler ends without changing anything.
            if (!await App.ActivateConnection(this.airPlaneMode))
            {
                return;
            }

            // A fresh copy is loaded from the repository, so the changes below are made to the
            // stored record and not to selectedExam.
            var currentExam = await this.examRepository.GetExamById(this.selectedExam.ExamID);

            try
            {
                // The checks run before the confirmation, so the confirmation dialog only appears
                // when they pass.
                var userAllowedToFinish = await this.IsUserAllowedToFinishExam(currentExam);
                if (userAllowedToFinish)
                {
                    userAllowedToFinish = await this.HasUserConfirmedFinishExamDialog();
                }

                if (userAllowedToFinish)
                {
                    // From here on, the text in the loading dialog is changed through
                    // LoadingDialogMessageChangeEvent.
                    this.dialogService.ShowDialog("LoadingDialog");
                    this.ChangeMessageInLoadingDialog(AppResources.UpdatingLocalDatabase);

                    // The exam is saved as Finished before any upload, so a failed upload still
                    // leaves it finished locally.
                    currentExam.ExamStateID = (int)ExamState.Finished;
                    currentExam.ListeningComprehensionFile = null;

                    if (!await this.examRepository.UpdateExam(currentExam))
                    {
                        // Sends a failed local save to the catch below, which reports the error,
                        // publishes completion and goes back.
                        throw new Exception("Failed to update exam in local database.");
                    }

                    // The listening comprehension files are deleted only after the local save has
                    // succeeded.
                    this.audioFileHandler.DeleteListeningComprehensionDirectory();

                    this.ChangeMessageInLoadingDialog(string.Format(AppResources.UploadingExamData, currentExam.Number));
                    // The saved record is loaded again, so the upload sends what the database
                    // holds.
                    var refreshedExam = await this.examRepository.GetExamById(currentExam.ExamID);
                    // SynchronizeExamToWebApi catches its own errors, so upload failures do not
                    // reach the catch below.
                    await this.SynchronizeExamToWebApi(refreshedExam);
                }
            }
            catch (Exception ex)
            {
                // Reached by errors from the checks, the local save or the directory deletion; the
                // user sees the exam number, id and exception.
                await PageUtilities.GetCurrentPage(App.Current.MainPage).DisplayAlert(
                    AppResources.Error,
                    $"{string.Format(AppResources.ErrorDuringUploadOf, $"{currentExam.Number} ({currentExam.ExamID})")}" +
                    $"{Environment.NewLine}{Environment.NewLine}" +
                    $"{AppResources.ErrorDetails}:{Environment.NewLine}{ex.GetType()} {ex.Message}",
                    AppResources.Ok);
                Logger.LogError(ex, "Failed to finish exam.");
                this.eventAggregator.GetEvent<FinishExamCompletedEvent>().Publish();
                await this.navigationService.GoBackAsync();
            }
        }

        private async Task OnResyncExamRaised()
        {
            if (!await App.ActivateConnection(this.airPlaneMode))
            {
                return;
            }

            // A resync always starts from Finished. This makes the state check in the upload catch
            // and the Finished or NotSynchronized check after it apply to every resync.
            Exam exam = await examRepository.GetExamById(selectedExam.ExamID);
            exam.ExamStateID = (int)ExamState.Finished;

            this.dialogService.ShowDialog("LoadingDialog");
            this.ChangeMessageInLoadingDialog(AppResources.Resync);
            await SynchronizeExamToWebApi(exam, true);
        }

        /// <summary>
        /// Uploads the exam, then its oral exam files, sets the synchronized state, saves it
        /// locally, publishes FinishExamCompletedEvent and goes back with a success toast. Any
        /// exception ends in one error alert, the same event and a plain GoBackAsync.
        /// </summary>
        private async Task SynchronizeExamToWebApi(Exam exam, bool resync = false)
        {
            // This is set only when the exam was saved as NotSynchronized. The outer alert then adds the
            // note that the exam moved to history.
            bool isNotSynchronizedSet = false;
            try
            {
                // If this upload fails, the exam state is left as it is and isNotSynchronizedSet
                // stays false.
                await this.synchronizationService.UploadExamAsync(exam);

                try
                {
                    //oral exam files are uploaded to webapi and set to received.
                    //in case of resync the oral exam files are uploaded again.
                    await UploadOralExamFiles(exam.OralExamFiles, resync);
                }
                catch (Exception ex)
                {
                    // On a failed file upload the exam is persisted as NotSynchronized before the error is
                    // rethrown. This applies to a normal finish, and to a resync whose state is
                    // still Finished.
                    if (!resync || exam.ExamStateID == (int)ExamState.Finished)
                    {
                        Logger.LogError(ex, $"Failed to upload oral exam files for exam {exam.Number} ({exam.ExamID}). Exam is set to state {ExamState.NotSynchronized}.");
                        exam.ExamStateID = (int)ExamState.NotSynchronized;
                        await this.examRepository.UpdateExam(exam);
                        isNotSynchronizedSet = true;
                    }
                    // Rethrown so the outer catch shows the error and leaves the page.
                    throw;
                }

                //set examstate and sync time after oral exam files are uploaded
                if (resync)
                {
                    //set state to synced, if exam is not already synced
                    if (exam.ExamStateID == (int)ExamState.Finished || exam.ExamStateID == (int)ExamState.NotSynchronized)
                    {
                        exam.ExamStateID = (int)ExamState.Synchronized;
                    }

                    if (exam.ExamSynchronized == null)
                    {
                        exam.ExamSynchronized = DateTime.Now;
                    }
                }
                else
                {
                    // A normal finish always stamps the current time and sets AccessUntil to now,
                    // ending access in the app.
                    exam.ExamStateID = (int)ExamState.Synchronized;
                    exam.ExamSynchronized = DateTime.Now;
                    exam.AccessUntil = DateTime.Now; //granted access on app ends immediately after exam processing or resync
                }

                //updated exam in local database
                if (await this.examRepository.UpdateExam(exam))
                {
                    // Completion is published before any further alert, so listeners are told even
                    // while the warning below is still open.
                    this.eventAggregator.GetEvent<FinishExamCompletedEvent>().Publish();

                    // Files with a null payload only produce a warning; the success toast and back
                    // navigation still follow.
                    if (exam.OralExamFiles.Any(oralExamFile => oralExamFile.Payload == null))
                    {
                        await PageUtilities.GetCurrentPage(App.Current.MainPage)
                            .DisplayAlert(
                            AppResources.Error,
                            $"{string.Format(AppResources.ErrorDuringUploadOf, $"{exam.Number} ({exam.ExamID})")}" +
                            $"{Environment.NewLine}{Environment.NewLine}" +
                            $"{AppResources.ErrorEmptyOralExamFile}",
                            AppResources.Ok);
                    }

                    await NavigateBackWithToastMessage(AppResources.SynchronizeFinishedExamSuccess);
                }
                else
                {
                    // Caught below like an upload error, so the waiting dialog closes and the page
                    // is left.
                    throw new Exception("Failed to update exam in local database.");
                }
            }
            catch (Exception ex)
            {
                await PageUtilities.GetCurrentPage(App.Current.MainPage)
                    .DisplayAlert(
                    AppResources.Error,
                    $"{string.Format(AppResources.ErrorDuringUploadOf, $"{exam.Number} ({exam.ExamID})")}" +
                    $"{Environment.NewLine}{Environment.NewLine}" +
                    $"{(isNotSynchronizedSet ? AppResources.ExamMovedToHistory + Environment.NewLine + Environment.NewLine : "")}" +
                    $"{AppResources.ErrorDetails}:{Environment.NewLine}{ex.GetType()} {ex.Message}",
                    AppResources.Ok);

                this.eventAggregator.GetEvent<FinishExamCompletedEvent>().Publish();
                await this.navigationService.GoBackAsync();
            }
        }

        /// <summary>
        /// The message goes back to the previous page under the key uploadExamStateMessage.
        /// </summary>
        private async Task NavigateBackWithToastMessage(string toastMessage)
        {
            var navigationParameters = new NavigationParameters();
            navigationParameters.Add("uploadExamStateMessage", toastMessage);
            await this.navigationService.GoBackAsync(navigationParameters);
        }

        /// <summary>
        /// The loading dialog receives its new text through this event rather than through a direct
        /// reference.
        /// </summary>
        private void ChangeMessageInLoadingDialog(string message)
        {
            this.eventAggregator.GetEvent<LoadingDialogMessageChangeEvent>().Publish(message);
        }

        private async Task<bool> HasUserConfirmedFinishExamDialog()
        {
            // Returns true only when the user picks Ok.
            return await this.pageDialogService.DisplayAlertAsync(
                AppResources.CompleteExam,
                string.Format(AppResources.CompleteExamMessage, this.selectedExam.Number),
                AppResources.Ok,
                AppResources.Cancel);
        }

        /// <summary>
        /// Files are uploaded one after another, in list order. The first failure stops the loop,
        /// so later files are not tried. An empty list uploads nothing and shows no progress.
        /// </summary>
        private async Task UploadOralExamFiles(List<OralExamFile> oralExamFiles, bool resync = false)
        {
            for (int i = 0; i < oralExamFiles.Count; i++)
            {
                OralExamFile oralExamFile = oralExamFiles[i];
                try
                {
                    // Progress is 1-based; the third of five files shows 3 and 5.
                    this.ChangeMessageInLoadingDialog(
                        string.Format(AppResources.OralExamFilesAreUploading, (i + 1).ToString(), oralExamFiles.Count.ToString()));

                    if (resync)
                    {
                        // The flag is set on the file object itself before it is uploaded, so the
                        // upload sends it as a resync.
                        oralExamFile.Resync = true;
                    }

                    await this.synchronizationService.UploadOralExamFileAsync(oralExamFile);
                }
                catch (Exception ex)
                {
                    // Logged here, then rethrown so the caller can mark the exam NotSynchronized.
                    Logger.LogError(ex, "Failed to upload OralExamFiles to WebApi.");
                    throw;
                }
            }
        }

        private async Task<bool> IsUserAllowedToFinishExam(Exam exam)
        {
            var oralExamFiles = await this.oralExamFileRepository.GetOralExamFilesByExamIdAsync(exam.ExamID);
            // A single file without attendees blocks finishing. This check comes before the
            // protocol check, so only one message is shown.
            if (oralExamFiles.Count(o => o.Attendees.Count == 0) > 0)
            {
                await pageDialogService.DisplayAlertAsync(
                    AppResources.FinishExamNotPossible,
                    AppResources.AddAttendeesOrDeleteOralExamFileMessage,
                    AppResources.Ok);
                return false;
            }
            else if (!exam.ProtocolEntries.Any())
            {
                await pageDialogService.DisplayAlertAsync(
                    AppResources.FinishExamNotPossible,
                    AppResources.NoProtocolEntriesFound,
                    AppResources.Ok);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads the oral exam files into selectedExam and updates each one locally. It zips the
        /// files that have a payload and shares the zip. Exams that are Finished or NotSynchronized
        /// are then marked Synchronized. Last, files without a payload are reported.
        /// </summary>
        public async Task Share()
        {
            try
            {
                // This is the same reference, so the assignment below replaces
                // selectedExam.OralExamFiles.
                Exam examWithOralExamFiles = selectedExam;
                var oralExamFiles = await this.oralExamFileRepository.GetOralExamFilesByExamIdAsync(selectedExam.ExamID);
                examWithOralExamFiles.OralExamFiles = oralExamFiles;
                foreach (OralExamFile oralExamFile in selectedExam.OralExamFiles)
                {
                    try
                    {
                        // A failure here is ignored, so one file cannot stop the export of the
                        // others.
                        await this.synchronizationService.UpdateOralExamFileInLocalDatabase(oralExamFile, false);
                    }
                    catch
                    {
                        //nothing special to do here
                    }
                }

                //send the exam as zip file
                byte[] zippedExamData = this.audioFileHandler.ZipAllOralExamFiles(selectedExam.OralExamFiles.Where(oef => oef.Payload != null).ToList());

                // When no zip is returned, nothing is shared, but the state update and the empty
                // file report below still run.
                if (zippedExamData != null)
                {
                    string filename = selectedExam.Number + ".zip";

                    // The zip is written to the cache directory, named after the exam number. A
                    // file with the same name is overwritten.
                    string zipFilePath = System.IO.Path.Combine(FileSystem.CacheDirectory, filename);
                    System.IO.File.WriteAllBytes(zipFilePath, zippedExamData);

                    var shareFileRequest = new ShareFileRequest
                    {
                        Title = this.Title,
                        File = new ShareFile(zipFilePath)
                    };
                    await Xamarin.Essentials.Share.RequestAsync(shareFileRequest);
                }

                //update exam state
                if (selectedExam.ExamStateID == (int)ExamState.Finished || selectedExam.ExamStateID == (int)ExamState.NotSynchronized)
                {
                    Exam exam = await examRepository.GetExamById(selectedExam.ExamID);
                    exam.ExamStateID = (int)ExamState.Synchronized;
                    exam.ExamSynchronized = DateTime.Now;
                    await examRepository.UpdateExam(exam);
                    selectedExam.ExamStateID = (int)ExamState.Synchronized;
                }

                List<OralExamFile> emptyOralExamFiles = selectedExam.OralExamFiles.Where(oef => oef.Payload == null).ToList();

                if (emptyOralExamFiles.Any())
                {
                    // One name per line with .zip removed; a null file name adds an empty line.
                    string listOfFilenames = Environment.NewLine + string.Join(Environment.NewLine, emptyOralExamFiles.Select(oef => oef.Filename?.Replace(".zip", "")));
                    Logger.LogError($"Detected empty oral exam files during export: {listOfFilenames}");

                    await this.pageDialogService.DisplayAlertAsync(
                        AppResources.Export,
                        string.Format(AppResources.ExportFailedEmptyFiles, listOfFilenames),
                        AppResources.Ok);
                }
            }
            catch (Exception ex)
            {
                // Any failure ends with a log entry and a toast; the page stays open.
                Logger.LogError(ex, "Failed to export OralExamFile.");
                toastMessage.Show(AppResources.ExportFailed);
            }
        }

        public override void Destroy()
        {
            // Uses the tokens set in Initialize, so the handlers stop receiving events once the
            // page is destroyed.
            this.finishExamRaisedEvent.Unsubscribe(this.finishExamRaisedSubscriptionToken);
            this.resyncExamRaisedEvent.Unsubscribe(this.resyncExamRaisedEventSubscriptionToken);
            this.shareRaisedEvent.Unsubscribe(this.shareRaisedEventSubscriptionToken);
        }
    }
}
