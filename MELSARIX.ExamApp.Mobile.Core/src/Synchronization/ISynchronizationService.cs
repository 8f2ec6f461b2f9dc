/*
 * Contract for exchanging exams with the server: downloading a user's current exams, uploading an
 * exam or an oral exam file, and updating a file's local record.
 */
using MELSARIX.ExamApp.Mobile.Context.Models;
using System.Threading.Tasks;

namespace MELSARIX.ExamApp.Mobile.Core.Synchronization
{
    public interface ISynchronizationService
    {
        Task<bool> DownloadCurrentExamsAsync(string currentUserPrincipalName);

        Task UploadExamAsync(Exam exam);

        Task UploadOralExamFileAsync(OralExamFile oralExamFile);

        Task UpdateOralExamFileInLocalDatabase(OralExamFile oralExamFile, bool deleteFileOnSuccess = true);
    }
}
