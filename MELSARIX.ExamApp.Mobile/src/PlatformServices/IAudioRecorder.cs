using System;
using System.Threading.Tasks;

namespace MELSARIX.ExamApp.Mobile.PlatformServices
{
    /// <summary>
    /// Platform-implemented recorder that keeps the recording in a cache until Save moves it into
    /// the file system.
    /// </summary>
    public interface IAudioRecorder
    {
        Task<bool> HasPermissionToUseMicrophone();
        Task<bool> IsMicAvailable();
        
        /// <summary>
        /// Starts the audio record.
        /// </summary>
        /// <returns>Tuple of the success flag and the error message.</returns>
        Tuple<bool, string> Start(string examNumber);

        /// <summary>
        /// Continues the audio record.
        /// </summary>
        /// <returns><c>true</c> if the previously running audio recording can be continued (exam number is the same and the continuation is invoked on the same day)</returns>
        bool Continue(string directoryName);
        void Pause();
        void Resume();

        /// <summary>
        /// Call before recording starts, erases the cached file.
        /// </summary>
        void Reset();

        /// <summary>
        /// Moves the record from cache to fileSystem under file name YYY_nnnn where YYY-year and nnnn-exam number.
        /// </summary>
        void Save();

        /// <summary>
        /// Moves currently uploaded autio record fragments into the cache directory
        /// </summary>
        void CacheAudioRecord();
    }
}
