/*
 * Checks the first screen of a freshly started app: the local database file exists, and the
 * current-exams screen shows its tabs and a sign-in prompt.
 */
using System.IO;
using Xunit;

namespace MELSARIX.ExamApp.Tests
{
    public class AppStartTests : AppTestBase
    {
        public AppStartTests(ExamServerFixture server) : base(server)
        {
        }

        [Fact]
        public void StartCreatesTheDatabaseAndAsksToSignIn()
        {
            string screen = Host.Screen();

            // The database lies under the device folder the base class gave the host.
            Assert.True(File.Exists(Path.Combine(DeviceFolder, "Documents", "replay_db.db")));
            Assert.Contains("=== My exams ===", screen);
            Assert.Contains("Tabs: [Current] History", screen);
            Assert.Contains("You are not signed in.", screen);
            Assert.Contains("Button: Sign in", screen);
        }
    }
}
