/*
 * Runs an exam's countdown timer screen. The user enters minutes, TimeLeft keeps them as
 * milliseconds, and a once-per-second Device timer counts down, sounding an alarm at five minutes
 * left and again at zero. Initialize must run first: it stores the exam that every protocol entry
 * references, and sets visibility and read-only state from the exam's state and access date.
 * Starting the timer, changing a running timer's length, stopping it and letting it expire each
 * write a Start or Stop protocol entry, tagged with the signed-in user's name. The complete button
 * publishes a finish event or a resync event, depending on read-only state.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MELSARIX.ExamApp.Mobile.Core.Authentication;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Protocols;
using MELSARIX.ExamApp.Mobile.Events;
using MELSARIX.ExamApp.Mobile.PlatformServices;
using MELSARIX.ExamApp.Mobile.Context.Enums;
using MELSARIX.ExamApp.Mobile.Context.Models;
using MELSARIX.ExamApp.Mobile.Resources.Localization;
using Prism.Commands;
using Prism.Common;
using Prism.Events;
using Prism.Navigation;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace MELSARIX.ExamApp.Mobile.Views.SelectedExam.TabPages.Timer
{

    public class TimerPageViewModel : ViewModelBase
    {
        private readonly IAudioPlayer audioPlayer;
        private readonly IEventAggregator eventAggregator;
        private readonly IProtocolRepository protocolRepository;
        private readonly IAuthenticationService authenticationService;

        private Exam selectedExam;

        private bool timerIsRunning;
        // Counts the Device timer loops started; only the latest one may tick.
        private int timerLoop;

        /// <summary>
        /// Remaining time in milliseconds; each running tick lowers it by 1000.
        /// </summary>
        private int timeLeft;
        private bool endTimeVisible;
        private string endTime;
        private string startTime;
        private bool isVisible;
        private bool isReadOnly;
        private bool completeButtonVisible;
        private string accessMessage;

        /// <summary>
        /// Length in milliseconds of the timer as last entered; protocol entries report it and
        /// stopping resets it to zero.
        /// </summary>
        private int totalDuration;
        
        private FormattedString warningMessage;

        public TimerPageViewModel(IAudioPlayer audioPlayer, ILogger logger, INavigationService navigationService, IEventAggregator eventAggregator, IProtocolRepository protocolRepository, IAuthenticationService authenticationService)
            : base(logger, navigationService)
        {
            this.audioPlayer = audioPlayer;
            this.eventAggregator = eventAggregator;
            this.protocolRepository = protocolRepository;
            this.authenticationService = authenticationService;

            this.OnTimeTapped = new DelegateCommand(async () => await TimeTapped());
            this.OnPressStartButton = new DelegateCommand(async () => await StartTimerTapped());
            this.OnPressStopButton = new DelegateCommand(async () => await OnStopTapped());
            this.OnCompleteExam = new DelegateCommand(this.OnCompleteExam_Execute);
            this.OnExportOralExams = new DelegateCommand(() => eventAggregator.GetEvent<ShareRaisedEvent>().Publish());
        }

        public override void Initialize(INavigationParameters parameters)
        {
            this.EndTimeVisible = false;
            // The key is the literal "selectedExam" from nameof, so the navigating page must pass
            // the exam under that name. Every protocol entry later reads its ExamID.
            this.selectedExam = parameters.GetValue<Exam>(nameof(selectedExam));

            // The access date fills the resource template twice, once as day.month.year and once
            // as 24-hour time.
            this.AccessMessage = string.Format(AppResources.AccessToExamWithDateTime, this.selectedExam.AccessDate.ToString("dd.MM.yyyy"), this.selectedExam.AccessDate.ToString("HH:mm"));

            // A state before Finished with access already open shows the timer and the complete
            // button. From Finished on the screen is read-only, and the button resyncs instead of
            // finishing.
            if (this.selectedExam.ExamStateID < (int)ExamState.Finished && this.selectedExam.AccessDate <= DateTime.Now)
            {
                this.IsVisible = true;
                this.CompleteButtonVisible = true;
            }
            
            // This block runs after the one above and replaces the access message with the
            // not-available text. IsVisible is not set here, so a finished exam's timer stays
            // hidden unless something else shows it.
            if (this.selectedExam.ExamStateID >= (int)ExamState.Finished)
            {
                this.IsReadOnly = true;
                this.AccessMessage = AppResources.TimerNotAvailable;
                this.CompleteButtonVisible = true;
            }

            // The warning is two red 18-point spans, a bold heading and then the warning text
            // after a space.
            var formattedString = new FormattedString();
            formattedString.Spans.Add(new Span { Text = AppResources.Attention, ForegroundColor = Color.Red, FontSize = 18, FontAttributes = FontAttributes.Bold });
            formattedString.Spans.Add(new Span { Text = " " + AppResources.TimerWarning, ForegroundColor = Color.Red, FontSize = 18 });

            this.WarningMessage = formattedString;

        }


        public DelegateCommand OnTimeTapped { get; set; }
        public DelegateCommand OnPressStartButton { get; set; }
        public DelegateCommand OnPressPauseButton { get; set; }
        public DelegateCommand OnPressStopButton { get; set; }
        public DelegateCommand OnCompleteExam { get; set; }
        public DelegateCommand OnExportOralExams { get; set; }


        public int TimeLeft
        {
            get => timeLeft;
            set
            {
                // IsLessThan5minLeft is computed from TimeLeft, so its change is raised together
                // with it.
                SetProperty(ref timeLeft, value, () => RaisePropertyChanged(nameof(IsLessThan5minLeft))); 
            }
        }

        public int TotalDuration
        {
            get => this.totalDuration;
            set => SetProperty(ref totalDuration, value);
        }

        public bool TimerIsRunning
        {
            get => timerIsRunning;
            set{ 
                SetProperty(ref timerIsRunning, value); 
                // NotTimerIsRunning is derived from this flag and needs its own notification.
                RaisePropertyChanged(nameof(NotTimerIsRunning));
            }
        }

        /// <summary>
        /// The range excludes both ends: 300000 ms gives false, 299000 ms gives true, and 0 gives
        /// false.
        /// </summary>
        public bool IsLessThan5minLeft => this.TimeLeft > 0 && this.TimeLeft < 5 * 60 * 1000;

        public string StartTime
        {
            get => this.startTime;
            set => SetProperty(ref startTime, value);
        }

        public string EndTime
        {
            get => this.endTime;
            set => SetProperty(ref endTime, value);
        }

        public bool NotTimerIsRunning => !this.TimerIsRunning;

        public bool EndTimeVisible
        {
            get => endTimeVisible;
            set => SetProperty(ref endTimeVisible, value);
        }

        public bool IsVisible
        {
            get => this.isVisible;
            set => SetProperty(ref this.isVisible, value);
        }

        public bool CompleteButtonVisible
        {
            get => this.completeButtonVisible;
            set => SetProperty(ref this.completeButtonVisible, value);
        }

        public bool IsReadOnly
        {
            get => this.isReadOnly;
            set
            {
                SetProperty(ref this.isReadOnly, value);
                // The button label depends on IsReadOnly, so it is refreshed with it.
                RaisePropertyChanged(nameof(CompleteButtonString));
            }
        }
        
        public FormattedString WarningMessage
        {
            get => this.warningMessage;
            set => SetProperty(ref this.warningMessage, value);
        }

        public string AccessMessage
        {
            get => this.accessMessage;
            set => SetProperty(ref this.accessMessage, value);
        }


        public string CompleteButtonString => !this.IsReadOnly ? AppResources.CompleteExam : AppResources.Resync;

        public async Task TimeTapped()
        {
            // The prompt takes at most three digits on a numeric keyboard and is prefilled with
            // 30. The largest input, 999 minutes, becomes 59,940,000 ms, which still fits in an
            // int.
            var time = await PageUtilities.GetCurrentPage(Application.Current.MainPage)
                .DisplayPromptAsync(AppResources.Timer, AppResources.EnterMinutes, "OK", "Cancel", maxLength: 3, keyboard: Keyboard.Numeric, initialValue: "30");

            // A null result means Cancel; the previous time and end time stay as they were.
            if (time == null)
                return;

            // Non-numeric, zero or negative input opens the prompt again, recursively, until the
            // user enters a positive number or cancels.
            if (int.TryParse(time, out var timeLeft) && timeLeft > 0)
            {
                // Minutes to milliseconds: 30 becomes 1,800,000.
                this.TimeLeft = timeLeft * 1000 * 60;
                this.TotalDuration = TimeLeft;

                var now = DateTime.Now;
                this.StartTime = now.ToString("HH:mm:ss");

                now = DateTime.Now;
                // The end time adds the remaining seconds to the clock: at 14:00:00 a 1800 s timer
                // shows 14:30:00. StartTime and EndTime read the clock separately.
                now = now.AddSeconds(this.TimeLeft / 1000d);

                this.EndTime = now.ToString("HH:mm:ss");
                this.EndTimeVisible = true;

                // A new length entered while counting is logged as a fresh Start. The running loop
                // simply continues from the new TimeLeft.
                if (TimerIsRunning)
                    await AddProtocolEntry(ProtocolState.Start, TotalDuration, TimeLeft);
            }
            else
                await TimeTapped();
        }

        public async Task StartTimerTapped()
        {
            // A TimeLeft of zero means no time is set yet, so the user is prompted first. If they
            // cancel, it stays zero and nothing starts.
            if (this.TimeLeft == 0)
                await TimeTapped();

            if (this.TimeLeft > 0)
            {
                // The Start entry is written before the tick loop begins.
                await AddProtocolEntry(ProtocolState.Start, TotalDuration, TimeLeft);
                StartTimer();
            }
        }


        public void StartTimer()
        {
            if (this.TimeLeft > 0)
            {
                int loop = ++this.timerLoop;
                Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                {
                    // A later start (a second tap, or a restart before this loop's next tick)
                    // replaces this loop, so it ends here.
                    if (loop != this.timerLoop)
                        return false;

                    // Right after a start the flag is still false, so the first tick does not
                    // decrement; it only sets TimerIsRunning from TimeLeft. Counting down begins
                    // on the following tick.
                    if (TimerIsRunning)
                    {
                        // 5 * 60 * 1000 ms is 300000 ms, i.e. five minutes. The equality check
                        // only fires because TimeLeft starts as whole minutes and drops in steps
                        // of 1000, so it always lands on this value.
                        if (this.TimeLeft == 5 * 60 * 1000)
                            this.StartTimerSignal();

                        if (this.TimeLeft > 0)
                            this.TimeLeft -= 1000;

                        if (this.TimeLeft <= 0)
                        {
                            this.StartTimerSignal();

                            // The values are copied before handing them to the background task.
                            // TimeLeft is 0 here, so the entry reads "stopped at time 0s".
                            var timerDuration = this.TotalDuration;
                            var timerCurrentTime = this.TimeLeft;

                            // The tick callback is synchronous, so the protocol write runs on the
                            // thread pool and is not awaited. The tick returns without waiting for
                            // it.
                            Task.Run(async () => await AddProtocolEntry(ProtocolState.Stop, timerDuration, timerCurrentTime));
                        }
                    }
                    // The loop keeps going only while time remains. Expiry or a stop makes the
                    // callback return false, which ends the Device timer.
                    TimerIsRunning = TimeLeft > 0;
                    return TimerIsRunning;
                });
            }
        }

        public async Task OnStopTapped()
        {
            // The running values are captured before the reset below so the Stop entry can report
            // them. A 30-minute timer stopped with 10 minutes left logs duration 1800s stopped at
            // time 600s.
            var endedDuration = this.TotalDuration;
            var endedCurrentTime = this.TimeLeft;

            this.TimeLeft = 0;
            this.TotalDuration = 0;
            this.EndTime = string.Empty;
            this.EndTimeVisible = false;
            // With TimeLeft at 0 and the flag false, the loop's next tick returns false and the
            // loop ends.
            this.TimerIsRunning = false;

            await AddProtocolEntry(ProtocolState.Stop, endedDuration, endedCurrentTime);
        }

        private void StartTimerSignal()
        {
            try
            {
                // The sound plays first; if the player throws, the vibration is skipped.
                audioPlayer.PlayAlarmSoundOrVibrate();
                Vibration.Vibrate(TimeSpan.FromSeconds(1));
            }
            catch (NotSupportedException notSupportedException)
            {
                // Xamarin.Essentials reports a missing feature, such as a vibrator, with
                // FeatureNotSupportedException, a subclass of NotSupportedException. Such errors
                // only go to the console, while all other errors go to the logger.
                Console.WriteLine(notSupportedException);
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Failed to play timer sound.");
            }
        }

        private void OnCompleteExam_Execute()
        {
            // The branch matches CompleteButtonString: editable shows Complete and finishes,
            // read-only shows Resync and resyncs.
            if (!this.IsReadOnly)
                this.eventAggregator.GetEvent<FinishExamRaisedEvent>().Publish();
            else
                this.eventAggregator.GetEvent<ResyncExamRaisedEvent>().Publish();
        }

        private async Task AddProtocolEntry(ProtocolState protocolState, int timerDuration, int timerCurrentTime)
        {
            var protocol = new Protocol
            {
                ExamID = this.selectedExam.ExamID,
                ExamModule = Module.Timer,
                ProtocolDate = DateTime.Now,
                Username = this.authenticationService.UserAuthenticationContext.UserPrincipalName,
                ProtocolStateID = (int)protocolState
            };

            switch (protocolState)
            {
                case ProtocolState.Start:
                    // Integer division turns milliseconds into whole seconds, so 1,800,000 becomes
                    // 1800.
                    protocol.Message = $"Timer with duration {timerDuration / 1000}s started.";
                    break;
                case ProtocolState.Stop:
                    protocol.Message = $"Timer with duration {timerDuration / 1000}s stopped at time {timerCurrentTime / 1000}s.";
                    break;
                // Any other state returns early and writes no entry.
                default:
                    return;
            }
            
            await this.protocolRepository.AddProtocolEntry(protocol);
        }

    }
}
