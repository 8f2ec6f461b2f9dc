/*
 * Appends protocol entries to the local database, one context per call.
 * CreateAndAddProtocolOnError builds an error entry and hands it to AddProtocolEntry. Both
 * therefore report a failed write as false rather than throwing.
 */
using Microsoft.Extensions.Logging;
using MELSARIX.ExamApp.Mobile.Context;
using MELSARIX.ExamApp.Mobile.Context.Enums;
using MELSARIX.ExamApp.Mobile.Context.Models;
using System;
using System.Threading.Tasks;

namespace MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Protocols
{
    public class ProtocolRepository : IProtocolRepository
    {
        private readonly ILogger logger;
        private readonly DbConfiguration dbConfiguration;

        public ProtocolRepository(ILogger logger, DbConfiguration dbConfiguration)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.dbConfiguration = dbConfiguration ?? throw new ArgumentNullException(nameof(dbConfiguration));
        }

        public async Task<bool> AddProtocolEntry(Protocol protocolEntry)
        {
            using var context = new DatabaseContext(this.dbConfiguration);

            try
            {
                context.Protocols.Add(protocolEntry);
                await context.SaveChangesAsync();

                return true;
            }
            catch (Exception e)
            {
                this.logger.LogError(e, $"Failed to add protocol entry to local database.");
                return false;
            }
        }

        /// <summary>
        /// Writes an error entry for the exam, naming the file it concerns when one is given.
        /// </summary>
        public Task<bool> CreateAndAddProtocolOnError(string examId, string errorMessage, string userPrincipalName, string fileName = null)
        {
            // The task is returned without await, and its failures are already turned into false
            // inside AddProtocolEntry. The timestamp is local device time, and the enum is stored
            // as its int value. A null fileName stays null in the entry.
            return AddProtocolEntry(new Protocol
            {
                ExamID = examId,
                ProtocolDate = DateTime.Now,
                Message = errorMessage,
                ProtocolStateID = (int)ProtocolState.Error,
                FileName = fileName,
                Username = userPrincipalName
            });
        }
    }
}
