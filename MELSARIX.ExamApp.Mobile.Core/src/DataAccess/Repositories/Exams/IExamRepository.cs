/*
 * Local storage contract for exams: per-user lists of current and synchronized exams, lookup by
 * id, merging received exams for a user, updating one, incrementing its played count, and deleting
 * a batch or old exams.
 */
using MELSARIX.ExamApp.Mobile.Context.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Exams
{
    public interface IExamRepository
    {
        Task<List<Exam>> GetCurrentExams(string currentUserPrincipalName);

        Task<List<Exam>> GetSynchronizedExams(string currentUserPrincipalName);

        Task<Exam> GetExamById(string examId);

        Task<bool> AddOrUpdateExamsAsync(IEnumerable<Exam> examsFromApi, string currentUserPrincipalName);

        Task<bool> UpdateExam(Exam exam);

        Task<bool> IncrementPlayedCount(Exam exam);

        Task DeleteOldExamsFromDb();

        Task<bool> DeleteRange(IEnumerable<Exam> examsToDelete);
    }
}
