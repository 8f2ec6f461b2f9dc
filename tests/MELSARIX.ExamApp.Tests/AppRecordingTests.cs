/*
 * Records, plays, edits and deletes oral exam recordings of exam 2027-S01-0001 through the device
 * host's screen commands, then finishes, resynchronizes and exports the exam. Record, Play and
 * Finish chain the taps and answers for these steps. Results are read from the fragment folders on
 * the device, the recording rows in the repository and the blobs in Azurite, read with a fixed
 * connection string, so changing the app's setting does not affect the tests' own reads. One test
 * moves the app's blob address to a closed port and later restores it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DeviceHost;
using MELSARIX.ExamApp.Mobile.Context.Enums;
using MELSARIX.ExamApp.Mobile.Context.Models;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.OralExamFiles;
using MELSARIX.ExamApp.Mobile.Core.Environment;
using MELSARIX.Tools.BlobStorage.Library;
using Prism.Ioc;
using Xunit;

namespace MELSARIX.ExamApp.Tests
{
    /// <summary>Oral exam recordings of exam 2027-S01-0001 (A10001), finishing, resync and export.</summary>
    public class AppRecordingTests : AppTestBase
    {
        private const string Exam = "2027-S01-0001";
        private const string Finished = "The exam has been finished and synchronized.";

        public AppRecordingTests(ExamServerFixture server) : base(server)
        {
        }

        /// <summary>
        /// Resolved from the running app's container on each use.
        /// </summary>
        private IOralExamFileRepository Recordings => Host.App.Container.Resolve<IOralExamFileRepository>();

        /// <summary>
        /// Folder(1) is Audio/OralExamFiles/2027-S01-0001.01 under the device folder; D2 pads the
        /// number to two digits.
        /// </summary>
        private string Folder(int recording) => Path.Combine(DeviceFolder, "Audio", "OralExamFiles", $"{Exam}.{recording:D2}");

        /// <summary>
        /// The blob name is the recording ID in "N" form, 32 hex digits without hyphens.
        /// </summary>
        private static Task<byte[]> ReadBlob(OralExamFile recording) =>
            new BlobStorageHelper(AzuriteContainers.ConnectionString).ReadBlobAsync("examfiles", recording.ID.ToString("N"));

        /// <summary>Signs in, synchronizes and opens the exam, leaving flight mode off.</summary>
        private void OpenExam()
        {
            SignInAndSynchronize();
            Open(Exam);
            WaitFor("switch flight mode on");
            Do("answer No");
        }

        /// <summary>Records a new recording (of about the seconds plus a second) for the attendees at
        /// these places of the selection, or for none (confirmed).</summary>
        private void Record(int seconds, params int[] attendees)
        {
            Do("tab Recordings");
            Tap("ic_add.png");
            if (attendees.Length > 0)
            {
                Tap("Select");
                Array.ForEach(attendees, place => Do($"check {place}"));
                Tap("OK");
            }
            Tap("ic_keyboard_voice.png");
            // Recording with no attendees asks for confirmation first.
            if (attendees.Length == 0)
            {
                Do("answer OK");
            }
            if (seconds > 0)
            {
                Do($"wait {seconds}");
            }
            Tap("ic_check.png");
            Do("answer OK");
        }

        /// <summary>Plays the first recording (its protocol entry written); leaving the page stops it.</summary>
        private void Play()
        {
            Do("tab Recordings");
            Tap("ic_play_arrow.png");
        }

        private void Finish()
        {
            Do("tab Details");
            Tap("Finish exam");
        }

        [Fact]
        public void RecordLetsChooseAtMostFourAttendeesAndWritesFragments()
        {
            OpenExam();
            // A fifth attendee is added so that the selection has five checkboxes.
            Tap("Button: Add");
            Do("type 1 Anna");
            Do("type 2 Weber");
            Tap("Save");
            Do("tab Recordings");
            int timers = FormsPlatform.TimerCount;
            Tap("ic_add.png");
            Tap("Select");
            // The fifth check is refused, so boxes 1 to 4 stay checked and box 5 stays empty.
            Enumerable.Range(1, 5).ToList().ForEach(place => Do($"check {place}"));
            Assert.Contains("<4> CheckBox: [x]", WaitFor("At most four attendees can be selected."));
            Assert.Contains("<5> CheckBox: [ ]", Host.Screen());
            Tap("OK");
            Tap("ic_keyboard_voice.png");
            // Pausing and recording again writes a second fragment, so the microphone reports two
            // writes.
            Tap("ic_pause.png");
            Tap("ic_keyboard_voice.png");
            Tap("ic_check.png");
            string screen = Do("answer OK");
            // The modal's clock ends with it.
            Assert.InRange(FormsPlatform.TimerCount, 0, timers);

            long bytes = Directory.GetFiles(Folder(1)).Sum(path => new FileInfo(path).Length);
            Assert.Equal(2, Regex.Matches(Printed, @"Microphone: .* written to").Count);
            Assert.Contains($"Label: {Exam}.01", screen);
            Assert.Contains("Label: Attendees: SCHMIDT Lena, LEFEBVRE Marc, ROSSI Sofia, BERG Jonas", screen);
            // The audio holds 16000 bytes per second: 32000 bytes give 2000 ms, shown as 00:02,
            // and 32000 / 1024 gives "31.25 KB".
            Assert.Contains($"Label: {TimeSpan.FromMilliseconds(bytes * 1000 / 16000):mm\\:ss}", screen);
            Assert.Contains($"Label: ({bytes / 1024.0:0.00} KB)", screen);
        }

        [Fact]
        public async Task RecordingsPlayStopEditContinueAndDelete()
        {
            OpenExam();
            // Records 3 s for the first attendee.
            Record(3, 1);
            Tap("ic_play_arrow.png");
            Assert.Contains($"Speaker: recording {Exam}.01 playing", Printed);
            // After waiting 2 s, the elapsed label shows 1 to 3 s and the slider 1000 to 3999 ms.
            Assert.Matches(@"Label: 00:0[1-3]\r?\n<1> Slider: [1-3]\d{3} of", Do("wait 2"));
            Do("slide 1 1000");
            Assert.Contains($"Speaker: recording {Exam}.01 playing from 1.0 s", Printed);
            Tap("ic_stop.png");
            Exam exam = await Exams.GetExamById("A10001");
            // The play wrote two Start entries and Stop one, in that order.
            Assert.Equal(new[] { ProtocolState.Start, ProtocolState.Start, ProtocolState.Stop }, exam.ProtocolEntries
                .Where(entry => entry.ExamModule == Module.Oral).OrderBy(entry => entry.ProtocolDate).Select(entry => (ProtocolState)entry.ProtocolStateID));

            Tap("ic_edit.png");
            Tap("Select");
            // Checking 1 clears the first attendee and checking 2 adds the second, leaving only
            // LEFEBVRE Marc.
            Do("check 1");
            Do("check 2");
            Tap("OK");
            // The second argument picks which of the microphone buttons is tapped; the added
            // fragment makes 2 files in the folder.
            Tap("ic_keyboard_voice.png", 1);
            Tap("ic_check.png");
            Assert.Contains("Label: Attendees: LEFEBVRE Marc" + Environment.NewLine, Do("answer OK"));
            Assert.Equal(2, Directory.GetFiles(Folder(1)).Length);

            Tap("ic_delete.png");
            WaitFor("Delete the recording?");
            Assert.Contains("No recordings yet.", Do("answer OK"));
            // Deleting removes both the fragment folder and the repository row.
            Assert.False(Directory.Exists(Folder(1)));
            Assert.Empty(await Recordings.GetOralExamFilesByExamIdAsync("A10001"));
        }

        [Fact]
        public async Task FinishExamIsRefusedWithoutAttendeesOrProtocolElseUploadsExamAndRecordings()
        {
            // The start is taken a second early so the file time check still passes when the
            // clocks round differently.
            DateTime start = DateTime.UtcNow.AddSeconds(-1);
            OpenExam();
            // Finishing is refused first for the recording without attendees and then for the
            // missing protocol; the Play afterwards writes the protocol entry.
            Record(0);
            Finish();
            WaitFor("At least one recording has no attendees.");
            Do("answer OK");
            Do("tab Recordings");
            Tap("ic_edit.png");
            Tap("Select");
            Do("check 1");
            Tap("OK");
            Tap("ic_check.png");
            Do("answer OK");
            Finish();
            WaitFor("The exam has no protocol entries yet.");
            Do("answer OK");
            Play();
            Finish();
            WaitFor($"Finish exam {Exam}?");
            Do("answer OK");

            Assert.Contains("=== My exams ===", WaitFor(Finished));
            // The server's exam file was written during this test.
            Assert.True(File.GetLastWriteTimeUtc(Path.Combine(Server.Store, "A10001.json")) >= start);
            OralExamFile recording = (await Recordings.GetOralExamFilesByExamIdAsync("A10001")).Single();
            using var zip = new ZipArchive(new MemoryStream(await ReadBlob(recording)));
            // The uploaded blob is a zip that holds only the .aac fragments.
            Assert.All(zip.Entries, entry => Assert.EndsWith(".aac", entry.Name));
            Assert.Contains("Synchronized on:", Do("tab History"));
        }

        /// <summary>Azurite is made unreachable for this device only: the running app's blob storage
        /// address is pointed at a closed port (the shared Azurite keeps running).</summary>
        [Fact]
        public async Task FinishWithAzuriteUnreachableMovesTheExamToHistoryWhereResyncUploadsIt()
        {
            OpenExam();
            Record(0, 1);
            Play();
            var settings = Host.App.Container.Resolve<DataAccessConfiguration>();
            string reachable = settings.BlobStorageConnectionString;
            // Only the app's setting changes, so its uploads fail while ReadBlob, which uses the
            // fixed address, still reaches Azurite.
            settings.BlobStorageConnectionString = reachable.Replace("127.0.0.1:10000", "127.0.0.1:1");
            Finish();
            Do("answer OK");
            Assert.Contains("Label: Uploading recording 1 of 1...", WaitFor("Uploading recording 1 of 1"));
            // The failed upload can take up to 60 s before the exam is moved to the history.
            WaitFor("The exam has been moved to the history", 60);
            Do("answer OK");
            string history = Do("tab History");
            Assert.Contains("Not synchronized", history);

            // The address is restored before resynchronizing, so the upload succeeds this time.
            settings.BlobStorageConnectionString = reachable;
            Open(Exam);
            Tap("Synchronize again");
            WaitFor(Finished);
            Assert.Contains("Synchronized on:", Do("tab History"));
            Assert.NotEmpty(await ReadBlob((await Recordings.GetOralExamFilesByExamIdAsync("A10001")).Single()));
        }

        [Fact]
        public void ExportSharesTheRecordingsAsOneZipAndNamesEmptyOnes()
        {
            OpenExam();
            Record(0, 1);
            Record(0, 2);
            // The second recording's audio is lost on the device, so finishing fails and it stays empty.
            Array.ForEach(Directory.GetFiles(Folder(2)), File.Delete);
            Play();
            Finish();
            Do("answer OK");
            WaitFor("The exam has been moved to the history");
            Do("answer OK");
            Do("tab History");
            Open(Exam);
            Tap("Export");

            // The empty recording is named in the message and left out of the export.
            WaitFor($"These recordings are empty and were not exported:{Environment.NewLine}{Exam}.02");
            using ZipArchive zip = ZipFile.OpenRead(Path.Combine(DeviceFolder, "Shared", Exam + ".zip"));
            // The shared zip holds one zip per recording with audio, named after that recording.
            Assert.Equal(new[] { $"{Exam}.01.zip" }, zip.Entries.Select(entry => entry.Name));
        }
    }
}
