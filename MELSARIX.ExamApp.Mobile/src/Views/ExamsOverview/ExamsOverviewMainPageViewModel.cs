/*
 * A Prism view model that offers sign-in and sign-out commands, both passed to the shared
 * authentication service, and does either only while App.IsInternetOnline() returns true. The
 * sign-out command is enabled only while the service has a non-null UserAuthenticationContext. The
 * constructor subscribes to the service's UserSignedIn and UserSignedOut events so that this state
 * is checked again after each change, and Destroy removes those handlers.
 */
using MELSARIX.ExamApp.Mobile.Core.Authentication;
using MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Exams;
using MELSARIX.ExamApp.Mobile.PlatformServices;
using MELSARIX.ExamApp.Mobile.Resources.Localization;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace MELSARIX.ExamApp.Mobile.Views.ExamsOverview
{
    public class ExamsOverviewMainPageViewModel : ViewModelBase
    {
        private readonly IAuthenticationService authenticationService;
        private readonly IPageDialogService pageDialogService;

        private readonly IExamRepository examRepository;

        private readonly IAirPlaneMode airPlaneMode;

        public ExamsOverviewMainPageViewModel(ILogger logger,
                                              INavigationService navigationService,
                                              IAuthenticationService authenticationService,
                                              IPageDialogService pageDialogService,
                                              IExamRepository examRepository,
                                              IAirPlaneMode airPlaneMode)
            : base(logger, navigationService)
        {
            this.authenticationService = authenticationService;
            // The authentication service may outlive this view model, so these handlers must be
            // removed in Destroy or the event subscriptions would keep this instance reachable.
            authenticationService.UserSignedIn += AuthenticationService_UserSignedIn;
            authenticationService.UserSignedOut += AuthenticationService_UserSignedOut;
            this.pageDialogService = pageDialogService;

            this.examRepository = examRepository;

            this.airPlaneMode = airPlaneMode;

            // Only sign-out has a CanExecute guard; sign-in stays enabled even when a user is
            // already signed in.
            OnSignOutUser = new DelegateCommand(async () => await OnSignOutUser_ExecuteAsync(), OnSignOutUser_CanExecute);
            OnSignInUser = new DelegateCommand(async () => await OnSignInUser_ExecuteAsync());
        }

        public override void Destroy()
        {
            authenticationService.UserSignedIn -= AuthenticationService_UserSignedIn;
            authenticationService.UserSignedOut -= AuthenticationService_UserSignedOut;
        }

        #region -- Public properties --

        public DelegateCommand OnSignInUser { get; set; }
        public DelegateCommand OnSignOutUser { get; set; }

        #endregion

        #region -- private functions --

        private bool OnSignOutUser_CanExecute()
        {
            // A non-null context is treated as signed in. The value is read only when the command
            // is bound or when RaiseCanExecuteChanged fires, not continuously.
            return authenticationService.UserAuthenticationContext != null;
        }

        private async Task OnSignOutUser_ExecuteAsync()
        {
            // When offline, no dialog is shown and sign-out is not attempted; the airplane-mode
            // service is handed to App.ActivateConnection instead.
            if(App.IsInternetOnline())
            {
                // DisplayAlertAsync returns true only for the accept button (Ok), so choosing
                // Cancel leaves the user signed in.
                if (await pageDialogService.DisplayAlertAsync(AppResources.SignOutTitle, AppResources.SignOutMessage, AppResources.Ok, AppResources.Cancel))
                {
                    await authenticationService.SignOutAsync();
                }
            }
            else
            {
                App.ActivateConnection(airPlaneMode);
            }
        }

        private async Task OnSignInUser_ExecuteAsync()
        {
            if (App.IsInternetOnline())
            {
                await authenticationService.SignInInteractiveAsync();
            }
            else
            {
                App.ActivateConnection(airPlaneMode);
            }
        }

        private void AuthenticationService_UserSignedIn(object sender, System.EventArgs e)
        {
            // Both events re-run OnSignOutUser_CanExecute; OnSignInUser has no guard and needs no
            // refresh.
            OnSignOutUser.RaiseCanExecuteChanged();
        }

        private void AuthenticationService_UserSignedOut(object sender, System.EventArgs e)
        {
            OnSignOutUser.RaiseCanExecuteChanged();
        }

        #endregion
    }
}
