/*
 * Opens every page and every dialog of the app in turn and checks that each comes up with its view
 * model. Views finds each view type that has a "ViewModel" type of the same full name in its
 * assembly, so the counts also check that none went missing. Pages are reached through the
 * navigation service and dialogs through the dialog service, both on the main thread. Any new
 * platform error or printed "Error:" line fails the test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DeviceHost;
using MELSARIX.ExamApp.Mobile;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Exams;
using MELSARIX.ExamApp.Mobile.Views.Dialogs.AttendeeSelection;
using Prism.Ioc;
using Prism.Navigation;
using Prism.Services.Dialogs;
using Xamarin.Forms;
using Xunit;

namespace MELSARIX.ExamApp.Tests
{
    public class AppPagesTests : AppTestBase
    {
        public AppPagesTests(ExamServerFixture server) : base(server)
        {
        }

        /// <summary>The app's pages and dialogs (registered under their type names) and their view models.</summary>
        private static IEnumerable<(Type View, Type ViewModel)> Views(Type kind) =>
            typeof(App).Assembly.GetTypes()
                .Where(type => kind.IsAssignableFrom(type) && type.Assembly.GetType(type.FullName + "ViewModel") != null)
                .Select(type => (type, type.Assembly.GetType(type.FullName + "ViewModel")));

        [Fact]
        public async Task EveryPageAndDialogOpensWithItsViewModel()
        {
            SignInAndSynchronize();
            var exam = await Host.App.Container.Resolve<IExamRepository>().GetExamById("A10001");
            // These parameters are passed to every page and dialog, whichever keys each one reads.
            var parameters = new NavigationParameters { { "selectedExam", exam }, { "examId", exam.ExamID } };
            var navigation = Host.App.Container.Resolve<INavigationService>();
            // Only errors raised after this point count against the test.
            int errors = FormsPlatform.Errors.Count;
            // Offline, opening an exam page raises no flight-mode prompt, so no alert stays open
            // during the loop.
            Do("network off");

            Assert.Equal(10, Views(typeof(Page)).Count());
            foreach (var (view, viewModel) in Views(typeof(Page)))
            {
                // Each navigation replaces the main page, which the assertions then inspect.
                await Device.InvokeOnMainThreadAsync(() => navigation.NavigateAsync(view.Name, parameters));
                Assert.IsType(view, Application.Current.MainPage);
                Assert.IsType(viewModel, Application.Current.MainPage.BindingContext);
                Host.Screen();
            }

            var attendees = exam.Attendees.Select(attendee => new AttendeeSelectionViewModel { Attendee = attendee }).ToList();
            Assert.Equal(2, Views(typeof(View)).Count());
            foreach (var (view, viewModel) in Views(typeof(View)))
            {
                View shown = await Device.InvokeOnMainThreadAsync(() =>
                {
                    Host.App.Container.Resolve<IDialogService>().ShowDialog(view.Name, new DialogParameters { { "availableAttendees", attendees } });
                    // The dialog service pushes the dialog on a ContentPage onto the modal stack,
                    // so the last modal page's Content is the dialog view.
                    return ((ContentPage)Application.Current.MainPage.Navigation.ModalStack.Last()).Content;
                });
                Assert.IsType(view, shown);
                Assert.IsType(viewModel, shown.BindingContext);
                Assert.Contains("--- Dialog ---", Host.Screen());
            }

            Assert.Equal(errors, FormsPlatform.Errors.Count);
            Assert.DoesNotMatch(new Regex("^Error:", RegexOptions.Multiline), Printed);
        }
    }
}
