/*
 * Contract for the exam files kept on the device. It covers the listening comprehension file,
 * saved and deleted per exam number, and oral exam recordings stored as fragment files in a
 * directory that can be zipped, unzipped, listed and measured. OralExamFileDirectoryName is shared
 * state: DeviceAudioRecorder sets it before calling GenerateOralExamFileDirectoryPath and reads it
 * back afterwards, and fragment paths are then generated inside that directory.
 */
using MELSARIX.ExamApp.Mobile.Context.Models;
using System.Collections.Generic;
using System.IO;

namespace MELSARIX.ExamApp.Mobile.Core.LocalAudioFileHandling
{
    public interface IAudioFileHandler
    {
        string ListeningComprehensionDirectoryPath { get; set; }

        string ListeningComprehensionFileName { get; }

        string OralExamFileDirectoryName { get; set; }

        string SaveListeningComprehensionFileToDevice(string examNumber, byte[] listeningComprehensionFile);

        void DeleteListeningComprehensionFileFromDevice(string examNumber);

        string GenerateOralExamFileDirectoryPath(string examNumber);

        string GenerateOralExamFileFragmentPath();

        void DeleteListeningComprehensionDirectory();

        void DeleteOralExamFileFragmentsDirectory(string directoryName);

        void DeleteOralExamFileFragments(List<string> fragmentPaths, int maxByteSize = 20480);

        FileInfo ZipOralExamFileFragmentsDirectory(string directoryName);

        void UnzipOralExamFileFragments(string fileName, byte[] payload);

        byte[] ZipAllOralExamFiles(List<OralExamFile> oralExamFiles);

        string[] GetOralExamFileFragmentPathsFromDirectory(string directoryName);

        long GetTotalByteSizeOfOralExamFileFragmentsFromDirectory(string directoryName);
    }
}
