/*
 * Moves exam data between the local repositories, a web API and blob storage. Downloading fetches
 * the current exams, stores them for the given user and resynchronizes attendees of exams not yet
 * Finished. Uploading an exam posts its JSON without oral exam file payloads, which are put back
 * afterwards. Uploading an oral exam file first makes sure it has a payload by zipping its local
 * audio fragments and saving it, then sends it to blob storage and marks it synchronized. Upload
 * failures are written as protocol entries, and all failures are logged and rethrown.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MELSARIX.ExamApp.Mobile.Core.Authentication;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Attendees;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Exams;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.OralExamFiles;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Protocols;
using MELSARIX.ExamApp.Mobile.Core.Environment;
using MELSARIX.ExamApp.Mobile.Core.HttpClientProvider;
using MELSARIX.ExamApp.Mobile.Core.LocalAudioFileHandling;
using MELSARIX.ExamApp.Mobile.Core.Logging.Serilog;
using MELSARIX.ExamApp.Mobile.Context.Enums;
using MELSARIX.ExamApp.Mobile.Context.Models;
using MELSARIX.Tools.BlobStorage.Library;
using Serilog.Core;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace MELSARIX.ExamApp.Mobile.Core.Synchronization
{
    public class SynchronizationService : ISynchronizationService
    {
        private readonly ILogger logger;
        private readonly IHttpClientProvider httpClientProvider;
        private readonly IExamRepository examRepository;
        private readonly IOralExamFileRepository oralExamFileRepository;
        private readonly IAttendeeRepository attendeeRepository;
        private readonly IProtocolRepository protocolRepository;
        private readonly IAuthenticationService authenticationService;
        private readonly IAudioFileHandler audioFileHandler;
        private readonly DataAccessConfiguration dataAccessConfig;
        /// <summary>
        /// A separate Serilog logger that is handed to BlobStorageHelper; it is independent of the
        /// injected logger.
        /// </summary>
        private readonly Logger serilogLogger;

        /// <summary>
        /// Every dependency is required; a null argument throws ArgumentNullException.
        /// </summary>
        public SynchronizationService(
            ILogger logger,
            IHttpClientProvider httpClientProvider,
            IExamRepository examRepository,
            IOralExamFileRepository oralExamFileRepository,
            IAttendeeRepository attendeeRepository,
            IProtocolRepository protocolRepository,
            IAuthenticationService authenticationService,
            IAudioFileHandler audioFileHandler,
            DataAccessConfiguration dataAccessConfig)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.httpClientProvider = httpClientProvider ?? throw new ArgumentNullException(nameof(httpClientProvider));
            this.examRepository = examRepository ?? throw new ArgumentNullException(nameof(examRepository));
            this.oralExamFileRepository = oralExamFileRepository ?? throw new ArgumentNullException(nameof(oralExamFileRepository));
            this.attendeeRepository = attendeeRepository ?? throw new ArgumentNullException(nameof(attendeeRepository));
            this.protocolRepository = protocolRepository ?? throw new ArgumentNullException(nameof(protocolRepository));
            this.authenticationService = authenticationService ?? throw new ArgumentNullException(nameof(authenticationService));
            this.audioFileHandler = audioFileHandler ?? throw new ArgumentNullException(nameof(audioFileHandler));
            this.dataAccessConfig = dataAccessConfig ?? throw new ArgumentNullException(nameof(dataAccessConfig));

            // Built once per service instance; events below Warning are dropped, and the AppCenter
            // sink sends events with an exception as errors and the rest as analytics events.
            this.serilogLogger = new Serilog.LoggerConfiguration()
                .MinimumLevel.Warning()
                .WriteTo.AppCenter()
                .CreateLogger();
        }

        /// <summary>
        /// Downloads the current exams from the database and saves them to the local (sqlite) database.
        /// Furthermore, the attendees of the downloaded exam are download and saved to the local database.
        /// </summary>
        /// <returns>Returns whether the download succeeded.</returns>
        public async Task<bool> DownloadCurrentExamsAsync(string currentUserPrincipalName)
        {
            // Any failure, whether a non-OK status, a deserialization error or a repository error,
            // is logged and rethrown, so the method never returns false.
            try
            {
                // The relative path is resolved by Uri rules: if WebApiUri does not end with a
                // slash, its last segment is replaced rather than extended.
                var requestUrl = new Uri(dataAccessConfig.WebApiUri, "getCurrentExamsAsync");
                var httpResponse = await httpClientProvider.GetClient().GetAsync(requestUrl);

                // Only exactly 200 counts as success; any other status, even 204, becomes a
                // StatusNotOkException.
                if (httpResponse.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    throw new StatusNotOkException(httpResponse.ReasonPhrase ?? "");
                }

                var content = await httpResponse.Content.ReadAsStringAsync();

                // Attendees' OralExamFileID values are already cleared here, before anything is
                // stored.
                IEnumerable<Exam> currentExams = DeserializeExams(content);

                await examRepository.AddOrUpdateExamsAsync(currentExams, currentUserPrincipalName);

                foreach (Exam exam in currentExams)
                {
                    // Attendees are synchronised only for exams not yet Finished; exams
                    // from Finished on keep their local attendees.
                    if (exam.ExamStateID < (int)ExamState.Finished)
                    {
                        await attendeeRepository.SynchronizeAttendees(exam.Attendees);
                    }
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to download current exams from WebApi.");
                // throw; keeps the original stack trace for the caller.
                throw;
            }

            return true;
        }

        /// <summary>
        /// Uploads an exam to the database.
        /// </summary>
        public async Task UploadExamAsync(Exam exam)
        {
            // Store the oral exam file payloads in a seperate collection first
            var oralExamFileWithPayload = exam?.OralExamFiles?.ToDictionary(
                file => file.ID,
                file => file.Payload);

            // Omit the payload of OralExamFiles to keep the JSON body under the payload limit
            exam?.OralExamFiles?.ForEach(
                oralExamFile =>
                {
                    // Payloads are nulled on the caller's own objects, so the exam is changed in
                    // place until the finally block restores them. Duplicate file IDs make
                    // ToDictionary throw before anything is nulled.
                    oralExamFile.Payload = null;
                });

            // Errors in this block become a protocol entry against the exam, then are logged and
            // rethrown.
            try
            {
                var uri = new Uri(dataAccessConfig.WebApiUri, "saveExamDataAsync");
                // Every OralExamFile now has a null Payload, so only file metadata goes into the
                // body.
                var serializedJson = JsonConvert.SerializeObject(exam);
                var content = new StringContent(serializedJson);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                var httpResponse = await httpClientProvider.GetClient().PostAsync(uri, content);

                if (httpResponse.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    // The response body, not the reason phrase, becomes the protocol's error
                    // message.
                    await protocolRepository.CreateAndAddProtocolOnError(exam.ExamID,
                        errorMessage: await httpResponse.Content.ReadAsStringAsync(),
                        authenticationService.UserAuthenticationContext.UserPrincipalName);

                    throw new StatusNotOkException(httpResponse.ReasonPhrase ?? "");
                }
            }
            catch (Exception e)
            {
                // The type comparison is exact: a StatusNotOkException already wrote its protocol
                // entry above, so it is skipped here to avoid a second entry, while every other
                // exception gets one with its message.
                if (e.GetType() != typeof(StatusNotOkException))
                {
                    await protocolRepository.CreateAndAddProtocolOnError(exam.ExamID,
                        errorMessage: e.Message,
                        authenticationService.UserAuthenticationContext.UserPrincipalName);
                }
                logger.LogError(e, "Failed to post Exam to the WebApi.");
                throw;
            }
            finally
            {
                // Restore the payloads in the exam
                if (oralExamFileWithPayload != null)
                {
                    // Each saved payload is matched back by ID; IDs no longer present in the list
                    // are skipped.
                    foreach (var oralExamFileKvp in oralExamFileWithPayload)
                    {
                        var oralExamFile = exam?.OralExamFiles?.FirstOrDefault(file => file.ID == oralExamFileKvp.Key);
                        if (oralExamFile != null)
                        {
                            oralExamFile.Payload = oralExamFileKvp.Value;
                        }
                    }
                }
            }
        }

        public async Task UploadOralExamFileAsync(OralExamFile oralExamFile)
        {
            // Runs before the try, so a failure while zipping or saving locally propagates without
            // a protocol entry.
            await UpdateOralExamFileInLocalDatabase(oralExamFile, true);

            try
            {
                var blobStorageHelper = new BlobStorageHelper(dataAccessConfig.BlobStorageConnectionString, serilogLogger, 104857600L);
                // The blob name is the file ID in "N" format, 32 hex digits without hyphens; the
                // metadata carries the exam ID, file name and MIME type, with fileHash left empty.
                var uploadResultDetails = await blobStorageHelper.AddBlobDetailAsync(dataAccessConfig.BlobStorageContainerName,
                    oralExamFile.ID.ToString("N"),
                    oralExamFile.Payload,
                    "application/x-zip-compressed",
                    new Dictionary<string, string>()
                    {
                        {"examid", oralExamFile.ExamID},
                        {"fileHash", string.Empty},
                        {"filename", oralExamFile.Filename},
                        {"mimetype", "application/x-zip-compressed"}
                    });
                // A false Result is turned into an exception so it takes the same protocol-and-log
                // path as a thrown error; the status message is appended only when it has text.
                if (!uploadResultDetails.Result)
                {
                    string errorMessage = string.IsNullOrWhiteSpace(uploadResultDetails.StatusMessage)
                        ? $"Upload to Azure Blob Storage by BlobStorageHelper failed with return value {uploadResultDetails.Result.ToString().ToUpper()}."
                        : $"Upload to Azure Blob Storage by BlobStorageHelper failed with return value {uploadResultDetails.Result.ToString().ToUpper()}. Error: {uploadResultDetails.StatusMessage}";
                    // Caught below, which writes the protocol entry with this message.
                    throw new Exception(errorMessage);
                }

                // Mark OralExamFile as synchronized afterwards and update locally saved OralExamFile
                oralExamFile.FileSynchronized = true;
                // FileSynchronized is set only after a successful upload; if this local update
                // throws, the catch still writes a protocol entry.
                await oralExamFileRepository.UpdateOralExamFileAsync(oralExamFile);
            }
            catch (Exception ex)
            {
                // Unlike the exam upload, the file name is passed as well.
                await protocolRepository.CreateAndAddProtocolOnError(
                    oralExamFile.ExamID,
                    ex.Message,
                    authenticationService.UserAuthenticationContext.UserPrincipalName,
                    oralExamFile.Filename);
                logger.LogError(ex, "Failed to post OralExamFile to Azure Blob Storage.");
                throw;
            }
        }

#pragma warning disable RCS1046 // Asynchronous method name should end with 'Async'.
        /// <summary>
        /// Does nothing when a payload is already set; otherwise zips the fragments directory named
        /// after the file, loads the zip bytes and saves the file locally, deleting the fragments
        /// on request.
        /// </summary>
        public async Task UpdateOralExamFileInLocalDatabase(OralExamFile oralExamFile, bool deleteFileOnSuccess = true)
#pragma warning restore RCS1046 // Asynchronous method name should end with 'Async'.
        {
            if (oralExamFile.Payload != null)
            {
                return;
            }

            // Compress AAC files when payload is empty
            try
            {
                // Replace removes every ".zip" occurrence, not only the extension; "a.zip" gives
                // the directory "a".
                var oralExamFileFragmentsDirectoryName = oralExamFile.Filename.Replace(".zip", "");
                var fi = audioFileHandler.ZipOralExamFileFragmentsDirectory(oralExamFile.Filename.Replace(".zip", ""));
                // Filename takes the zip's name even when the zip does not exist, and in that case
                // Payload stays null.
                oralExamFile.Filename = fi.Name;
                if (fi.Exists)
                {
                    oralExamFile.Payload = File.ReadAllBytes(fi.FullName);
                }
                // Fragments are deleted only after the repository reports success, so a failed
                // save leaves them on disk.
                if (await oralExamFileRepository.UpdateOralExamFileAsync(oralExamFile))
                {
                    // Delete local audio files after they are compressed into the oral exam file object and has been saved to the database
                    if (deleteFileOnSuccess)
                    {
                        audioFileHandler.DeleteOralExamFileFragmentsDirectory(oralExamFileFragmentsDirectoryName);
                    }
                }
                else
                {
                    throw new Exception("Failed to update OralExamFile in local database.");
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to compress and save OralExamFile to local database.");
                // Every failure, including the one thrown above, is wrapped with the original as
                // InnerException.
                throw new Exception("Failed to compress and save OralExamFile to local database.", e);
            }
        }

        /// <summary>
        /// Deserialize a json all contained exam objects with their attendees and protocol.
        /// </summary>
        /// <param name="jsonContent">Serialized exams JSON.</param>
        /// <returns>Returns the current exams.</returns>
        private IEnumerable<Exam> DeserializeExams(string jsonContent)
        {
            // Json.NET fills IEnumerable<T> with a list, so the caller's second enumeration sees
            // these same objects and their cleared attendee links.
            IEnumerable<Exam> currentExams = JsonConvert.DeserializeObject<IEnumerable<Exam>>(jsonContent);
            foreach (Exam exam in currentExams)
            {
                // Downloaded attendees carry no oral exam file link into the local store.
                exam.Attendees.ForEach(a => a.OralExamFileID = null);
            }

            return currentExams;
        }
    }
}
