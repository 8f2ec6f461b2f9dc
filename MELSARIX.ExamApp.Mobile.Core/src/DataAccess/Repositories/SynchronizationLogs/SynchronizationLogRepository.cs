/*
 * Stores synchronization logs locally and finds the most recent one for a user. Each call opens
 * and disposes its own DatabaseContext. The add is asynchronous and reports failure as false,
 * while the lookup runs on the calling thread and reports failure as null.
 */
using Microsoft.Extensions.Logging;
using MELSARIX.ExamApp.Mobile.Context;
using MELSARIX.ExamApp.Mobile.Context.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.SynchronizationLogs
{
    public class SynchronizationLogRepository : ISynchronizationLogRepository
    {
        private readonly ILogger logger;
        private readonly DbConfiguration dbConfiguration;

        public SynchronizationLogRepository(ILogger logger, DbConfiguration dbConfiguration)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.dbConfiguration = dbConfiguration ?? throw new ArgumentNullException(nameof(dbConfiguration));
        }

        public async Task<bool> AddSynchronizationLogAsync(SynchronizationLog synchronizationLog)
        {
            using var context = new DatabaseContext(this.dbConfiguration);

            try
            {
                context.SynchronizationLogs.Add(synchronizationLog);
                await context.SaveChangesAsync();

                return true;
            }
            catch (Exception e)
            {
                this.logger.LogError(e, $"Failed to add synchronization log to local database.");
                return false;
            }
        }

        /// <summary>
        /// Returns null when the user has no synchronization log or on a database error.
        /// </summary>
        public SynchronizationLog GetLatestSynchronizationLogByUser(string userPrincipalName)
        {
            using var context = new DatabaseContext(this.dbConfiguration);

            try
            {
                // Filters by user, sorts newest first and takes one row. FirstOrDefault runs the
                // query before the context is disposed. For example, logs at 09:00 and 14:30 for
                // the same user return the 14:30 one, and other users' logs are never returned.
                return context.SynchronizationLogs
                    .Where(s => s.UserPrincipalName.Equals(userPrincipalName))
                    .OrderByDescending(s => s.SynchronizationLogDateTime)
                    .FirstOrDefault();
            }
            catch (Exception e)
            {
                this.logger.LogError(e, $"Failed to fetch latest synchronization log from local database.");
                return null;
            }
        }
    }
}
