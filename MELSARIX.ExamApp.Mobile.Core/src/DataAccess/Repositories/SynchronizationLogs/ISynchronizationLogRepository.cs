/*
 * Stores synchronization logs and reads back a user's latest one. The read is synchronous, unlike
 * the add.
 */
using MELSARIX.ExamApp.Mobile.Context.Models;
using System.Threading.Tasks;

namespace MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.SynchronizationLogs
{
    public interface ISynchronizationLogRepository
    {
        Task<bool> AddSynchronizationLogAsync(SynchronizationLog synchronizationLog);

        SynchronizationLog GetLatestSynchronizationLogByUser(string userPrincipalName);
    }
}
