/*
 * Manages exam audio files under a root folder. Listening comprehension mp3 files go in a
 * ListeningComprehensions subfolder, and oral exam recordings are stored as timestamped .aac
 * fragments in numbered folders under OralExamFiles. An oral exam folder name is chosen once per
 * instance from the exam number plus a two-digit counter and cached in OralExamFileDirectoryName,
 * which fragment paths then reuse, so GenerateOralExamFileDirectoryPath must run before
 * GenerateOralExamFileFragmentPath. A folder's fragments can be listed, sized, pruned by size,
 * zipped into a file inside that folder, or restored from a received zip payload. Several oral
 * exam files can also be packed into one in-memory zip.
 */
using MELSARIX.ExamApp.Mobile.Context.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace MELSARIX.ExamApp.Mobile.Core.LocalAudioFileHandling
{
    public class AudioFileHandler : IAudioFileHandler
    {
        private readonly IFileSystem fileSystem;
        private readonly string audioFilesPath;
        private readonly string oralExamFilesPath;

        /// <summary>
        /// Uses the real disk; the other constructor accepts a substitute IFileSystem.
        /// </summary>
        public AudioFileHandler(string audioFilesPath) : this(audioFilesPath, new FileSystem()) { }

        public AudioFileHandler(string audioFilesPath, IFileSystem fileSystem)
        {
            this.audioFilesPath = audioFilesPath;
            this.fileSystem = fileSystem;
            // Every oral exam folder lives under this subfolder of the root; it is not created
            // here but when a folder name is first generated.
            oralExamFilesPath = fileSystem.Path.Combine(audioFilesPath, "OralExamFiles");
        }

        /// <summary>
        /// Set by SaveListeningComprehensionFileToDevice and read by
        /// DeleteListeningComprehensionDirectory; the public setter lets callers change what that
        /// delete removes.
        /// </summary>
        public string ListeningComprehensionDirectoryPath { get; set; }

        public string ListeningComprehensionFileName { get; private set; }

        /// <summary>
        /// Once non-null, GenerateOralExamFileDirectoryPath reuses this name for any exam number,
        /// so it must be set back to null to start a new folder.
        /// </summary>
        public string OralExamFileDirectoryName { get; set; }

        public string SaveListeningComprehensionFileToDevice(string examNumber, byte[] listeningComprehensionFile)
        {
            GenerateListeningComprehensionFileDirectory();
            // For exam number 42 this gives listeningComprehension_42.mp3.
            ListeningComprehensionFileName = string.Format("{0}_{1}.mp3", "listeningComprehension", examNumber);

            var newFilePath = fileSystem.Path.Combine(ListeningComprehensionDirectoryPath, ListeningComprehensionFileName);
            // An existing file is kept as it is and the passed bytes are ignored; the path is
            // returned either way.
            if (!fileSystem.File.Exists(newFilePath))
            {
                fileSystem.File.WriteAllBytes(newFilePath, listeningComprehensionFile);
            }

            return newFilePath;
        }

        public void DeleteListeningComprehensionFileFromDevice(string examNumber)
        {
            // Also updates the public file name property, and builds the folder path itself
            // instead of reading ListeningComprehensionDirectoryPath, so it works on an instance
            // that never saved the file.
            ListeningComprehensionFileName = string.Format("{0}_{1}.mp3", "listeningComprehension", examNumber);

            var directoryPath = fileSystem.Path.Combine(audioFilesPath, "ListeningComprehensions");
            var filePath = fileSystem.Path.Combine(directoryPath, ListeningComprehensionFileName);
            if (fileSystem.File.Exists(filePath))
            {
                fileSystem.File.Delete(filePath);
            }
        }

        public string GenerateOralExamFileDirectoryPath(string examNumber)
        {
            if (OralExamFileDirectoryName == null)
            {
                OralExamFileDirectoryName = GenerateOralExamFileDirectoryName(examNumber);
            }

            var directoryPath = fileSystem.Path.Combine(oralExamFilesPath, OralExamFileDirectoryName);
            if (!fileSystem.Directory.Exists(directoryPath))
            {
                fileSystem.Directory.CreateDirectory(directoryPath);
            }

            return directoryPath;
        }

        public string GenerateOralExamFileFragmentPath()
        {
            // The year-first timestamp makes names sort in recording order, which
            // GetOralExamFileFragmentPathsFromDirectory relies on; OralExamFileDirectoryName must
            // already be set.
            return fileSystem.Path.Combine(oralExamFilesPath, OralExamFileDirectoryName, string.Format("{0:yyyy-MM-dd-HH-mm-ss}.aac", DateTime.Now));
        }

        public void DeleteListeningComprehensionDirectory()
        {
            if (!string.IsNullOrWhiteSpace(ListeningComprehensionDirectoryPath) && fileSystem.Directory.Exists(ListeningComprehensionDirectoryPath))
            {
                fileSystem.Directory.Delete(ListeningComprehensionDirectoryPath, true);
            }
        }

        public void DeleteOralExamFileFragmentsDirectory(string directoryName)
        {
            // Accepts either a folder name or its zip file name; Replace removes every ".zip"
            // occurrence in the name.
            var directoryPath = fileSystem.Path.Combine(oralExamFilesPath, directoryName.Replace(".zip", ""));
            if (fileSystem.Directory.Exists(directoryPath))
            {
                fileSystem.Directory.Delete(directoryPath, true);
            }
        }

        // max byte size = 20 kb
        public void DeleteOralExamFileFragments(List<string> fragmentPaths, int maxByteSize = 20480)
        {
            foreach (var fragmentPath in fragmentPaths)
            {
                // Only fragments no larger than the limit are deleted, so with the default a
                // 20480-byte file goes and a 20481-byte one stays; missing paths are skipped.
                if (fileSystem.File.Exists(fragmentPath) && fileSystem.FileInfo.FromFileName(fragmentPath).Length <= maxByteSize)
                {
                    fileSystem.File.Delete(fragmentPath);
                }
            }
        }

        public FileInfo ZipOralExamFileFragmentsDirectory(string directoryName)
        {
            var directoryPath = fileSystem.Path.Combine(oralExamFilesPath, directoryName);
            // The zip is written inside the folder it archives and is named after it, e.g.
            // OralExamFiles/42.01/42.01.zip.
            var zipFilePath = fileSystem.Path.Combine(directoryPath, directoryName + ".zip");
            var zipFile = new FileInfo(zipFilePath);
            // A FileInfo is returned even when nothing gets written, so callers must check whether
            // the file exists.
            if (!fileSystem.Directory.Exists(directoryPath))
            {
                return zipFile;
            }
            // Deleting the old archive before listing files keeps it out of the new one; the new
            // zip is created after GetFiles, so it is left out too.
            if (fileSystem.File.Exists(zipFilePath))
            {
                fileSystem.File.Delete(zipFilePath);
            }
            var paths = fileSystem.Directory.GetFiles(directoryPath);

            if (!paths.Any())
            {
                return zipFile;
            }

            using (var memoryStream = new MemoryStream())
            {
                // leaveOpen true keeps memoryStream usable after the archive is disposed, and
                // disposal is what finishes the zip data, so the copy must come after this block.
                using (var zipArchive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
                {
                    foreach (var path in paths)
                    {
                        var info = new FileInfo(path);
                        zipArchive.CreateEntryFromFile(info.FullName, info.Name);
                    }
                }

                using (var fileStream = new FileStream(zipFilePath, FileMode.Create))
                {
                    // Writing the archive left the position at the end, so rewind before copying.
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    memoryStream.CopyTo(fileStream);
                }
            }

            return zipFile;
        }

        public void UnzipOralExamFileFragments(string fileName, byte[] payload)
        {
            var zipFilePath = fileSystem.Path.Combine(oralExamFilesPath, fileName);
            // fileName is used as the folder name; the folder is created even when payload is
            // null, leaving an empty folder.
            if (!fileSystem.Directory.Exists(zipFilePath))
            {
                fileSystem.Directory.CreateDirectory(zipFilePath);
            }

            if (payload == null)
            {
                return;
            }

            var targetDirectory = fileSystem.Path.GetFullPath(zipFilePath);
            var separator = fileSystem.Path.DirectorySeparatorChar.ToString();
            // The trailing separator stops a sibling such as .../42.01x from passing the prefix
            // test meant for .../42.01.
            if (!targetDirectory.EndsWith(separator, StringComparison.Ordinal))
            {
                targetDirectory += separator;
            }

            using (var memoryStream = new MemoryStream(payload))
            {
                var archive = new ZipArchive(memoryStream, ZipArchiveMode.Read);
                foreach (var d in archive.Entries)
                {
                    var entryPath = fileSystem.Path.GetFullPath(fileSystem.Path.Combine(zipFilePath, d.FullName));
                    // Entries whose resolved path lands outside the target folder, for example
                    // through ../ segments, are skipped.
                    if (!entryPath.StartsWith(targetDirectory, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Files already on disk are kept, so repeated unzips only add missing
                    // fragments.
                    if (!fileSystem.File.Exists(entryPath))
                    {
                        d.ExtractToFile(entryPath);
                    }
                }
            }
        }

        public byte[] ZipAllOralExamFiles(List<OralExamFile> oralExamFiles)
        {
            // Null or empty input yields null rather than an empty archive.
            if (oralExamFiles == null || oralExamFiles.Count == 0)
            {
                return null;
            }

            using (var memoryStream = new MemoryStream())
            {
                using (var zipArchive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
                {
                    foreach (var oefFile in oralExamFiles)
                    {
                        using (var entry = zipArchive.CreateEntry(oefFile.Filename, CompressionLevel.Fastest).Open())
                        {
                            using (var writer = new BinaryWriter(entry))
                            {
                                writer.Write(oefFile.Payload);
                            }
                        }
                    }
                }

                // Read only after the archive is disposed, so the finished zip data is included.
                return memoryStream.ToArray();
            }
        }

        public string[] GetOralExamFileFragmentPathsFromDirectory(string directoryName)
        {
            // Leaves out the folder's zip and orders by name, which matches recording order for
            // timestamp-named fragments.
            return new DirectoryInfo(fileSystem.Path.Combine(oralExamFilesPath, directoryName)).GetFiles().OrderBy(f => f.Name).Where(f => !f.Extension.EndsWith("zip", StringComparison.OrdinalIgnoreCase)).Select(f => f.FullName).ToArray();
        }

        public long GetTotalByteSizeOfOralExamFileFragmentsFromDirectory(string directoryName)
        {
            // Sums every file in the folder, including any zip archive present.
            var sizes = new DirectoryInfo(fileSystem.Path.Combine(oralExamFilesPath, directoryName)).GetFiles().Select(f => f.Length);
            long totalSize = 0;
            foreach (var fileSize in sizes)
            {
                totalSize += fileSize;
            }

            return totalSize;
        }

        private List<IDirectoryInfo> GetOralExamFileDirectories(string examNumber)
        {
            var directories = fileSystem.DirectoryInfo.FromDirectoryName(oralExamFilesPath).GetDirectories().ToList();
            // Matches by name prefix, so "42" also matches a folder like "420.01".
            return directories.Where(d => d.Name.StartsWith(examNumber)).ToList();
        }

        private void GenerateListeningComprehensionFileDirectory()
        {
            var directoryPath = fileSystem.Path.Combine(audioFilesPath, "ListeningComprehensions");
            if (!fileSystem.Directory.Exists(directoryPath))
            {
                fileSystem.Directory.CreateDirectory(directoryPath);
            }
            // Stored so DeleteListeningComprehensionDirectory knows what to remove.
            ListeningComprehensionDirectoryPath = directoryPath;
        }

        private string GenerateOralExamFileDirectoryName(string examNumber)
        {
            if (!fileSystem.Directory.Exists(oralExamFilesPath))
            {
                fileSystem.Directory.CreateDirectory(oralExamFilesPath);
            }

            var directories = GetOralExamFileDirectories(examNumber);
            if (directories.Any())
            {
                var iterations = new List<int>();
                foreach (var d in directories)
                {
                    // A name without trailing digits fails to parse and counts as 0.
                    int.TryParse(new Regex(@"\d+$").Match(d.Name).Value, out int value);
                    iterations.Add(value);
                }

                // Example: folders 42.01 and 42.03 give a max of 3, so the first candidate is
                // 42.04; D2 pads to two digits, but larger counters grow, e.g. 42.100.
                var firstGeneratedDirectoryName = examNumber + "." + $"{iterations.Max() + 1:D2}";

                return CheckIfDirectoryExistsAndGetNameRecursive(firstGeneratedDirectoryName, examNumber, iterations.Max() + 1);
            }

            // With no matching folder, numbering starts at 42.01 for exam 42.
            var lastGeneratedIterationName = examNumber + "." + $"{1:D2}";

            return CheckIfDirectoryExistsAndGetNameRecursive(lastGeneratedIterationName, examNumber, 1);
        }

        private string CheckIfDirectoryExistsAndGetNameRecursive(string generatedDirectoryName, string examNumber, int number)
        {
            var fullDirectoryPath = fileSystem.Path.Combine(oralExamFilesPath, generatedDirectoryName);
            if (!fileSystem.Directory.Exists(fullDirectoryPath))
            {
                return generatedDirectoryName;
            }

            // Increments the counter and retries until a free name is found, e.g. 42.04 taken
            // leads to 42.05.
            return CheckIfDirectoryExistsAndGetNameRecursive(examNumber + "." + $"{++number:D2}", examNumber, number);
        }
    }
}
