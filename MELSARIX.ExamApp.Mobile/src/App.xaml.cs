/*
 * Bootstraps the Prism application and offers static network helpers. Initialize starts App Center
 * analytics and crash reporting, builds a platform-specific database configuration, and then calls
 * base.Initialize, which runs RegisterTypes and afterwards OnInitialized. RegisterTypes registers
 * that configuration and blocks until the asynchronous registrations finish. OnInitialized purges
 * old exams before the first navigation. The static methods classify Connectivity.NetworkAccess
 * and, when the state is not the one the caller needs, ask the user to toggle flight mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using MELSARIX.ExamApp.Mobile.Context;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Exams;
using MELSARIX.ExamApp.Mobile.PlatformServices;
using MELSARIX.ExamApp.Mobile.Resources.Localization;
using Prism;
using Prism.Common;
using Prism.Ioc;
using Prism.Unity;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MELSARIX.ExamApp.Mobile
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : PrismApplication
    {
        /// <summary>
        /// Stays null until Initialize assigns it, and RegisterTypes reads it afterwards.
        /// </summary>
        private DbConfiguration dbConfiguration;
        /* 
         * The Xamarin Forms XAML Previewer in Visual Studio uses System.Activator.CreateInstance.
         * This imposes a limitation in which the App class must have a default constructor. 
         * App(IPlatformInitializer initializer = null) cannot be handled by the Activator.
         */
        public App() : this(null) { }

        public App(IPlatformInitializer initializer) : base(initializer) { }

        protected override void Initialize()
        {
            AppCenter.Start("android={android-app-secret};" +
                                      "ios={ios-app-secret};" +
                                      "uwp={uwp-app-secret}",
                                       typeof(Analytics), typeof(Crashes));

            // This must run before base.Initialize, because RegisterTypes is called from there and
            // registers this instance.
            this.dbConfiguration = this.InitializeDatabase();

            base.Initialize();
        }

        protected override async void OnInitialized()
        {
            // The XAML is loaded before any page is resolved or navigated to.
            InitializeComponent();

            // Old synchronized exams and their recordings are purged once at every start.
            await Container.Resolve<IExamRepository>().DeleteOldExamsFromDb();

            // The navigation is only reached after the purge above has completed.
            await NavigationService.NavigateAsync("NavigationPage/ExamsOverviewMainPage");
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterInstance<DbConfiguration>(this.dbConfiguration);

            // Prism goes on to the first navigation once this returns, so the registrations are
            // waited for (off the main thread, whose queue the wait would block).
            Task.Run(() => AppRegistrations.RegisterTypesAsync(containerRegistry)).GetAwaiter().GetResult();
        }

        private DbConfiguration InitializeDatabase()
        {
            string databaseDirectory;

            // The directory is chosen per platform. For example, on iOS it resolves to the Library
            // folder that sits next to Documents.
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    databaseDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
                    break;
                case Device.iOS:
                    databaseDirectory = Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.MyDocuments), "..", "Library");
                    break;
                case Device.UWP:
                    // Path.Combine with a single argument returns the LocalApplicationData path
                    // unchanged.
                    databaseDirectory = Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData));
                    break;
                default:
                    // This exception propagates out of Initialize, so the container and navigation
                    // are never set up on other platforms.
                    throw new NotSupportedException($"Platform '{Device.RuntimePlatform}' not supported");
            }

            return new DbConfiguration(databaseDirectory);
        }

        #region Network connection app workflow

        /// <summary>
        /// Constrained and local-only access count as online here. None and Unknown count as
        /// offline in the set below.
        /// </summary>
        private static readonly HashSet<NetworkAccess> onlineNetworkAccessList = new HashSet<NetworkAccess> { (NetworkAccess.ConstrainedInternet), NetworkAccess.Internet, NetworkAccess.Local };
        private static readonly HashSet<NetworkAccess> offlineNetworkAccessList = new HashSet<NetworkAccess> { NetworkAccess.None, NetworkAccess.Unknown };

        public static bool IsInternetOnline()
        {
            return onlineNetworkAccessList.Contains(Connectivity.NetworkAccess);
        }

        public static bool IsInternetOffline()
        {
            return offlineNetworkAccessList.Contains(Connectivity.NetworkAccess);
        }

        /// <summary>
        /// The method returns true right away when the state is not offline. Otherwise it shows a
        /// dialog on the main thread. Yes opens the settings and returns false, so the caller
        /// should not proceed yet. No returns true, so the caller carries on while still offline.
        /// </summary>
        public static async Task<bool> ActivateConnection(IAirPlaneMode airPlaneMode)
        {
            return !IsInternetOffline()
                || await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    if (await PageUtilities.GetCurrentPage(App.Current.MainPage).DisplayAlert(AppResources.Attention, AppResources.DeactivateFlightModeMessage,
                        AppResources.Yes, AppResources.No))
                    {
                        airPlaneMode.OpenAppSettings();
                        return false;
                    }

                    return true;
                });
        }

        /// <summary>
        /// This mirrors ActivateConnection. It returns true when the state is not online. Otherwise
        /// Yes opens the settings to enable flight mode and yields false, and No yields true.
        /// </summary>
        public static async Task<bool> DeactivateConnection(IAirPlaneMode airPlaneMode)
        {
            return !IsInternetOnline()
                || await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    if (await PageUtilities.GetCurrentPage(App.Current.MainPage).DisplayAlert(AppResources.Attention, AppResources.ActivateFlightModeMessage,
                        AppResources.Yes, AppResources.No))
                    {
                        airPlaneMode.OpenAppSettings();
                        return false;
                    }

                    return true;
                });
        }
        #endregion
    }
}
