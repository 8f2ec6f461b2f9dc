// Stand-in for the Xamarin.Forms Android platform (the phone's platform head, not among the files):
// platform services for Device (RuntimePlatform Android, one main thread that runs posted work and
// await continuations, timers), the system resources, and what the renderers do for the app: pages
// in the app's tree are platform-enabled (so DisplayAlert and prompts are sent through
// MessagingCenter), and pages that come into or go out of view get Appearing and Disappearing
// (Prism dialogs, on the modal stack, leave the pages under them shown, as popups do).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Prism.Services.Dialogs;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace DeviceHost
{
    public static class FormsPlatform
    {
        private static readonly BlockingCollection<(Action Action, bool IsWork)> queue = new BlockingCollection<(Action, bool)>();
        private static readonly HashSet<Timer> timers = new HashSet<Timer>();
        private static Thread mainThread;
        private static List<Page> shown = new List<Page>();
        private static int running;
        private static DateTime lastWork = DateTime.UtcNow;

        /// <summary>Exceptions that escaped work on the main thread (e.g. from async void methods), oldest first.</summary>
        public static ConcurrentQueue<Exception> Errors { get; } = new ConcurrentQueue<Exception>();

        public static bool IsMainThread => Thread.CurrentThread == mainThread;

        /// <summary>How many Device timers are running.</summary>
        public static int TimerCount
        {
            get
            {
                lock (timers)
                {
                    return timers.Count;
                }
            }
        }

        public static void Init()
        {
            if (mainThread != null)
            {
                return;
            }
            mainThread = new Thread(RunMainLoop) { IsBackground = true, Name = "main" };
            mainThread.Start();
            Device.PlatformServices = new PlatformServices();
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
        }

        public static void BeginInvokeOnMainThread(Action action) => Post(action, true);

        private static void Post(Action action, bool isWork)
        {
            if (isWork)
            {
                Interlocked.Increment(ref running);
            }
            queue.Add((action, isWork));
        }

        /// <summary>Blocks until the main thread has had nothing to run for the quiet time.</summary>
        public static void WaitIdle(TimeSpan quiet)
        {
            while (Volatile.Read(ref running) > 0 || DateTime.UtcNow - lastWork < quiet)
            {
                Thread.Sleep(20);
            }
        }

        private static void RunMainLoop()
        {
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
            foreach ((Action action, bool isWork) in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                    UpdateScreen();
                }
                catch (Exception exception)
                {
                    Errors.Enqueue(exception);
                    Console.Error.WriteLine($"Unhandled exception on the main thread: {exception}");
                }
                if (isWork)
                {
                    lastWork = DateTime.UtcNow;
                    Interlocked.Decrement(ref running);
                }
            }
        }

        /// <summary>What the renderers do after each change: enable the pages of the app's tree, and
        /// send Disappearing/Appearing where the chain of shown pages (top modal page or MainPage,
        /// down through the current pages of NavigationPages and TabbedPages) has changed.</summary>
        private static void UpdateScreen()
        {
            Page mainPage = Application.Current?.MainPage;
            if (mainPage == null)
            {
                return;
            }
            IReadOnlyList<Page> modalStack = mainPage.Navigation.ModalStack;
            foreach (Page page in new[] { mainPage }.Concat(modalStack).SelectMany(Descendants))
            {
                page.IsPlatformEnabled = true;
            }

            // A dialog (a page holding an IDialogAware view) shows over the pages as a popup does:
            // the pages under it stay shown.
            var chain = new List<Page>();
            Page top = modalStack.LastOrDefault(p => !(p is ContentPage dialog && dialog.Content?.BindingContext is IDialogAware));
            for (Page page = top ?? mainPage; page != null; page = (page as IPageContainer<Page>)?.CurrentPage)
            {
                chain.Add(page);
            }
            // Page.SendAppearing/SendDisappearing go on down to the current page of a container.
            shown.FirstOrDefault(page => !chain.Contains(page))?.SendDisappearing();
            List<Page> before = shown;
            shown = chain;
            chain.FirstOrDefault(page => !before.Contains(page))?.SendAppearing();
        }

        private static IEnumerable<Page> Descendants(Page page)
        {
            IEnumerable<Page> children = page is NavigationPage navigationPage ? navigationPage.Navigation.NavigationStack
                : page is TabbedPage tabbedPage ? tabbedPage.Children : Enumerable.Empty<Page>();
            return new[] { page }.Concat(children.SelectMany(Descendants));
        }

        private sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object state) => BeginInvokeOnMainThread(() => callback(state));
        }

        private sealed class PlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired => !IsMainThread;

            public string RuntimePlatform => Device.Android;

            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            // A binding that Forms hands over from another thread (e.g. a page's progress loop
            // updating all along) is no work that WaitIdle waits for, as the ticks are not.
            public void BeginInvokeOnMainThread(Action action)
            {
                if (action.Method.DeclaringType?.FullName?.StartsWith("Xamarin.Forms.BindingExpression") == true)
                {
                    queue.Add((action, false));
                }
                else
                {
                    FormsPlatform.BeginInvokeOnMainThread(action);
                }
            }

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                // A timer of less than 50 ms (e.g. a zero interval) ticks every 50 ms, and its ticks
                // are no work that WaitIdle waits for: it would never be idle.
                bool isWork = interval >= TimeSpan.FromMilliseconds(50);
                interval = isWork ? interval : TimeSpan.FromMilliseconds(50);
                Timer timer = null;
                timer = new Timer(_ => Post(() =>
                {
                    if (callback())
                    {
                        timer.Change(interval, Timeout.InfiniteTimeSpan);
                    }
                    else
                    {
                        lock (timers)
                        {
                            timers.Remove(timer);
                        }
                        timer.Dispose();
                    }
                }, isWork));
                lock (timers)
                {
                    timers.Add(timer);
                }
                timer.Change(interval, Timeout.InfiniteTimeSpan);
            }

            public Ticker CreateTicker() => new NoAnimationTicker();

            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

            public string GetHash(string input) => Hex(SHA1.HashData(Encoding.UTF8.GetBytes(input)));

            public string GetMD5Hash(string input) => Hex(MD5.HashData(Encoding.UTF8.GetBytes(input)));

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
            {
                NamedSize.Micro => 10,
                NamedSize.Small => 14,
                NamedSize.Large => 22,
                NamedSize.Title => 24,
                NamedSize.Header => 96,
                NamedSize.Subtitle => 16,
                NamedSize.Caption => 12,
                _ => 18,
            };

            public Color GetNamedColor(string name) => Color.Default;

            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new System.Net.Http.HttpClient().GetStreamAsync(uri);

            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

            public void OpenUriAction(Uri uri) => Console.WriteLine($"[open {uri}]");

            public void QuitApplication() => Environment.Exit(0);

            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));

            private static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));
        }

        /// <summary>Animations end at once: there is nothing to draw them on.</summary>
        private sealed class NoAnimationTicker : Ticker
        {
            public override bool SystemEnabled => false;

            protected override void EnableTimer()
            {
            }

            protected override void DisableTimer()
            {
            }
        }

        private sealed class SystemResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }
    }
}
