/*
 * Tests My exams through the device host's screen commands: signing in and out, synchronizing, the
 * history tab and opening an exam. Each test first signs in and synchronizes, then sets exam
 * states straight in the repository where the screens need them. Toggling the network checks which
 * steps ask for flight mode and which are skipped, with Count telling how often a prompt was
 * printed. One test stops the shared exam server and starts it again in a finally block, so later
 * tests find it running.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using MELSARIX.ExamApp.Mobile.Context.Enums;
using MELSARIX.ExamApp.Mobile.Context.Models;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.OralExamFiles;
using MELSARIX.ExamApp.Mobile.Core.Environment;
using MELSARIX.Tools.BlobStorage.Library;
using Prism.Ioc;
using Xunit;

namespace MELSARIX.ExamApp.Tests
{
    /// <summary>My exams: sign in and out, synchronize, history, opening an exam.</summary>
    public class AppOverviewTests : AppTestBase
    {
        private const string FlightModeOff = "Please switch flight mode off";
        private const string FlightModeOn = "Please switch flight mode on";

        public AppOverviewTests(ExamServerFixture server) : base(server)
        {
        }

        /// <summary>
        /// ExamSynchronized gets the current time only for Synchronized and is cleared for every
        /// other state; the update must report success.
        /// </summary>
        private async Task SetState(string examId, ExamState state)
        {
            Exam exam = await Exams.GetExamById(examId);
            exam.ExamStateID = (int)state;
            exam.ExamSynchronized = state == ExamState.Synchronized ? DateTime.Now : (DateTime?)null;
            Assert.True(await Exams.UpdateExam(exam));
        }

        [Fact]
        public void SignInLoadsTheLocalExamsAndSignOutAsksFirst()
        {
            SignInAndSynchronize();
            Tap("Sign out");
            WaitFor("Do you want to sign out?");
            Do("answer OK");
            // After confirming, the list no longer shows the exams.
            Assert.DoesNotContain("2027-S01-0001", WaitFor("You are not signed in."));

            Tap("Sign in");
            // Signing in shows both stored exams again.
            Assert.Contains("2027-S01-0002", WaitFor("2027-S01-0001"));

            // Offline, signing out asks to switch flight mode off, and answering No keeps the user
            // signed in. The sign-out question is still counted once, so it was never asked here.
            Do("network off");
            Tap("Sign out");
            WaitFor(FlightModeOff);
            Assert.Contains("2027-S01-0001", Do("answer No"));
            Assert.Equal(1, Count("Do you want to sign out?"));

            Do("network on");
            Tap("Sign out");
            Do("answer OK");
            Do("network off");
            Tap("Sign in");
            WaitFor(FlightModeOff);
            // Signing in offline raises the same flight-mode prompt, the 2nd in this test, and No
            // leaves the user signed out.
            Assert.Equal(2, Count(FlightModeOff));
            Assert.Contains("You are not signed in.", Do("answer No"));
        }

        [Fact]
        public async Task SynchronizeUploadsFinishedExamsAndDownloadsTheAccountsExams()
        {
            SignInAndSynchronize();
            Assert.Equal(4, (await Exams.GetExamById("A10001")).Attendees.Count);
            // Exam A10002 is marked finished and given one recording, with one fragment file of
            // 16000 bytes in the recording's folder.
            await SetState("A10002", ExamState.Finished);
            var recording = new OralExamFile { ExamID = "A10002", Filename = "2027-S01-0002_recording" };
            Assert.True(await Host.App.Container.Resolve<IOralExamFileRepository>().AddOralExamFileAsync(recording));
            string fragments = Directory.CreateDirectory(Path.Combine(DeviceFolder, "Audio", "OralExamFiles", recording.Filename)).FullName;
            File.WriteAllBytes(Path.Combine(fragments, "2027-01-18-14-00-00.aac"), new byte[16000]);
            // Signing out and in again reloads the list, which then shows the finished exam as
            // waiting.
            Tap("Sign out");
            Do("answer OK");
            Tap("Sign in");
            Assert.Contains("Current exams", WaitFor("Waiting for synchronization"));

            Tap("Synchronize");
            string screen = WaitFor("The exams have been synchronized.");
            Assert.DoesNotContain("Waiting for synchronization", screen);
            Assert.DoesNotContain("2027-S01-0002", screen);
            Assert.Contains("Last synchronization:", screen);
            // The server has stored the uploaded exam, and the recording's blob is read back under
            // its ID.
            Assert.True(File.Exists(Path.Combine(Server.Store, "A10002.json")));
            var configuration = Host.App.Container.Resolve<DataAccessConfiguration>();
            Assert.NotEmpty(await new BlobStorageHelper(configuration.BlobStorageConnectionString)
                .ReadBlobAsync(configuration.BlobStorageContainerName, recording.ID));
            Assert.Equal((int)ExamState.Synchronized, (await Exams.GetExamById("A10002")).ExamStateID);

            // With the server down, the download fails with an alert and the list keeps exam
            // 2027-S01-0001. The server is restarted in finally because other tests share it.
            await Server.StopAsync();
            try
            {
                Tap("Synchronize");
                WaitFor("The exams could not be downloaded.");
                Assert.Contains("2027-S01-0001", Do("answer OK"));
            }
            finally
            {
                await Server.StartAsync();
            }
        }

        [Fact]
        public async Task HistoryListsSynchronizedExamsAndOpensThemReadOnly()
        {
            SignInAndSynchronize();
            // A10001 is made unsynchronized and A10002 synchronized, giving the history one exam
            // in each state.
            await SetState("A10001", ExamState.NotSynchronized);
            await SetState("A10002", ExamState.Synchronized);

            string screen = Do("tab History");
            Assert.Contains("2027-S01-0001", screen);
            Assert.Contains("Not synchronized", screen);
            Assert.Contains("Synchronized on:", screen);

            // A synchronized exam opens read-only: no No-show or Finish exam buttons, no listening
            // comprehension and no flight-mode prompt.
            screen = Open("2027-S01-0002");
            Assert.Contains("=== 2027-S01-0002 ===", screen);
            Assert.Contains("MOREAU Hugo", screen);
            Assert.Contains("Synchronize again", screen);
            Assert.DoesNotContain("No-show", screen);
            Assert.DoesNotContain("Finish exam", screen);
            Assert.Contains("not available for a finished exam", Do("tab Listening"));
            Assert.Equal(0, Count(FlightModeOn));
        }

        [Fact]
        public void OpeningAnExamShowsItsTabsAndAsksForFlightMode()
        {
            SignInAndSynchronize();
            Open("2027-S01-0001");
            // Online, opening an exam asks to switch flight mode on.
            WaitFor(FlightModeOn);
            string screen = Do("answer No");
            Assert.Contains("=== 2027-S01-0001 ===", screen);
            Assert.Contains("Tabs: [Details] Recordings Listening Timer", screen);
            Assert.Contains("SCHMIDT Lena", screen);
            Assert.Contains("Finish exam", screen);
            Assert.Contains("No recordings yet.", Do("tab Recordings"));
            Assert.Contains("3 of 3 plays left", Do("tab Listening"));
            Assert.Contains("The timer has not been started.", Do("tab Timer"));

            Do("back");
            // Offline, the exam opens without asking, so the prompt is still counted once.
            Do("network off");
            Assert.Contains("=== 2027-S01-0001 ===", Open("2027-S01-0001"));
            Assert.Equal(1, Count(FlightModeOn));
        }
    }
}
