/*
 * Platform contract for sound: listening comprehension playback from a directory with pause, stop
 * and duration queries, oral exam playback from the start or from an elapsed time, seeking, and an
 * alarm that sounds or vibrates.
 */
using System.Collections.Generic;
using MELSARIX.ExamApp.Mobile.Context.Models;

namespace MELSARIX.ExamApp.Mobile.PlatformServices
{
    public interface IAudioPlayer
    {
        int GetFullListeningComprehensionDuration();
        int GetRemainingListeningComprehensionDuration();
        void StartListeningComprehension(string directoryName);
        void PlayListeningComprehension();
        void PauseListeningComprehension();
        void StopListeningComprehension();

        void PlayOralExam(string directoryName, List<string> damagedFragmentPaths = null);
        void PlayOralExamFrom(string directoryName, int elapsedTime, List<string> damagedFragmentPaths = null);
        void StopOralExam();
        int GetTotalOralExamFileDuration(string directoryName);

        /// <summary>
        /// The damaged paths it reports match the optional list parameter of PlayOralExam and
        /// PlayOralExamFrom.
        /// </summary>
        bool IsOralExamFilePlayable(string directoryName, out List<string> damagedFragmentPaths);

        void SeekToSeconds(int seconds);

        void PlayAlarmSoundOrVibrate();
    }
}
