/*
 * Keeps oral exam file records in the local database. Each method opens and disposes its own
 * DatabaseContext, logs any failure inside its try and returns an empty list or false instead.
 * Reads and deletes load each file with its Attendees collection. Updates and deletes find the
 * stored row by ID and work on that tracked copy, not on the object passed in.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MELSARIX.ExamApp.Mobile.Context;
using MELSARIX.ExamApp.Mobile.Context.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.OralExamFiles
{
    public class OralExamFileRepository : IOralExamFileRepository
    {
        private readonly ILogger logger;
        private readonly DbConfiguration dbConfiguration;

        public OralExamFileRepository(ILogger logger, DbConfiguration dbConfiguration)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.dbConfiguration = dbConfiguration ?? throw new ArgumentNullException(nameof(dbConfiguration));
        }

        /// <summary>
        /// Returns the exam's oral exam files with their attendees loaded, or an empty list on a
        /// database error.
        /// </summary>
        public async Task<List<OralExamFile>> GetOralExamFilesByExamIdAsync(string examId)
        {
            using var context = new DatabaseContext(this.dbConfiguration);

            try
            {
                // Include fills each file's Attendees in the same query. The returned files are
                // detached once the context is disposed, so changing them alters nothing in the
                // database by itself.
                return await context.OralExamFiles.Include(o => o.Attendees)
                    .Where(o => o.ExamID.Equals(examId))
                    .ToListAsync();
            }
            catch (Exception e)
            {
                this.logger.LogError(e, $"Failed to fetch oral exam files by examId from local database.");
                // An error and an exam without files both give an empty list, which callers can
                // iterate without a null check.
                return new List<OralExamFile>();
            }
        }

        public async Task<bool> AddOralExamFileAsync(OralExamFile oralExamFile)
        {
            using var context = new DatabaseContext(this.dbConfiguration);

            try
            {
                // Nothing is written before the save. An error in either step is logged and gives
                // false.
                context.OralExamFiles.Add(oralExamFile);
                await context.SaveChangesAsync();

                return true;
            }
            catch (Exception e)
            {
                this.logger.LogError(e, $"Failed to add oral exam file to local database.");
                return false;
            }
        }

        /// <summary>
        /// Overwrites the scalar values of the stored file; its attendees are left as stored.
        /// Returns false when no file with that id exists.
        /// </summary>
        public async Task<bool> UpdateOralExamFileAsync(OralExamFile oralExamFile)
        {
            using var context = new DatabaseContext(this.dbConfiguration);

            try
            {
                // Only the passed file's ID is used for the lookup. A file that was never added
                // gives false below instead of being inserted.
                var oralExamFileFromDatabase = await context.OralExamFiles.FirstOrDefaultAsync(o => o.ID == oralExamFile.ID);

                if (oralExamFileFromDatabase == null)
                {
                    return false;
                }

                // SetValues copies the same-named properties of the passed object onto the tracked
                // row, but not its Attendees collection.
                context.Entry(oralExamFileFromDatabase).CurrentValues.SetValues(oralExamFile);
                await context.SaveChangesAsync();

                return true;
            }
            catch (Exception e)
            {
                this.logger.LogError(e, $"Failed to update oral exam file in local database.");
                return false;
            }
        }

        /// <summary>
        /// The file's attendees are loaded with it, so their link to the file is cleared when the
        /// file is removed.
        /// </summary>
        public async Task<bool> DeleteOralExamFileAsync(OralExamFile oralExamFile)
        {
            using var context = new DatabaseContext(this.dbConfiguration);

            try
            {
                // The row is reloaded rather than removing the passed object, so the attendees
                // handled on removal are those stored now, whatever the caller's object holds.
                var oralExamFileFromDatabase = await context.OralExamFiles.Include(o => o.Attendees)
                    .FirstOrDefaultAsync(o => o.ID == oralExamFile.ID);

                if (oralExamFileFromDatabase == null)
                {
                    return false;
                }

                context.OralExamFiles.Remove(oralExamFileFromDatabase);
                await context.SaveChangesAsync();

                return true;
            }
            catch (Exception e)
            {
                this.logger.LogError(e, $"Failed to delete oral exam file from local database.");
                return false;
            }
        }
    }
}
