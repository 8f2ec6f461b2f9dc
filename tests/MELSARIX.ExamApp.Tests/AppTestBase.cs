using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DeviceHost;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Exams;
using Microsoft.AspNetCore.Builder;
using Prism.Ioc;
using Xunit;

namespace MELSARIX.ExamApp.Tests
{
    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<ExamServerFixture>
    {
    }

    /// <summary>The exam server stand-in on the port the app's settings name, started for examiner1.</summary>
    public sealed class ExamServerFixture : IAsyncLifetime
    {
        private WebApplication server;

        public string Store { get; } = Directory.CreateTempSubdirectory("store").FullName;

        public async Task StartAsync()
        {
            server = ExamServerHost.Build(new[] { "--account", "examiner1@exams.test", "--store", Store });
            await server.StartAsync();
        }

        public Task StopAsync() => server.StopAsync();

        public Task InitializeAsync() => StartAsync();

        public Task DisposeAsync() => StopAsync();
    }

    /// <summary>The app started by the device host on a fresh device, driven through its screen.</summary>
    [Collection("App")]
    public abstract class AppTestBase : IDisposable
    {
        protected readonly ExamServerFixture Server;
        protected readonly string DeviceFolder = Directory.CreateTempSubdirectory("device").FullName;
        protected readonly Host Host;
        private readonly int logStart;

        protected AppTestBase(ExamServerFixture server)
        {
            Server = server;
            // Each test starts with a server that has received no exam yet.
            Array.ForEach(Directory.GetFiles(server.Store), File.Delete);
            logStart = Host.Log.Length;
            Host = Host.Start(DeviceFolder);
            Xamarin.Essentials.Connectivity.NetworkAccess = Xamarin.Essentials.NetworkAccess.Internet;
        }

        public void Dispose() => Directory.Delete(DeviceFolder, true);

        /// <summary>What the host printed since the test began (alerts, toasts, device lines).</summary>
        protected string Printed => Host.Log.ToString().Substring(logStart);

        protected string Do(string command) => Host.Execute(command);

        /// <summary>Taps the numbered element whose line holds the text.</summary>
        protected string Tap(string text, int occurrence = 0) => Do($"tap {Number(Host.Screen(), text, occurrence)}");

        protected static int Number(string screen, string text, int occurrence = 0) =>
            int.Parse(Regex.Matches(screen, @"^\[(\d+)\] (.*)$", RegexOptions.Multiline)
                .Where(m => m.Groups[2].Value.Contains(text)).ElementAt(occurrence).Groups[1].Value);

        /// <summary>Polls the screen (and what was printed) until it holds the text.</summary>
        protected string WaitFor(string text, int seconds = 10)
        {
            for (var deadline = DateTime.UtcNow.AddSeconds(seconds); ; Thread.Sleep(200))
            {
                string screen = Host.Screen();
                if (screen.Contains(text) || Printed.Contains(text))
                {
                    return screen;
                }
                Assert.True(DateTime.UtcNow < deadline, $"'{text}' did not show. Screen:\n{screen}\nPrinted:\n{Printed}");
            }
        }

        protected IExamRepository Exams => Host.App.Container.Resolve<IExamRepository>();

        /// <summary>How often the host printed the text since the test began.</summary>
        protected int Count(string text) => Regex.Matches(Printed, Regex.Escape(text)).Count;

        /// <summary>Taps the list item of the exam with the number (its button follows its labels).</summary>
        protected string Open(string number)
        {
            string screen = Host.Screen();
            return Do("tap " + Regex.Match(screen.Substring(screen.IndexOf(number)), @"^\[(\d+)\] Button:", RegexOptions.Multiline).Groups[1].Value);
        }

        /// <summary>Signs in and synchronizes, so examiner1's exams are on the device.</summary>
        protected string SignInAndSynchronize()
        {
            Tap("Sign in");
            WaitFor("Synchronize");
            Tap("Synchronize");
            return WaitFor("2027-S01-0002");
        }
    }
}
