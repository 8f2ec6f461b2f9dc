/*
 * View model for a written-exam tab. It decides whether the exam is open, locked or finished,
 * plays the exam's listening-comprehension audio a limited number of times, and records each
 * playback action as a protocol entry. Initialize sets the access and read-only state, saves the
 * audio to the device and prepares the player. OnAppearing then starts a background loop that
 * polls the player and feeds the progress slider, and OnDisappearing stops playback and cancels
 * that loop. The Play, Pause, Stop and drag handlers share the IsPlaying, HasStarted, IsDragging
 * and WasPlaying flags. Completing the exam publishes a finish or resync event through the event
 * aggregator.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MELSARIX.ExamApp.Mobile.Context.Enums;
using MELSARIX.ExamApp.Mobile.Context.Models;
using MELSARIX.ExamApp.Mobile.Core.Authentication;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Exams;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Protocols;
using MELSARIX.ExamApp.Mobile.Core.LocalAudioFileHandling;
using MELSARIX.ExamApp.Mobile.Events;
using MELSARIX.ExamApp.Mobile.PlatformServices;
using MELSARIX.ExamApp.Mobile.Resources.Localization;
using Microsoft.Extensions.Logging;
using Prism;
using Prism.AppModel;
using Prism.Commands;
using Prism.Common;
using Prism.Events;
using Prism.Navigation;
using Xamarin.Essentials;

namespace MELSARIX.ExamApp.Mobile.Views.SelectedExam.TabPages.WrittenExamOverview
{
	public class WrittenExamOverviewPageViewModel : ViewModelBase, IPageLifecycleAware
	{
		#region Constructors

		public WrittenExamOverviewPageViewModel(
			ILogger logger,
			INavigationService navigationService,
			IAuthenticationService authenticationService,
			IAudioPlayer audioPlayer,
			IToastMessage toastMessage,
			IAudioFileHandler audioFileHandler,
			IProtocolRepository protocolRepository,
			IEventAggregator eventAggregator,
			IExamRepository examRepository)
			: base(logger, navigationService)
		{
			this.authenticationService = authenticationService;
			this.audioPlayer = audioPlayer;
			this.toastMessage = toastMessage;
			this.audioFileHandler = audioFileHandler;
			this.eventAggregator = eventAggregator;
			this.protocolRepository = protocolRepository;
			this.examRepository = examRepository;

			// Each command wraps an async handler in an async lambda, so Execute returns at the
			// handler's first await and the rest of the work finishes later.
			OnPressPlayButton = new DelegateCommand(async () => await OnPressPlayButton_Execute());
			OnPressPauseButton = new DelegateCommand(async () => await OnPressPauseButton_Execute());
			OnPressStopButton = new DelegateCommand(async () => await OnPressStopButton_Execute());
			OnCompleteExam = new DelegateCommand(async () => await OnCompleteExam_ExecuteAsync());
			DragStartCommand = new DelegateCommand(DragStarted);
			DragStoppedCommand = new DelegateCommand(async () => await DragStopped());
			OnExportOralExams = new DelegateCommand(ExportOralExams);
		}

		#endregion

		#region Command Delegates

		public DelegateCommand OnPressPlayButton { get; set; }
		public DelegateCommand OnPressPauseButton { get; set; }
		public DelegateCommand OnPressStopButton { get; set; }
		public DelegateCommand OnCompleteExam { get; set; }
		public DelegateCommand DragStartCommand { get; set; }
		public DelegateCommand DragStoppedCommand { get; set; }
		public DelegateCommand OnExportOralExams { get; set; }

		#endregion

		#region Public Properties

		public bool IsFullyAccessible
		{
			get => isFullyAccessible;
			set => SetProperty(ref isFullyAccessible, value);
		}

		public bool IsFinishButtonVisible
		{
			get => isFinishButtonVisible;
			set => SetProperty(ref isFinishButtonVisible, value);
		}

		public bool IsReadOnly
		{
			get => isReadOnly;
			set
			{
				SetProperty(ref isReadOnly, value);
				// CompleteButtonString is computed from IsReadOnly and has no setter, so its
				// change must be announced here.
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

		public string RemainingPlayedCountMessage
		{
			get => remainingPlayedCountMessage;
			set => SetProperty(ref remainingPlayedCountMessage, value);
		}

		public Exam SelectedExam
		{
			get => selectedExam;
			set => SetProperty(ref selectedExam, value);
		}

		public bool IsPlayingListeningComprehension
		{
			get => isPlayingListeningComprehension;
			set => SetProperty(ref isPlayingListeningComprehension, value);
		}

		public bool HasStartedListeningComprehension
		{
			get => hasStartedListeningComprehension;
			set => SetProperty(ref hasStartedListeningComprehension, value);
		}

		public int FullAudioDuration
		{
			get => fullAudioDuration;
			set
			{
				SetProperty(ref fullAudioDuration, value);
				// The slider reads the double copy. It shows 100 until a real duration in
				// milliseconds is set here.
				FullAudioDurationDouble = value;
				RaisePropertyChanged(nameof(FullAudioDurationDouble));
			}
		}

		public int ElapsedAudioDuration
		{
			get => elapsedAudioDuration;
			set
			{
				SetProperty(ref elapsedAudioDuration, value);

				// While the user drags, polling must not move the slider thumb, so the double copy
				// is only refreshed when no drag is in progress.
				if (!IsDragging)
				{
					ElapsedAudioDurationDouble = value;
					RaisePropertyChanged(nameof(ElapsedAudioDurationDouble));
				}
			}
		}

		public double ElapsedAudioDurationDouble
		{
			get => elapsedAudioDurationDouble;
			set
			{
				// The value is always stored, but it is copied back to the int only during a drag.
				// For example, a drag to 45000.7 sets the int to 45000. The int setter then skips
				// writing back because IsDragging is true, which prevents a loop between the two
				// setters.
				elapsedAudioDurationDouble = value;

				if (IsDragging)
				{
					ElapsedAudioDuration = (int)value;
					RaisePropertyChanged(nameof(ElapsedAudioDurationDouble));
				}
			}
		}

		public double FullAudioDurationDouble { get; set; } = 100;

		public string ListeningComprehensionPath
		{
			get => listeningComprehensionPath;
			// The callback runs only when the path actually changes, and it keeps
			// HasListeningComprehension in step with the path.
			set => SetProperty(ref listeningComprehensionPath, value, () => RaisePropertyChanged(nameof(HasListeningComprehension)));
		}

		public bool HasListeningComprehension => !string.IsNullOrEmpty(ListeningComprehensionPath);

		private bool IsDragging { get; set; }
		private bool WasPlaying { get; set; }
		#endregion

		#region Lifecycle Methods

		/// <summary>
		/// The order here matters. Playback is prepared only for an open exam (not yet finished
		/// and access time reached). The finished check comes last so the read-only state and its
		/// message override the access date text set above.
		/// </summary>
		public override void Initialize(INavigationParameters parameters)
		{
			SelectedExam = parameters.GetValue<Exam>("selectedExam");

			// These flags are reset on every Initialize so that state from an earlier exam cannot
			// carry over.
			IsFullyAccessible = false;
			IsPlayingListeningComprehension = false;
			HasStartedListeningComprehension = false;
			// Date and time are formatted separately, as dd.MM.yyyy and HH:mm, to fill the two
			// placeholders of the localized text.
			AccessMessage = string.Format(AppResources.AccessToExamWithDateTime, SelectedExam.AccessDate.ToString("dd.MM.yyyy"), SelectedExam.AccessDate.ToString("HH:mm"));
			UpdateRemainingPlayedCountMessage();

			// Both conditions are needed. A finished exam never unlocks, and an unfinished one
			// stays locked until its access time.
			if (SelectedExam.ExamStateID < (int)ExamState.Finished && SelectedExam.AccessDate <= DateTime.Now)
			{
				IsFullyAccessible = true;
				IsFinishButtonVisible = true;
			}

			if (IsFullyAccessible && SelectedExam.ListeningComprehensionFile != null)
			{
				// The audio is only written to disk and loaded when the exam is open and actually
				// has a listening-comprehension file.
				ListeningComprehensionPath = audioFileHandler.SaveListeningComprehensionFileToDevice(SelectedExam.ExamID, SelectedExam.ListeningComprehensionFile);
				InitializePlayer();
			}

			if (SelectedExam.ExamStateID >= (int)ExamState.Finished)
			{
				// A finished exam is read-only. The finish button stays visible but its text
				// becomes the resync label.
				IsReadOnly = true;
				IsFinishButtonVisible = true; // Only visible for resync
				AccessMessage = AppResources.WrittenExamNotAvailable;
			}
		}

		public void OnAppearing()
		{
			// This uses the same condition as Initialize's player setup, so the polling loop runs
			// only when the player was prepared.
			if(IsFullyAccessible && SelectedExam.ListeningComprehensionFile != null)
			{
				StartDurationVisualizationTask();
			}
		}

		/// <summary>
		/// Leaving the page stops any started playback, which logs a Stop entry, and cancels the
		/// duration loop. OnAppearing starts a new loop with a fresh token.
		/// </summary>
		public async void OnDisappearing()
		{		
			if(HasStartedListeningComprehension)
			{
				await OnPressStopButton_Execute();
				toastMessage.Show(AppResources.ListeningComprehensionStopped);
			}

			// Cancelling makes the loop's pending Task.Delay throw, which ends the loop.
			cancellationTokenSource?.Cancel();
		}

		#endregion

		#region Private Methods

		private async Task OnCompleteExam_ExecuteAsync()
		{
			// Stopping first writes a Stop entry before the finish or resync event is published.
			if (HasStartedListeningComprehension)
			{
				await OnPressStopButton_Execute();
			}

			// The same button means "complete" for an open exam and "resync" for a read-only one.
			if (!IsReadOnly)
			{
				eventAggregator.GetEvent<FinishExamRaisedEvent>().Publish();
			}
			else
			{
				eventAggregator.GetEvent<ResyncExamRaisedEvent>().Publish();
			}
		}

		private async Task OnPressPlayButton_Execute()
		{
			try
			{
				// An already started run is resumed from the current position and logged as
				// Continue, and it does not use up a play.
				if (HasStartedListeningComprehension)
				{
					audioPlayer.PlayListeningComprehension();
					await CreateAndSaveProtocolEntry(ProtocolState.Continue);
					IsPlayingListeningComprehension = true;
				}
				else
				{
					// Each fresh start uses one of MaxPlayedCount plays. For example, PlayedCount
					// 2 is allowed, while PlayedCount 3 only shows a toast.
					if (SelectedExam.PlayedCount < MaxPlayedCount)
					{
						// A fresh play always starts from zero, whatever position the slider was
						// left at.
						ElapsedAudioDuration = 0;
						audioPlayer.SeekToSeconds(0);
						audioPlayer.PlayListeningComprehension();
						HasStartedListeningComprehension = true;
						await examRepository.IncrementPlayedCount(SelectedExam);
						// The remaining-count text is rebuilt from SelectedExam.PlayedCount after
						// the repository call.
						UpdateRemainingPlayedCountMessage();
						await CreateAndSaveProtocolEntry(ProtocolState.Start);
						// Two Start entries are written: a plain one, and one whose message
						// carries the new play count.
						await CreateAndSaveProtocolEntry(ProtocolState.Start, string.Format(AppResources.MessageCount, SelectedExam.PlayedCount));
						IsPlayingListeningComprehension = true;
					}
					else
					{
						toastMessage.Show(AppResources.ThreeTimesPlayed);
					}
				}
			}
			catch (Exception ex)
			{
				// On failure the error is logged, added to the protocol as an error entry, and
				// shown in an alert on the current page with the exam number, ID, exception type
				// and message.
				Logger.LogError(ex, "Failed to start playing listening comprehension file.");
				await protocolRepository.CreateAndAddProtocolOnError(SelectedExam.ExamID, ex.Message, authenticationService.UserAuthenticationContext.UserPrincipalName,
					audioFileHandler.ListeningComprehensionFileName);
				await PageUtilities.GetCurrentPage(PrismApplicationBase.Current.MainPage).DisplayAlert(AppResources.Error,
					string.Format(AppResources.ListeningComprehensionFileErrorForExam, SelectedExam.Number + " (" + SelectedExam.ExamID + ")") + Environment.NewLine + Environment.NewLine +
					string.Format("{0}:{1}{2} {3}", AppResources.ErrorDetails, Environment.NewLine, ex.GetType(), ex.Message),
					AppResources.Ok);
			}
		}

		private void InitializePlayer()
		{
			// The player is loaded from the saved path. Stop calls this again so the next Play
			// starts from a freshly loaded file.
			audioPlayer.StartListeningComprehension(ListeningComprehensionPath);
		}

		private void StartDurationVisualizationTask()
		{
			// A new token source is created for each loop, and the field holds the token of the
			// most recently started loop.
			cancellationTokenSource = new CancellationTokenSource();
			timerTaskCancellationToken = cancellationTokenSource.Token;

			// The full duration is read once per loop start, in milliseconds.
			FullAudioDuration = audioPlayer.GetFullListeningComprehensionDuration();

			Task.Run(async () =>
			{
				while (!timerTaskCancellationToken.IsCancellationRequested)
				{
					// The elapsed time is derived as full minus remaining. Before any play has
					// started it is held at zero.
					ElapsedAudioDuration = HasStartedListeningComprehension ? FullAudioDuration - audioPlayer.GetRemainingListeningComprehensionDuration() : 0;

					// Within the last second, outside a drag, the loop waits 1 s, pins the slider
					// to the end, waits 2 s more and then stops playback. For example, with full
					// 60000 and elapsed 59500 the 500 ms left triggers this.
					if (!IsDragging && FullAudioDuration - ElapsedAudioDuration < 1000)
					{
						await Task.Delay(1000, timerTaskCancellationToken);
						ElapsedAudioDuration = FullAudioDuration;

						await Task.Delay(2000, timerTaskCancellationToken);
						// Stop changes bound properties and calls the player, so it is marshalled
						// to the main thread.
						await MainThread.InvokeOnMainThreadAsync(OnPressStopButton_Execute);
					}

					// The loop polls every 200 ms.
					await Task.Delay(200, timerTaskCancellationToken);
				}
			}
			, timerTaskCancellationToken);
		}

		private async Task OnPressPauseButton_Execute()
		{
			try
			{
				// The player is paused before the flag is cleared and the Pause entry is written.
				// A failure in either call goes to the error path below.
				audioPlayer.PauseListeningComprehension();
				IsPlayingListeningComprehension = false;
				await CreateAndSaveProtocolEntry(ProtocolState.Pause);
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "Failed to pause playing listening comprehension file.");
				await protocolRepository.CreateAndAddProtocolOnError(SelectedExam.ExamID, ex.Message, authenticationService.UserAuthenticationContext.UserPrincipalName,
					audioFileHandler.ListeningComprehensionFileName);
				await PageUtilities.GetCurrentPage(PrismApplicationBase.Current.MainPage).DisplayAlert(AppResources.Error,
					string.Format(AppResources.ListeningComprehensionFileErrorForExam, SelectedExam.Number + " (" + SelectedExam.ExamID + ")") + Environment.NewLine + Environment.NewLine +
					string.Format("{0}:{1}{2} {3}", AppResources.ErrorDetails, Environment.NewLine, ex.GetType(), ex.Message),
					AppResources.Ok);
			}
		}

		private async Task OnPressStopButton_Execute()
		{
			try
			{
				// The flags are cleared first, so the polling loop reads zero elapsed time
				// straight away.
				IsPlayingListeningComprehension = false;
				HasStartedListeningComprehension = false;
				audioPlayer.StopListeningComprehension();
				// Elapsed is reset to zero so the slider goes back to the start.
				ElapsedAudioDuration = 0;
				InitializePlayer();
				await CreateAndSaveProtocolEntry(ProtocolState.Stop);
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "Failed to stop playing listening comprehension file.");
				await protocolRepository.CreateAndAddProtocolOnError(SelectedExam.ExamID, ex.Message, authenticationService.UserAuthenticationContext.UserPrincipalName,
					audioFileHandler.ListeningComprehensionFileName);
				await PageUtilities.GetCurrentPage(PrismApplicationBase.Current.MainPage).DisplayAlert(AppResources.Error,
					string.Format(AppResources.ListeningComprehensionFileErrorForExam, SelectedExam.Number + " (" + SelectedExam.ExamID + ")") + Environment.NewLine + Environment.NewLine +
					string.Format("{0}:{1}{2} {3}", AppResources.ErrorDetails, Environment.NewLine, ex.GetType(), ex.Message),
					AppResources.Ok);
			}
		}

		private async Task CreateAndSaveProtocolEntry(ProtocolState protocolState, string message = null)
		{
			// Every entry is tied to the listening module, the current user, the audio file name
			// and the local time.
			Protocol protocolEntry = new Protocol
			{
				ExamID = SelectedExam.ExamID,
				ExamModule = Module.Listening,
				ProtocolDate = DateTime.Now,
				FileName = audioFileHandler.ListeningComprehensionFileName,
				Username = authenticationService.UserAuthenticationContext.UserPrincipalName,
				ProtocolStateID = (int)protocolState
			};

			// Message is only assigned when one is given; a null argument leaves the property
			// untouched.
			if (message != null)
			{
				protocolEntry.Message = message;
			}

			// A failed save does not throw. The repository reports false and the user only sees a
			// toast.
			if (!await protocolRepository.AddProtocolEntry(protocolEntry))
			{
				toastMessage.Show(AppResources.ErrorWhileSavingProtocol);
			}
		}

		#endregion

		#region Duration slider

		public void DragStarted()
		{
			IsDragging = true;

			// The player is paused directly, so no Pause entry is logged. WasPlaying records that
			// the drag interrupted playback.
			if (IsPlayingListeningComprehension)
			{
				WasPlaying = true;
				audioPlayer.PauseListeningComprehension();
				IsPlayingListeningComprehension = false;
			}
		}

		public async Task DragStopped()
		{
			// The slider position is read before IsDragging is cleared, while the double still
			// holds the dragged value.
			int continueFrom = (int)ElapsedAudioDurationDouble;
			// The slider's position is in milliseconds; the player seeks to whole seconds.
			audioPlayer.SeekToSeconds(continueFrom / 1000);

			// IsDragging is cleared before setting the int so its setter pushes the value back to
			// the slider. For example, 65432 ms seeks to 65 s and the slider shows 65432.
			IsDragging = false;
			ElapsedAudioDuration = continueFrom;

			if (WasPlaying)
			{
				// WasPlaying is cleared before resuming so a later drag starts from a clean state.
				WasPlaying = false;

				// Resuming goes through the Play handler. Since HasStartedListeningComprehension
				// is still set, it logs Continue and does not count as a new play.
				if (IsFullyAccessible && HasListeningComprehension)
				{
					await OnPressPlayButton_Execute();
				}
			}
		}

		#endregion

		#region Internal

		public void ExportOralExams()
		{
			// The event is published with no payload.
			eventAggregator.GetEvent<ShareRaisedEvent>().Publish();
		}

		#endregion

		private void UpdateRemainingPlayedCountMessage()
		{
			// The remaining count is clamped at zero. For example, PlayedCount 5 shows 0 of 3
			// rather than -2.
			RemainingPlayedCountMessage = string.Format(AppResources.RemainingPlayCountMessage, Math.Max(0, MaxPlayedCount - SelectedExam.PlayedCount), MaxPlayedCount);
		}

		/// <summary>
		/// This is the number of fresh starts allowed per exam. Resuming after a pause or a drag
		/// does not count.
		/// </summary>
		private const int MaxPlayedCount = 3;
		
		private readonly IAuthenticationService authenticationService;
		private readonly IAudioPlayer audioPlayer;
		private readonly IToastMessage toastMessage;
		private readonly IAudioFileHandler audioFileHandler;
		private readonly IEventAggregator eventAggregator;
		private readonly IProtocolRepository protocolRepository;
		private readonly IExamRepository examRepository;

		private Exam selectedExam;

		private bool isFullyAccessible;
		private int fullAudioDuration;
		private int elapsedAudioDuration;
		private double elapsedAudioDurationDouble;
		private CancellationTokenSource cancellationTokenSource;
		/// <summary>
		/// The polling loop reads this field on every pass to check for cancellation.
		/// </summary>
		private CancellationToken timerTaskCancellationToken;

		private bool isPlayingListeningComprehension;
		/// <summary>
		/// This is set by a fresh Play and cleared only by Stop. It separates a resume, which logs
		/// Continue, from a new play that uses up the count.
		/// </summary>
		private bool hasStartedListeningComprehension;
		private string accessMessage;
		private string listeningComprehensionPath;
		private bool isReadOnly;
		private bool isFinishButtonVisible;
		private string remainingPlayedCountMessage;
	}
}
