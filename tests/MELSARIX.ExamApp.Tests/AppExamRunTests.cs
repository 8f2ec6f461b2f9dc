/*
 * Drives the app through text commands on its rendered screen to run exam A10001, listed as
 * 2027-S01-0001. Every test signs in, synchronizes and opens the exam with flight mode declined,
 * then acts through taps, typed entries and prompt answers. Results are checked three ways: in the
 * screen text a command returns, in the device lines collected in Printed, and by reading the exam
 * back from the repository, where Protocol sorts the entries one module wrote by date.
 * Launcher.HasApp is static device state, so the test that clears it sets it back in a finally
 * block.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MELSARIX.ExamApp.Mobile.Context.Enums;
using MELSARIX.ExamApp.Mobile.Context.Models;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Attendees;
using Prism.Ioc;
using Xamarin.Essentials;
using Xunit;

namespace MELSARIX.ExamApp.Tests
{
    /// <summary>Running an exam: details and attendees, the written exam's listening comprehension, the timer.</summary>
    public class AppExamRunTests : AppTestBase
    {
        public AppExamRunTests(ExamServerFixture server) : base(server)
        {
        }

        /// <summary>Opens the exam from My exams and declines the flight mode.</summary>
        private string OpenExam(string number)
        {
            Open(number);
            WaitFor("Please switch flight mode on");
            // The screen after the answer is returned, so callers can assert on the exam page at
            // once.
            return Do("answer No");
        }

        /// <summary>
        /// Reads the countdown from the first label, for example "[1] Label: 01:00" gives 60; a
        /// screen without that label leaves the group empty and ParseExact throws.
        /// </summary>
        private static int SecondsLeft(string screen) =>
            (int)TimeSpan.ParseExact(Regex.Match(screen, @"\[1\] Label: (\d\d:\d\d)").Groups[1].Value, @"mm\:ss", null).TotalSeconds;

        /// <summary>
        /// The exam is read again on each call, so the result holds every entry written so far, in
        /// the order the app stored it.
        /// </summary>
        private async Task<Protocol[]> Protocol(Module module) =>
            (await Exams.GetExamById("A10001")).ProtocolEntries.Where(p => p.ExamModule == module).OrderBy(p => p.ProtocolDate).ToArray();

        [Fact]
        public async Task ExamDetailsShowTheExamAndManageItsAttendees()
        {
            SignInAndSynchronize();
            string screen = OpenExam("2027-S01-0001");
            Assert.Contains("Label: Certificat de langue B1", screen);
            // The surname is shown in capitals before the given name, the birth date as
            // dd.MM.yyyy, and both buttons follow; \r?\n accepts either line ending.
            Assert.Matches(@"Label: SCHMIDT Lena\r?\nLabel: 12.04.1998\r?\n\[\d+\] Button: ic_edit.png\r?\n\[\d+\] Button: No-show", screen);

            // A no-show attendee's button turns into Present, and the state is stored at once, not
            // only on screen.
            Assert.Contains("Button: Present", Tap("No-show"));
            Assert.Equal((int)PresenceState.NoShow, (await Exams.GetExamById("A10001")).Attendees.Single(a => a.Name == "Schmidt").PresenceStateID);
            Assert.DoesNotContain("Button: Present", Tap("Present"));
            Assert.Equal((int)PresenceState.Present, (await Exams.GetExamById("A10001")).Attendees.Single(a => a.Name == "Schmidt").PresenceStateID);

            Tap("Button: Add");
            // Save stays disabled while only the given name is filled in.
            Assert.Contains("Save (disabled)", Do("type 1 Anna"));
            Do("type 2 Weber");
            Do("type 3 2002-03-04");
            // The date typed as 2002-03-04 is shown as 04.03.2002 once saved.
            Assert.Matches(@"Label: WEBER Anna\r?\nLabel: 04.03.2002", Tap("Save"));
            Assert.Contains("Toast: The attendees have been updated.", Printed);
            // The second argument chooses among the several edit buttons; the asserted entries
            // show it is the one for Weber.
            screen = Tap("ic_edit.png", 4);
            Assert.Contains("<1> Entry (): Anna", screen);
            Assert.Contains("<2> Entry (): Weber", screen);
            Assert.Contains("<3> Date: 04.03.2002", screen);
            Do("type 3 2002-03-05");
            Tap("Save");
            Assert.Equal(new DateTime(2002, 3, 5), (await Exams.GetExamById("A10001")).Attendees.Single(a => a.Name == "Weber").DateOfBirth);

            Tap("Paris Nord, 12 rue");
            // The address is URL-encoded into the maps link: spaces become + and the apostrophe
            // %27.
            Assert.StartsWith("http://maps.google.com/?daddr=Centre+d%27examen+Paris+Nord", Launcher.LastUri);
            // With no app for the link, OpenAsync throws and the app falls back to copying the
            // address to the clipboard. The finally block restores the static flag so later tests
            // can open links again.
            Launcher.HasApp = false;
            try
            {
                Tap("Paris Nord, 12 rue");
            }
            finally
            {
                Launcher.HasApp = true;
            }
            Assert.Contains("Toast: The address has been copied to the clipboard.", Printed);
            Assert.Equal("Centre d'examen Paris Nord, 12 rue de la Gare, 75010 Paris, salle 3", await Clipboard.GetTextAsync());
            Tap("+33 1 40 00 00 00");
            Assert.Equal("+33 1 40 00 00 00", PhoneDialer.LastNumber);
        }

        [Fact]
        public async Task AtMost16AttendeesArePresent()
        {
            const string MaximumReached = "Toast: The maximum of 16 attendees has been reached.";
            SignInAndSynchronize();
            // The attendees are inserted straight into the repository, bypassing the page and its
            // limit.
            var attendees = Host.App.Container.Resolve<IAttendeeRepository>();
            for (int i = 0; i < 13; i++)
            {
                // Added0 starts as a no-show and the other 12 as present. With the exam's 4
                // synchronized attendees that makes 16 present, and Added0 gives the one Present
                // button to tap.
                var attendee = new Attendee { ExamID = "A10001", Name = $"Added{i}", GivenName = "X", PresenceStateID = i == 0 ? (int)PresenceState.NoShow : (int)PresenceState.Present };
                Assert.True(await attendees.AddAttendee(attendee));
            }
            // Opening the other exam and then this one again shows this exam's page anew, after
            // the direct inserts.
            OpenExam("2027-S01-0002");
            Do("back");
            OpenExam("2027-S01-0001");

            // Both this tap and Add would make a 17th attendee, so each is refused with the toast:
            // 2 toasts.
            Tap("Present");
            Tap("Button: Add");
            Assert.Equal(2, Count(MaximumReached));
            Tap("No-show");
            // The no-show frees one place, so this Present tap succeeds, and exactly one no-show,
            // with its Present button, is left.
            Assert.Single(Regex.Matches(Tap("Present"), "Button: Present"));
            Assert.Equal(2, Count(MaximumReached));
            Assert.Equal(16, (await Exams.GetExamById("A10001")).Attendees.Count(a => a.PresenceStateID != (int)PresenceState.NoShow));
        }

        [Fact]
        public async Task WrittenExamPlaysTheListeningComprehensionIntoTheProtocol()
        {
            SignInAndSynchronize();
            OpenExam("2027-S01-0001");
            Assert.Contains("3 of 3 plays left", Do("tab Listening"));
            // Opening the tab has stored the audio under the device folder, named after the exam
            // ID.
            Assert.True(File.Exists(Path.Combine(DeviceFolder, "Audio", "ListeningComprehensions", "listeningComprehension_A10001.mp3")));

            Assert.Contains("The listening comprehension is playing.", Tap("ic_play_arrow.png"));
            // Moves slider 1 to 3000 ms, which the speaker reports as 3.0 s.
            Do("slide 1 3000");
            Assert.Contains("Speaker: listening comprehension playing from 3.0 s of 8.0 s", Printed);
            Assert.Contains("The listening comprehension is not playing.", Tap("ic_pause_black.png"));
            Assert.Contains("The listening comprehension is playing.", Tap("ic_play_arrow.png"));
            // Stopping uses up one of the three plays: 3 becomes 2.
            Assert.Contains("2 of 3 plays left", Tap("ic_stop.png"));
            Assert.Contains("Speaker: listening comprehension playing from 0.0 s of 8.0 s", Printed);
            Protocol[] protocol = await Protocol(Module.Listening);
            // Start, Continue, Pause and Stop each leave an entry, and the entry at index 1 is the
            // one of the first play.
            Assert.Equal(new[] { ProtocolState.Start, ProtocolState.Start, ProtocolState.Continue, ProtocolState.Pause, ProtocolState.Continue, ProtocolState.Stop }, protocol.Select(p => p.ProtocolState));
            Assert.Equal("Play 1", protocol[1].Message);

            Do("back");
            OpenExam("2027-S01-0002");
            // Exam 2027-S01-0002 has no audio, so the tab shows a message instead of the player.
            Assert.Contains("This exam has no listening comprehension.", Do("tab Listening"));
        }

        [Fact]
        public void ListeningComprehensionPlaysAtMostThreeTimes()
        {
            SignInAndSynchronize();
            OpenExam("2027-S01-0001");
            Do("tab Listening");
            for (int i = 0; i < 3; i++)
            {
                Tap("ic_play_arrow.png");
                Tap("ic_stop.png");
            }
            // Three play-and-stop rounds have used every play, so the fourth is refused and the
            // speaker line appears only 3 times.
            Assert.Contains("0 of 3 plays left", Tap("ic_play_arrow.png"));
            Assert.Contains("Toast: The listening comprehension has already been played three times.", Printed);
            Assert.Equal(3, Count("Speaker: listening comprehension playing"));
            Do("tab Details");
        }

        [Fact]
        public async Task TimerCountsDownAndRingsAtTheEnd()
        {
            const string Prompt = "Prompt: Timer: Enter the duration in minutes:";
            SignInAndSynchronize();
            OpenExam("2027-S01-0001");
            Do("tab Timer");
            Tap("Label: 00:00");
            Do("answer 0");
            Do("answer abc");
            // The first prompt plus one re-ask each for 0 and "abc": 3 prompts.
            Assert.Equal(3, Count(Prompt));
            Assert.Contains("[1] Label: 01:00", Do("answer 1"));

            Tap("ic_play_arrow.png");
            // A second tap before the first tick restarts the countdown; it does not run twice as fast.
            int before = SecondsLeft(Tap("ic_play_arrow.png"));
            string screen = Do("wait 4");
            Assert.InRange(before - SecondsLeft(screen), 1, 5);
            Assert.Contains("The timer is running.", screen);
            // Stopping sets the timer back to its not-started state.
            Assert.Contains("The timer has not been started.", Tap("ic_stop.png"));

            // Starting at 00:00 asks for the duration again, the 4th prompt, and Cancel leaves the
            // label at 00:00.
            Tap("ic_play_arrow.png");
            Assert.Equal(4, Count(Prompt));
            Assert.Contains("[1] Label: 00:00", Do("answer Cancel"));

            Tap("ic_play_arrow.png");
            Do("answer 1");
            // A 1 minute countdown needs up to 70 s before the alarm line is printed.
            WaitFor("Speaker: alarm", 70);
            Do("wait 1");
            Protocol[] protocol = await Protocol(Module.Timer);
            // The restart adds a second Start, the cancelled prompt adds nothing, and the full run
            // ends with Stop, whose message gives the 60 s duration and 0 s left.
            Assert.Equal(new[] { ProtocolState.Start, ProtocolState.Start, ProtocolState.Stop, ProtocolState.Start, ProtocolState.Stop }, protocol.Select(p => p.ProtocolState));
            Assert.Equal("Timer with duration 60s stopped at time 0s.", protocol[4].Message);
        }
    }
}
