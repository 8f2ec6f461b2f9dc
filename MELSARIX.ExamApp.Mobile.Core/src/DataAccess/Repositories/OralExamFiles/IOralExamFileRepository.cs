/*
 * Local storage contract for oral exam files: listing those of one exam, and adding, updating or
 * deleting a single file, each write reporting success as a bool.
 */
using MELSARIX.ExamApp.Mobile.Context.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.OralExamFiles
{
    public interface IOralExamFileRepository
    {
        Task<List<OralExamFile>> GetOralExamFilesByExamIdAsync(string examId);

        Task<bool> AddOralExamFileAsync(OralExamFile oralExamFile);

        Task<bool> UpdateOralExamFileAsync(OralExamFile oralExamFile);

        Task<bool> DeleteOralExamFileAsync(OralExamFile oralExamFile);
    }
}
