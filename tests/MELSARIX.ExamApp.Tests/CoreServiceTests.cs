/*
 * Builds the app's core services by hand and runs them against a local exam server, the blob
 * emulator and a SQLite file in a temporary folder. xUnit makes a new instance for each test, so
 * every test starts its own server and gets an empty database and audio folder. The server's store
 * is also in that folder, and the folder is deleted when the test ends. The services share one
 * DbConfiguration, one AudioFileHandler and one AuthenticationService. A sign-in on auth therefore
 * reaches the web API through HttpClientProvider, and what the synchronization service downloads
 * can be read back from the repositories the tests query.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MELSARIX.ExamApp.Mobile.Context;
using MELSARIX.ExamApp.Mobile.Context.Models;
using MELSARIX.ExamApp.Mobile.Core.Authentication;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Attendees;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Exams;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.OralExamFiles;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Protocols;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.SynchronizationLogs;
using MELSARIX.ExamApp.Mobile.Core.Environment;
using MELSARIX.ExamApp.Mobile.Core.HttpClientProvider;
using MELSARIX.ExamApp.Mobile.Core.LocalAudioFileHandling;
using MELSARIX.ExamApp.Mobile.Core.Logging;
using MELSARIX.ExamApp.Mobile.Core.Synchronization;
using MELSARIX.Tools.BlobStorage.Library;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MELSARIX.ExamApp.Tests
{
    /// <summary>
    /// The core services as the app joins them, against the exam server stand-in (started here for
    /// examiner1), Azurite (started by .ci/run) and a fresh SQLite file.
    /// </summary>
    public class CoreServiceTests : IAsyncLifetime
    {
        private const string Account = "examiner1@exams.test";
        private readonly string folder = Directory.CreateTempSubdirectory("core").FullName;
        private WebApplication server;
        private DbConfiguration db;
        private AuthenticationService auth;
        private AudioFileHandler audio;
        private ExamRepository exams;
        private DataAccessConfiguration dataAccess;
        private SynchronizationService sync;

        public async Task InitializeAsync()
        {
            // Port 0 lets the system choose a free port. The address actually bound is read back
            // from server.Urls after start.
            server = ExamServerHost.Build(new[] { "--account", Account, "--port", "0", "--store", Path.Combine(folder, "store") });
            await server.StartAsync();
            var baseUri = server.Urls.First();
            db = new DbConfiguration(folder);
            // The base URIs end in '/', so a relative name resolves beneath them:
            // "getCurrentExamsAsync" becomes ".../api/exam/getCurrentExamsAsync".
            auth = new AuthenticationService(NullLogger.Instance, new AuthenticationConfiguration { Authority = new Uri(baseUri + "/oauth2/"), ClientId = "tests" });
            audio = new AudioFileHandler(Path.Combine(folder, "audio"));
            exams = new ExamRepository(NullLogger.Instance, db, audio);
            dataAccess = new DataAccessConfiguration { WebApiUri = new Uri(baseUri + "/api/exam/"), BlobStorageConnectionString = AzuriteContainers.ConnectionString, BlobStorageContainerName = "examfiles" };
            sync = new SynchronizationService(NullLogger.Instance, new HttpClientProvider(auth), exams,
                new OralExamFileRepository(NullLogger.Instance, db), new AttendeeRepository(NullLogger.Instance, db),
                new ProtocolRepository(NullLogger.Instance, db), auth, audio, dataAccess);
        }

        public async Task DisposeAsync()
        {
            await server.StopAsync();
            Directory.Delete(folder, true);
        }

        [Fact]
        public async Task SignInAndOutRaisesEventsAndTheTokenReachesTheWebApi()
        {
            var events = new List<string>();
            auth.UserSignedIn += (s, e) => events.Add("in");
            auth.UserSignedOut += (s, e) => events.Add("out");
            // The client is made before sign-in, yet it gets 200 after sign-in and 401 after
            // sign-out, so it does not keep a token fixed at creation.
            var client = new HttpClientProvider(auth).GetClient();
            var examsUri = new Uri(dataAccess.WebApiUri, "getCurrentExamsAsync");

            await auth.SignInInteractiveAsync();
            Assert.Equal(Account, auth.UserAuthenticationContext.UserPrincipalName);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(examsUri)).StatusCode);

            await auth.SignOutAsync();
            Assert.Null(auth.UserAuthenticationContext);
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync(examsUri)).StatusCode);
            Assert.Equal(new[] { "in", "out" }, events);
        }

        [Fact]
        public async Task DownloadStoresTheAccountsExamsAndKeepsAttendeesOfFinishedExams()
        {
            await auth.SignInInteractiveAsync();
            Assert.True(await sync.DownloadCurrentExamsAsync(Account));

            var current = await exams.GetCurrentExams(Account);
            Assert.Equal(new[] { "A10001", "A10002" }, current.Select(e => e.ExamID).OrderBy(id => id));
            Assert.All(current, e => Assert.NotEmpty(e.Attendees));
            // After the download, only the account's current exams A10001 and A10002 are stored.
            Assert.Null(await exams.GetExamById("B20001"));

            // An exam the server has received as finished (state 4) keeps its local attendees; an open one takes the server's.
            var attendees = new AttendeeRepository(NullLogger.Instance, db);
            foreach (var attendee in current.SelectMany(e => e.Attendees))
            {
                // Every local attendee is set to presence 5, which differs from the 0 the server
                // sends.
                attendee.PresenceStateID = 5;
                await attendees.UpdateAttendee(attendee);
            }
            var finished = await exams.GetExamById("A10001");
            finished.ExamStateID = 4;
            await exams.UpdateExam(finished);
            // The upload tells the server that A10001 is finished. The next download then keeps
            // its local attendees at 5, while A10002's attendees go back to the server's 0.
            await sync.UploadExamAsync(finished);
            await sync.DownloadCurrentExamsAsync(Account);
            Assert.All((await exams.GetExamById("A10001")).Attendees, a => Assert.Equal(5, a.PresenceStateID));
            Assert.All((await exams.GetExamById("A10002")).Attendees, a => Assert.Equal(0, a.PresenceStateID));

            await auth.SignOutAsync();
            // Without a token the download throws StatusNotOkException instead of returning false.
            await Assert.ThrowsAsync<StatusNotOkException>(() => sync.DownloadCurrentExamsAsync(Account));
        }

        [Fact]
        public async Task UploadExamPostsItWithoutPayloadsAndProtocolsAFailure()
        {
            await auth.SignInInteractiveAsync();
            await sync.DownloadCurrentExamsAsync(Account);
            var exam = await exams.GetExamById("A10001");
            // The payload exists only in memory. It is never saved to the database.
            exam.OralExamFiles.Add(new OralExamFile { ExamID = exam.ExamID, Filename = "A10001_1.zip", Payload = new byte[] { 1, 2, 3 } });

            await sync.UploadExamAsync(exam);
            // The server writes each posted exam to store/<ExamID>.json. There the payload is
            // null, while the local object still has its bytes afterwards.
            var posted = JObject.Parse(File.ReadAllText(Path.Combine(folder, "store", "A10001.json")));
            Assert.Equal(JTokenType.Null, posted["OralExamFiles"][0]["Payload"].Type);
            Assert.Equal(new byte[] { 1, 2, 3 }, exam.OralExamFiles[0].Payload);

            // The server rejects this token. The upload then throws, one protocol entry is saved
            // for the exam, and the payload is still intact.
            auth.UserAuthenticationContext.AccessToken = "expired";
            await Assert.ThrowsAsync<StatusNotOkException>(() => sync.UploadExamAsync(exam));
            Assert.Single((await exams.GetExamById("A10001")).ProtocolEntries);
            Assert.Equal(new byte[] { 1, 2, 3 }, exam.OralExamFiles[0].Payload);
        }

        [Fact]
        public async Task UploadOralExamFileZipsUploadsAndMarksItSynchronized()
        {
            await auth.SignInInteractiveAsync();
            await sync.DownloadCurrentExamsAsync(Account);
            var files = new OralExamFileRepository(NullLogger.Instance, db);
            var fragments = Path.Combine(folder, "audio", "OralExamFiles", "A10001_1");
            Directory.CreateDirectory(fragments);
            // One .aac fragment sits in a folder named after the file. The upload zips the folder,
            // renames the file to "A10001_1.zip" and deletes the folder.
            File.WriteAllBytes(Path.Combine(fragments, "2027-01-15-09-00-00.aac"), new byte[] { 7, 7, 7 });
            var file = new OralExamFile { ExamID = "A10001", Filename = "A10001_1" };
            await files.AddOralExamFileAsync(file);

            await sync.UploadOralExamFileAsync(file);

            var stored = (await files.GetOralExamFilesByExamIdAsync("A10001")).Single();
            Assert.True(stored.FileSynchronized);
            Assert.Equal("A10001_1.zip", stored.Filename);
            Assert.False(Directory.Exists(fragments));
            var blobs = new BlobStorageHelper(AzuriteContainers.ConnectionString);
            // The blob is named by the file's ID in "N" form and holds exactly the zip bytes
            // stored in the database.
            Assert.Equal(stored.Payload, await blobs.ReadBlobAsync("examfiles", file.ID.ToString("N")));
            var metaData = blobs.GetMetaData("examfiles", file.ID);
            Assert.Equal("A10001", metaData["examid"]);
            Assert.Equal("A10001_1.zip", metaData["filename"]);

            // sync keeps this same DataAccessConfiguration, so the changed container name takes
            // effect on the next upload. That upload fails and writes a protocol entry.
            dataAccess.BlobStorageContainerName = "missingcontainer";
            await Assert.ThrowsAnyAsync<Exception>(() => sync.UploadOralExamFileAsync(file));
            Assert.NotEmpty((await exams.GetExamById("A10001")).ProtocolEntries);
        }

        [Fact]
        public void ErrorsAreLoggedToAppCenterWithOrWithoutAnException()
        {
            // The category is a full type name, but the output shows only its last segment as
            // LoggerName.
            var logger = new AppCenterLoggerProvider().CreateLogger("MELSARIX.ExamApp.Mobile.Core.Synchronization.SynchronizationService");
            var written = new StringWriter();
            TextWriter standardError = Console.Error;
            // Standard error is redirected to capture the output, and the finally block restores
            // it even if a log call throws.
            Console.SetError(written);
            try
            {
                logger.LogError("Failed without an exception.");
                logger.LogError(new InvalidOperationException("Broken."), "Failed with an exception.");
            }
            finally
            {
                Console.SetError(standardError);
            }
            // Without an exception the entry appears as "Event Error"; with one it appears as
            // "Error", then the exception's type and message.
            Assert.Contains("[AppCenter] Event Error LoggerName=SynchronizationService; Message=Failed without an exception.", written.ToString());
            Assert.Contains("[AppCenter] Error InvalidOperationException: Broken. LoggerName=SynchronizationService; Message=Failed with an exception.", written.ToString());
        }

        [Fact]
        public async Task RepositoryRules()
        {
            await auth.SignInInteractiveAsync();
            await sync.DownloadCurrentExamsAsync(Account);
            var attendees = new AttendeeRepository(NullLogger.Instance, db);
            var known = (await exams.GetExamById("A10002")).Attendees[0];
            known.GivenName = "Changed";
            var added = new Attendee { ExamID = "A10002", GivenName = "New", Name = "Attendee", DateOfBirth = new DateTime(2000, 1, 1) };
            // SynchronizeAttendees updates the known attendee and inserts the new one, after which
            // the new attendee can be found by its AttendeeID.
            Assert.True(await attendees.SynchronizeAttendees(new[] { known, added }));
            Assert.Equal("Changed", (await attendees.GetAttendeeById(known.AttendeeID)).GivenName);
            Assert.NotNull(await attendees.GetAttendeeById(added.AttendeeID));

            var logs = new SynchronizationLogRepository(NullLogger.Instance, db);
            await logs.AddSynchronizationLogAsync(new SynchronizationLog { UserPrincipalName = Account, SynchronizationLogDateTime = new DateTime(2026, 1, 2) });
            await logs.AddSynchronizationLogAsync(new SynchronizationLog { UserPrincipalName = Account, SynchronizationLogDateTime = new DateTime(2026, 1, 3) });
            await logs.AddSynchronizationLogAsync(new SynchronizationLog { UserPrincipalName = "other", SynchronizationLogDateTime = new DateTime(2026, 1, 4) });
            // The entry for "other" is later but belongs to another user, so 2026-01-03 is the
            // latest for this account.
            Assert.Equal(new DateTime(2026, 1, 3), logs.GetLatestSynchronizationLogByUser(Account).SynchronizationLogDateTime);

            var old = await exams.GetExamById("A10001");
            // 31 days back with state 5 makes A10001 old enough for DeleteOldExamsFromDb. A10002
            // keeps its downloaded date and survives.
            old.Date = DateTime.Now.AddDays(-31);
            old.ExamStateID = 5;
            await exams.UpdateExam(old);
            await new OralExamFileRepository(NullLogger.Instance, db).AddOralExamFileAsync(new OralExamFile { ExamID = "A10001", Filename = "A10001_1.zip" });
            // The fragment folder is named after the file without ".zip", and deleting the old
            // exam removes it as well.
            var fragments = Directory.CreateDirectory(Path.Combine(folder, "audio", "OralExamFiles", "A10001_1")).FullName;
            await exams.DeleteOldExamsFromDb();
            Assert.Null(await exams.GetExamById("A10001"));
            Assert.NotNull(await exams.GetExamById("A10002"));
            Assert.False(Directory.Exists(fragments));
        }
    }
}
