/*
 * Reads and writes exams in the local Entity Framework database and keeps the audio files on the
 * device in step with those rows. Each public method, and each helper of DeleteOldExamsFromDb,
 * creates its own DatabaseContext from the shared DbConfiguration and disposes it on return, so
 * returned Exam objects are no longer tracked and writes look the exam up again by ExamID. Reads
 * fill attendees, protocol entries and, except in GetSynchronizedExams, oral exam files with
 * separate queries per exam. AddOrUpdateExamsAsync merges an API list, deletes listening
 * comprehension files and removes future exams the API no longer lists. Database errors inside the
 * try blocks are logged and returned as empty lists, null or false.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MELSARIX.ExamApp.Mobile.Context;
using MELSARIX.ExamApp.Mobile.Context.Enums;
using MELSARIX.ExamApp.Mobile.Context.Models;
using MELSARIX.ExamApp.Mobile.Core.LocalAudioFileHandling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Exams
{
    public class ExamRepository : IExamRepository
    {
        #region Private members

        /// <summary>
        /// Receives each caught database exception; no method here rethrows one.
        /// </summary>
        private readonly ILogger logger;
        /// <summary>
        /// Input for every new DatabaseContext; no context outlives a single call.
        /// </summary>
        private readonly DbConfiguration dbConfiguration;
        /// <summary>
        /// Deletes listening comprehension files and oral exam fragment directories on the device.
        /// </summary>
        private readonly IAudioFileHandler audioFileHandler;

        #endregion



        #region Constructor

        /// <summary>
        /// Each argument is required; a null one throws ArgumentNullException at construction
        /// rather than failing later inside a query.
        /// </summary>
        public ExamRepository(ILogger logger, DbConfiguration dbConfiguration, IAudioFileHandler audioFileHandler)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.dbConfiguration = dbConfiguration ?? throw new ArgumentNullException(nameof(dbConfiguration));
            this.audioFileHandler = audioFileHandler ?? throw new ArgumentNullException(nameof(audioFileHandler));
        }

        #endregion



        #region Public methods
        /// <summary>
        /// Returns the user's exams in states up to Finished, ordered by AccessDate, with attendees, audio
        /// files and protocol entries loaded. A database error returns an empty list, which callers
        /// cannot tell apart from having no exams.
        /// </summary>
        public async Task<List<Exam>> GetCurrentExams(string currentUserPrincipalName)
        {
            // The context is disposed when the method returns, so the returned exams and their
            // lists are detached and later edits are not saved unless passed to UpdateExam or a
            // similar method.
            using var context = new DatabaseContext(this.dbConfiguration);

            try
            {
                // The filter compares ExamStateID numerically, so it relies on every state up to
                // Finished having a value no greater than ExamState.Finished.
                var currentExamsFromDatabase = await context.Exams
                    .Where(e => e.UserPrincipalName.Equals(currentUserPrincipalName) &&
                        e.ExamStateID <= (int)ExamState.Finished)
                    .OrderBy(e => e.AccessDate)
                    .ToListAsync();

                // Runs three further queries per exam, so ten exams mean thirty extra round trips
                // on this context.
                foreach (var currentExam in currentExamsFromDatabase)
                {
                    // Wrapping the query result in a new list replaces whatever the navigation
                    // held before.
                    currentExam.Attendees = new List<Attendee>(
                        await context.Attendees.Where(a => a.ExamID.Equals(currentExam.ExamID))
                        .ToListAsync());

                    currentExam.OralExamFiles = new List<OralExamFile>(
                        await context.OralExamFiles.Where(o => o.ExamID.Equals(currentExam.ExamID))
                        .ToListAsync());

                    var currentExamProtocols = await context.Protocols
                        .Where(p => p.ExamID.Equals(currentExam.ExamID)).ToListAsync();

                    currentExam.ProtocolEntries = new List<Protocol>(currentExamProtocols);
                }

                return currentExamsFromDatabase;
            }
            catch (Exception e)
            {
                this.logger.LogError(e, $"Failed to fetch current exams from local database.");
                return new List<Exam>();
            }
        }

        /// <summary>
        /// Returns exams in state Synchronized or NotSynchronized. Unlike GetCurrentExams, OralExamFiles is not loaded here
        /// and stays at whatever the entity initializes it to.
        /// </summary>
        public async Task<List<Exam>> GetSynchronizedExams(string currentUserPrincipalName)
        {
            using var context = new DatabaseContext(this.dbConfiguration);

            try
            {
                // Matches the two states by equality, so this filter does not depend on how the
                // enum values are ordered.
                var synchronizedExamsFromDatabase = await context.Exams
                    .Where(e => e.UserPrincipalName.Equals(currentUserPrincipalName) &&
                        (e.ExamStateID == (int)ExamState.Synchronized || e.ExamStateID == (int)ExamState.NotSynchronized))
                    .OrderBy(e => e.AccessDate)
                    .ToListAsync();

                // Two queries per exam; OralExamFiles is left out, matching the summary above.
                foreach (var synchronizedExam in synchronizedExamsFromDatabase)
                {
                    synchronizedExam.Attendees = new List<Attendee>(
                        await context.Attendees.Where(a => a.ExamID.Equals(synchronizedExam.ExamID))
                        .ToListAsync());

                    var synchronizedExamProtocols = await context.Protocols
                        .Where(p => p.ExamID.Equals(synchronizedExam.ExamID)).ToListAsync();

                    synchronizedExam.ProtocolEntries = new List<Protocol>(synchronizedExamProtocols);
                }

                return synchronizedExamsFromDatabase;
            }
            catch (Exception e)
            {
                this.logger.LogError(e, $"Failed to fetch synchronized exams from local database.");
                return new List<Exam>();
            }
        }

        public async Task<Exam> GetExamById(string examId)
        {
            using var context = new DatabaseContext(this.dbConfiguration);

            try
            {
                // If no exam has this id, examFromDatabase is null and the next line throws; the
                // catch then logs an error and returns null, so callers get null for both an
                // unknown id and a database failure.
                var examFromDatabase = await context.Exams.FirstOrDefaultAsync(e => e.ExamID.Equals(examId));

                var examAttendees = await context.Attendees.Where(a => a.ExamID.Equals(examFromDatabase.ExamID))
                    .ToListAsync();

                var oralExamFiles = await context.OralExamFiles.Where(o => o.ExamID.Equals(examFromDatabase.ExamID))
                    .ToListAsync();

                var examProtocols = await context.Protocols.Where(p => p.ExamID.Equals(examFromDatabase.ExamID))
                    .ToListAsync();

                // The three child lists are assigned only after all queries succeed, so the exam
                // is never returned half filled.
                examFromDatabase.Attendees = new List<Attendee>(examAttendees);
                examFromDatabase.OralExamFiles = new List<OralExamFile>(oralExamFiles);
                examFromDatabase.ProtocolEntries = new List<Protocol>(examProtocols);

                return examFromDatabase;
            }
            catch (Exception e)
            {
                this.logger.LogError(e, $"Failed to fetch exam by examId from local database");
                return null;
            }
        }

        public async Task<bool> AddOrUpdateExamsAsync(IEnumerable<Exam> examsFromApi, string currentUserPrincipalName)
        {
            using var context = new DatabaseContext(this.dbConfiguration);

            try
            {
                // examsFromApi is enumerated here and again by both helpers below, so a lazily
                // built sequence is evaluated several times.
                foreach (var examFromApi in examsFromApi)
                {
                    // Looking the exam up on the same context means that updates, additions and
                    // the deletions below are all written by the single SaveChangesAsync call.
                    var examFromDatabase = await context.Exams.Include(e => e.Attendees)
                        .FirstOrDefaultAsync(e => e.ExamID.Equals(examFromApi.ExamID));

                    // Exam is already in database
                    if (examFromDatabase != null)
                    {
                        // No values of exam that is still in preparation or already written should be overwritten
                        // Only access until value
                        if (examFromDatabase.ExamStateID < (int)ExamState.Finished)
                        {
                            // SetValues copies matching scalar properties from the API object onto
                            // the tracked entity, including ExamStateID; navigation lists such as
                            // Attendees are not copied.
                            context.Entry(examFromDatabase).CurrentValues.SetValues(examFromApi);
                        }
                        else
                        {
                            // Reached for Finished and every higher state, so the local state and
                            // content of those exams stay as they are.
                            examFromDatabase.AccessUntil = examFromApi.AccessUntil;
                        }
                    }
                    else
                    {
                        // Add new Exam to database
                        context.Exams.Add(examFromApi);
                    }
                }

                // Deletes the listening comprehension file of every exam in the API list, new or
                // existing; this happens on the device before the save and is not undone if
                // SaveChangesAsync throws.
                DeleteListeningComprehensionFilesForExams(examsFromApi);

                // Only marks exams for removal on the shared context; the rows go in the save that
                // follows.
                DeleteExamsNotContainedInExamsFromApi(examsFromApi, context, currentUserPrincipalName);

                // Writes additions, updates and removals together; any exception here returns
                // false after the files above are already gone.
                await context.SaveChangesAsync();

                return true;
            }
            catch (Exception e)
            {
                this.logger.LogError(e, $"Failed to add or update examsFromApi in local database.");
                return false;
            }
        }

        /// <summary>
        /// Removes exams of the given user that are scheduled in the future but absent from the API
        /// list, for example local exams A and B with API list A: B is removed if its Date is later
        /// than now.
        /// </summary>
        private void DeleteExamsNotContainedInExamsFromApi(IEnumerable<Exam> examsFromApi, DatabaseContext context,
            string currentUserPrincipalName)
        {
            // An empty API list returns at once, so an empty response never wipes the local exams.
            if (!examsFromApi.Any())
            {
                // Do nothing here
                return;
            }

            // Materialized so the Contains call below can be translated into an IN list in the
            // query.
            var examIdsFromApi = examsFromApi.Select(e => e.ExamID).ToList();

            // Past exams are kept even when the API no longer lists them; only Date > DateTime.Now
            // qualifies.
            var examsToDelete = context.Exams.Include(e => e.Attendees)
                .Where(e => !examIdsFromApi.Contains(e.ExamID) &&
                    e.UserPrincipalName.Equals(currentUserPrincipalName) &&
                    e.Date > DateTime.Now).ToList();

            // Marks the rows as deleted on the caller's context; AddOrUpdateExamsAsync saves them.
            context.Exams.RemoveRange(examsToDelete);

            DeleteListeningComprehensionFilesForExams(examsToDelete);
        }

        /// <summary>
        /// Calls the file handler once per exam id; how a missing file is handled is up to the
        /// handler.
        /// </summary>
        private void DeleteListeningComprehensionFilesForExams(IEnumerable<Exam> exams)
        {
            foreach (var exam in exams)
            {
                this.audioFileHandler.DeleteListeningComprehensionFileFromDevice(exam.ExamID);
            }
        }

        public async Task<bool> UpdateExam(Exam exam)
        {
            using var context = new DatabaseContext(this.dbConfiguration);

            try
            {
                var examFromDatabase = await context.Exams
                    .FirstOrDefaultAsync(e => e.ExamID.Equals(exam.ExamID));

                // An unknown id returns false without logging, unlike a database error.
                if (examFromDatabase == null)
                {
                    return false;
                }

                // Copies the scalar values of the caller's exam onto the tracked row, so a
                // detached exam from GetExamById can be saved this way.
                context.Entry(examFromDatabase).CurrentValues.SetValues(exam);
                await context.SaveChangesAsync();

                return true;
            }
            catch (Exception e)
            {
                this.logger.LogError(e, $"Failed to update exam in local database.");
                return false;
            }
        }

        /// <summary>
        /// Raises PlayedCount by one and stores it, with 3 as the ceiling checked before any
        /// database access.
        /// </summary>
        public async Task<bool> IncrementPlayedCount(Exam exam)
        {
            if (exam == null)
            {
                return false;
            }

            // For example, PlayedCount 2 passes and becomes 3, and the next call with the same
            // object returns false here.
            if (exam.PlayedCount >= 3)
            {
                return false;
            }


            using var context = new DatabaseContext(this.dbConfiguration);

            try
            {
                var examFromDatabase = await context.Exams
                    .FirstOrDefaultAsync(e => e.ExamID == exam.ExamID);

                if (examFromDatabase == null)
                {
                    return false;
                }

                // The caller's object is incremented as well, so it stays equal to the stored
                // value without a reload.
                exam.PlayedCount++;
                examFromDatabase.PlayedCount = exam.PlayedCount;
                await context.SaveChangesAsync();

                return true;
            }
            catch (Exception e)
            {
                this.logger.LogError(e, $"Failed to increment Exam.PlayedCount in local database.");
                return false;
            }
        }

        /// <summary>
        /// The order matters: ids are found first, file names are read while the rows still exist,
        /// then rows and finally directories are deleted.
        /// </summary>
        public async Task DeleteOldExamsFromDb()
        {
            var oldSynchronizedExams = GetOldSynchronizedExams();

            if (oldSynchronizedExams.Any())
            {
                // Collected before DeleteRange because the lookup needs the OralExamFiles rows of
                // these exams.
                var oldSynchronizedOralExamFileNames = GetOralExamFileNames(oldSynchronizedExams);

                // The returned bool is not checked, so the directories are deleted even if the
                // database removal failed.
                await DeleteRange(oldSynchronizedExams);

                if (oldSynchronizedOralExamFileNames.Any())
                {
                    foreach (var oralExamFileName in oldSynchronizedOralExamFileNames)
                    {
                        this.audioFileHandler.DeleteOralExamFileFragmentsDirectory(oralExamFileName);
                    }
                }
            }
        }

        /// <summary>
        /// Runs one query per exam on its own context; a failure returns an empty list, which means
        /// no directories are deleted.
        /// </summary>
        private List<string> GetOralExamFileNames(List<Exam> exams)
        {
            using var context = new DatabaseContext(this.dbConfiguration);

            try
            {
                var examOralExamFileNames = new List<string>();

                foreach (var exam in exams)
                {
                    // Only Filename is selected, so no OralExamFile entities are loaded or
                    // tracked.
                    examOralExamFileNames.AddRange(
                    context.OralExamFiles.Where(oef =>
                    oef.ExamID.Equals(exam.ExamID)).Select(oef => oef.Filename).ToList());
                }

                return examOralExamFileNames;
            }
            catch (Exception e)
            {
                this.logger.LogError(e, $"Failed to get oral exam file names of old synchronized exams from local database.");
                return new List<string>();
            }
        }

        /// <summary>
        /// The stub exams returned here carry only ExamID and are not tracked once this context is
        /// disposed.
        /// </summary>
        private List<Exam> GetOldSynchronizedExams()
        {
            using var context = new DatabaseContext(this.dbConfiguration);

            try
            {
                // Projects stub Exams holding only ExamID. DeleteRange attaches them by key in its
                // own context. For example, an exam dated on the 1st qualifies once the 31st has
                // passed and it is Synchronized or its AccessUntil lies in the past.
                return context.Exams.Where(e => e.Date.AddDays(30) < DateTime.Now &&
                    (e.ExamStateID == (int)ExamState.Synchronized || e.AccessUntil < DateTime.Now)).Select(e =>
                    new Exam
                    {
                        ExamID = e.ExamID
                    }).ToList();
            }
            catch (Exception e)
            {
                this.logger.LogError(e, $"Failed to fetch old synchronized exams from local database.");
                return new List<Exam>();
            }
        }

        /// <summary>
        /// Removing exams that this context has not loaded attaches them as deleted by their key,
        /// which is how the id-only stubs from GetOldSynchronizedExams work.
        /// </summary>
        public async Task<bool> DeleteRange(IEnumerable<Exam> examsToDelete)
        {
            using var context = new DatabaseContext(this.dbConfiguration);

            try
            {
                context.Exams.RemoveRange(examsToDelete);
                // True only when the save writes at least one entry; an empty input returns false
                // without an error.
                return await context.SaveChangesAsync() > 0;
            }
            catch (Exception e)
            {
                this.logger.LogError(e, $"Failed to remove range of examsToDelete from local database.");
                return false;
            }
        }
        #endregion
    }
}
