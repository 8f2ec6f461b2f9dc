/*
 * Builds the Prism dependency-injection setup for the app: RegisterTypesAsync reads environment
 * settings from a JSON resource embedded in the assembly, then hands them to RegisterTypes.
 * RegisterTypes hooks Microsoft logging into the Unity container and registers the two
 * configuration objects from those settings as instances. It then registers the services and
 * repositories, and finally maps pages, view models and popup dialogs for navigation. The app
 * info, authentication and HTTP client services live as singletons, while the repositories and the
 * synchronization service are created anew on every resolve.
 */
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using MELSARIX.ExamApp.Mobile.Core.Authentication;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Attendees;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Exams;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.OralExamFiles;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Protocols;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.SynchronizationLogs;
using MELSARIX.ExamApp.Mobile.Core.Environment;
using MELSARIX.ExamApp.Mobile.Core.HttpClientProvider;
using MELSARIX.ExamApp.Mobile.Core.Logging;
using MELSARIX.ExamApp.Mobile.Core.Synchronization;
using MELSARIX.ExamApp.Mobile.Views;
using MELSARIX.ExamApp.Mobile.Views.Dialogs.AttendeeSelection;
using MELSARIX.ExamApp.Mobile.Views.Dialogs.LoadingDialog;
using MELSARIX.ExamApp.Mobile.Views.ExamsOverview;
using MELSARIX.ExamApp.Mobile.Views.ExamsOverview.TabPages.CurrentExams;
using MELSARIX.ExamApp.Mobile.Views.ExamsOverview.TabPages.ExamHistory;
using MELSARIX.ExamApp.Mobile.Views.Modals.CreateAttendee;
using MELSARIX.ExamApp.Mobile.Views.Modals.RecordAudio;
using MELSARIX.ExamApp.Mobile.Views.SelectedExam;
using MELSARIX.ExamApp.Mobile.Views.SelectedExam.TabPages.ExamDetails;
using MELSARIX.ExamApp.Mobile.Views.SelectedExam.TabPages.OralExamOverview;
using MELSARIX.ExamApp.Mobile.Views.SelectedExam.TabPages.Timer;
using MELSARIX.ExamApp.Mobile.Views.SelectedExam.TabPages.WrittenExamOverview;
using Prism.Ioc;
using Prism.Plugin.Popups;
using Prism.Unity;
using Unity;
using Unity.Microsoft.Logging;
using Xamarin.Essentials.Implementation;
using Xamarin.Essentials.Interfaces;
using Xamarin.Forms;

namespace MELSARIX.ExamApp.Mobile
{
    public static class AppRegistrations
    {
        /// <summary>
        /// Must finish before anything is resolved from the container; if the config resource is
        /// missing, the exception surfaces here and nothing is registered.
        /// </summary>
        public static async Task RegisterTypesAsync(IContainerRegistry containerRegistry)
        {
            EnvironmentSettings environmentSettings = await GetEnvironmentSettingsAsync();
            
            RegisterTypes(containerRegistry, environmentSettings);
        }

        /// <summary>
        /// Public so that settings can be passed in directly, bypassing the embedded resource. A
        /// null environmentSettings, as deserialized from a JSON body of just null, fails on the
        /// first property read below.
        /// </summary>
        public static void RegisterTypes(
            IContainerRegistry containerRegistry,
            EnvironmentSettings environmentSettings)
        {
            // Adds the container extension that supplies ILogger arguments, which every
            // ViewModelBase constructor requires.
            RegisterLogging(containerRegistry);
            // Registered under their runtime types, so any constructor asking for these
            // configuration types receives these exact objects.
            containerRegistry.RegisterInstance(environmentSettings.AuthenticationConfiguration);
            containerRegistry.RegisterInstance(environmentSettings.DataAccessConfiguration);
            // Singletons: one shared instance for the whole app lifetime.
            containerRegistry.RegisterSingleton<IAppInfo, AppInfoImplementation>();
            containerRegistry.RegisterSingleton<IAuthenticationService, AuthenticationService>();
            containerRegistry.RegisterSingleton<IHttpClientProvider, HttpClientProvider>();
            // Plain Register is transient, so two view models that each ask for IExamRepository
            // get two separate instances.
            containerRegistry.Register<IExamRepository, ExamRepository>();
            containerRegistry.Register<IAttendeeRepository, AttendeeRepository>();
            containerRegistry.Register<IOralExamFileRepository, OralExamFileRepository>();
            containerRegistry.Register<IProtocolRepository, ProtocolRepository>();
            containerRegistry.Register<ISynchronizationLogRepository, SynchronizationLogRepository>();
            containerRegistry.Register<ISynchronizationService, SynchronizationService>();

            RegisterViewsForNavigation(containerRegistry);
        }

        private static async Task<EnvironmentSettings> GetEnvironmentSettingsAsync()
        {
            // Manifest resource ids are the default namespace plus the folder path joined by dots,
            // so moving or renaming the JSON file changes this id.
            Assembly assembly = typeof(App).GetTypeInfo().Assembly;
            string resourceId = "MELSARIX.ExamApp.Mobile.Resources.Config.DebugConfig.json";
            Stream stream = assembly.GetManifestResourceStream(resourceId);
            // GetManifestResourceStream returns null instead of throwing when no resource has that
            // id.
            if (stream == null) 
            {
                throw new FileNotFoundException("Configuration file not found!");
            }

            // Disposing the reader also disposes the resource stream.
            using (var configReader = new StreamReader(stream))
            {
                string json = await configReader.ReadToEndAsync();
                // JSON properties are matched to EnvironmentSettings members; any member absent
                // from the file keeps its default value.
                return JsonConvert.DeserializeObject<EnvironmentSettings>(json);
            }
        }

        private static void RegisterLogging(IContainerRegistry containerRegistry)
        {
            // Every logger the container builds writes through this factory and so through
            // AppCenterLoggerProvider.
            var loggerFactory = new LoggerFactory();
            loggerFactory.AddProvider(new AppCenterLoggerProvider());

            containerRegistry.GetContainer()
                .AddExtension(new LoggingExtension(loggerFactory));
        }

        /// <summary>
        /// Each page is keyed by its type name, so navigating to a name such as "TimerPage" creates
        /// that page and binds the paired view model.
        /// </summary>
        private static void RegisterViewsForNavigation(IContainerRegistry containerRegistry)
        {
            // Navigation
            containerRegistry.RegisterForNavigation<NavigationPage>();

            // ExamsOverview Section
            containerRegistry.RegisterForNavigation<ExamsOverviewMainPage, ExamsOverviewMainPageViewModel>();
            containerRegistry.RegisterForNavigation<CurrentExamsPage, CurrentExamsPageViewModel>();
            containerRegistry.RegisterForNavigation<ExamHistoryPage, ExamHistoryPageViewModel>();

            // SelectedExam Section
            containerRegistry.RegisterForNavigation<ExamMainPage, ExamMainPageViewModel>();
            containerRegistry.RegisterForNavigation<ExamDetailsPage, ExamDetailsPageViewModel>();
            containerRegistry.RegisterForNavigation<CreateAttendeeModalPage, CreateAttendeeModalPageViewModel>();
            containerRegistry.RegisterForNavigation<OralExamOverviewPage, OralExamOverviewPageViewModel>();
            containerRegistry.RegisterForNavigation<RecordAudioModalPage, RecordAudioModalPageViewModel>();
            containerRegistry.RegisterForNavigation<WrittenExamOverviewPage, WrittenExamOverviewPageViewModel>();
            containerRegistry.RegisterForNavigation<TimerPage, TimerPageViewModel>();

            // PopupDialogs
            containerRegistry.RegisterPopupDialogService();
            // The RegisterPopupDialogService call just above replaces Prism's dialog service, so
            // these dialogs open as popups; each dialog is requested by its type name.
            containerRegistry.RegisterDialog<AttendeeSelectionDialog, AttendeeSelectionDialogViewModel>();
            containerRegistry.RegisterDialog<LoadingDialog, LoadingDialogViewModel>();
        }
    }
}
