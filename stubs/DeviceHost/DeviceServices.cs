// Stand-ins for the phone's own services that the platform head registers for the app: toasts,
// the flight mode switch, the microphone (fragment files written at a fixed bit rate) and the
// speaker (a clock that plays through the listening comprehension and the recordings).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MELSARIX.ExamApp.Mobile.Core.LocalAudioFileHandling;
using MELSARIX.ExamApp.Mobile.PlatformServices;
using Prism;
using Prism.Ioc;
using Xamarin.Essentials;

namespace DeviceHost
{
    /// <summary>Registers the device services, as the phone's platform head does.</summary>
    public sealed class DevicePlatformInitializer : IPlatformInitializer
    {
        private readonly string audioFolder;

        public DevicePlatformInitializer(string audioFolder) => this.audioFolder = audioFolder;

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            var audioFileHandler = new AudioFileHandler(audioFolder);
            containerRegistry.RegisterInstance<IAudioFileHandler>(audioFileHandler);
            containerRegistry.RegisterInstance<IToastMessage>(new DeviceToast());
            containerRegistry.RegisterInstance<IAirPlaneMode>(new DeviceAirPlaneMode());
            containerRegistry.RegisterInstance<IAudioRecorder>(new DeviceAudioRecorder(audioFileHandler));
            containerRegistry.RegisterInstance<IAudioPlayer>(new DeviceAudioPlayer(audioFileHandler));
        }
    }

    public sealed class DeviceToast : IToastMessage
    {
        public void Show(string message) => Host.Print($"Toast: {message}");
    }

    /// <summary>Flight mode is on while the host's network is off.</summary>
    public sealed class DeviceAirPlaneMode : IAirPlaneMode
    {
        public bool IsActivated() => Connectivity.NetworkAccess == NetworkAccess.None;

        public void OpenAppSettings() => Host.Print("Settings: the flight mode settings were opened (switch with 'network on|off')");
    }

    /// <summary>Records into fragment files of the recording's folder, 16,000 bytes a second (128 kbit/s).</summary>
    public sealed class DeviceAudioRecorder : IAudioRecorder
    {
        public const int BytesPerSecond = 16000;
        private readonly IAudioFileHandler audioFileHandler;
        private readonly Stopwatch clock = new Stopwatch();
        private string fragmentPath;

        public DeviceAudioRecorder(IAudioFileHandler audioFileHandler) => this.audioFileHandler = audioFileHandler;

        /// <summary>
        /// Always true in this stub: no permission prompt and no microphone check take place.
        /// </summary>
        public Task<bool> HasPermissionToUseMicrophone() => Task.FromResult(true);

        public Task<bool> IsMicAvailable() => Task.FromResult(true);

        public Tuple<bool, string> Start(string examNumber)
        {
            audioFileHandler.OralExamFileDirectoryName = null;
            audioFileHandler.GenerateOralExamFileDirectoryPath(examNumber);
            Begin();
            return Tuple.Create(true, audioFileHandler.OralExamFileDirectoryName);
        }

        /// <summary>Continues a recording of the same day.</summary>
        public bool Continue(string directoryName)
        {
            audioFileHandler.OralExamFileDirectoryName = directoryName.Replace(".zip", "");
            string directoryPath = audioFileHandler.GenerateOralExamFileDirectoryPath(null);
            if (Directory.GetCreationTime(directoryPath).Date != DateTime.Today)
            {
                return false;
            }
            Begin();
            return true;
        }

        public void Pause() => WriteFragment();

        public void Resume() => Begin();

        public void Reset()
        {
            clock.Reset();
            fragmentPath = null;
        }

        public void Save() => WriteFragment();

        public void CacheAudioRecord()
        {
        }

        private void Begin()
        {
            fragmentPath = audioFileHandler.GenerateOralExamFileFragmentPath();
            clock.Restart();
            Host.Print($"Microphone: recording into {Path.GetFileName(Path.GetDirectoryName(fragmentPath))}");
        }

        private void WriteFragment()
        {
            if (fragmentPath == null)
            {
                return;
            }
            using (var file = new FileStream(fragmentPath, FileMode.Append))
            {
                // Writes zeros, not sound. The byte count encodes elapsed time at BytesPerSecond:
                // 2.5 s gives 40,000 bytes, which GetTotalOralExamFileDuration turns back into
                // 2,500 ms.
                file.Write(new byte[(int)(clock.Elapsed.TotalSeconds * BytesPerSecond)]);
            }
            Host.Print($"Microphone: {clock.Elapsed.TotalSeconds:0.0} s written to {Path.GetFileName(fragmentPath)}");
            Reset();
        }
    }

    /// <summary>Plays on a clock: the listening comprehension for the length its WAV header gives
    /// (other files at 16,000 bytes a second), the recordings for the length of their fragments.</summary>
    public sealed class DeviceAudioPlayer : IAudioPlayer
    {
        private readonly IAudioFileHandler audioFileHandler;
        private readonly Stopwatch clock = new Stopwatch();
        private int listeningDuration;
        private int startPosition;

        public DeviceAudioPlayer(IAudioFileHandler audioFileHandler) => this.audioFileHandler = audioFileHandler;

        private int Position => Math.Min(listeningDuration, startPosition + (int)clock.ElapsedMilliseconds);

        public int GetFullListeningComprehensionDuration() => listeningDuration;

        public int GetRemainingListeningComprehensionDuration() => listeningDuration - Position;

        public void StartListeningComprehension(string directoryName)
        {
            byte[] file = File.ReadAllBytes(directoryName);
            bool isWave = file.Length > 44 && Encoding.ASCII.GetString(file, 0, 4) == "RIFF";
            listeningDuration = isWave
                ? (int)(BitConverter.ToInt32(file, 40) * 1000L / BitConverter.ToInt32(file, 28))
                : (int)(file.Length * 1000L / DeviceAudioRecorder.BytesPerSecond);
            startPosition = 0;
            clock.Reset();
        }

        public void PlayListeningComprehension()
        {
            clock.Start();
            Host.Print($"Speaker: listening comprehension playing from {Position / 1000.0:0.0} s of {listeningDuration / 1000.0:0.0} s");
        }

        public void PauseListeningComprehension()
        {
            clock.Stop();
            Host.Print($"Speaker: listening comprehension paused at {Position / 1000.0:0.0} s");
        }

        public void StopListeningComprehension()
        {
            startPosition = 0;
            clock.Reset();
            Host.Print("Speaker: listening comprehension stopped");
        }

        public void SeekToSeconds(int seconds)
        {
            startPosition = seconds * 1000;
            clock.Reset();
        }

        public void PlayOralExam(string directoryName, List<string> damagedFragmentPaths = null) => PlayOralExamFrom(directoryName, 0, damagedFragmentPaths);

        /// <summary>
        /// Plays nothing and ignores damagedFragmentPaths. It only prints the start position and
        /// the total length derived from the fragment sizes.
        /// </summary>
        public void PlayOralExamFrom(string directoryName, int elapsedTime, List<string> damagedFragmentPaths = null) =>
            Host.Print($"Speaker: recording {directoryName} playing from {elapsedTime / 1000.0:0.0} s of {GetTotalOralExamFileDuration(directoryName) / 1000.0:0.0} s");

        public void StopOralExam() => Host.Print("Speaker: recording stopped");

        public int GetTotalOralExamFileDuration(string directoryName) =>
            (int)(Fragments(directoryName).Sum(path => new FileInfo(path).Length) * 1000 / DeviceAudioRecorder.BytesPerSecond);

        /// <summary>Empty fragments cannot be played.</summary>
        public bool IsOralExamFilePlayable(string directoryName, out List<string> damagedFragmentPaths)
        {
            damagedFragmentPaths = Fragments(directoryName).Where(path => new FileInfo(path).Length == 0).ToList();
            return damagedFragmentPaths.Count == 0;
        }

        public void PlayAlarmSoundOrVibrate()
        {
            Vibration.Vibrate(TimeSpan.FromSeconds(2));
            Host.Print("Speaker: alarm");
        }

        private string[] Fragments(string directoryName)
        {
            try
            {
                return audioFileHandler.GetOralExamFileFragmentPathsFromDirectory(directoryName);
            }
            catch (DirectoryNotFoundException)
            {
                return new string[0];
            }
        }
    }
}
