/*
 * Gives Prism view models a shared base: a logger and navigation service injected through the
 * constructor, a change-notifying Title, and empty virtual lifecycle hooks that subclasses
 * override only as needed.
 */
using Microsoft.Extensions.Logging;
using Prism.Mvvm;
using Prism.Navigation;

namespace MELSARIX.ExamApp.Mobile.Views
{
    public class ViewModelBase : BindableBase, IInitialize, INavigationAware, INavigatedAware, IDestructible
    {
        private string title;

        public ViewModelBase(ILogger logger, INavigationService navigationService)
        {
            this.Logger = logger;
            this.NavigationService = navigationService;
        }

        public string Title
        {
            get => this.title;
            // SetProperty raises PropertyChanged only when the new value differs from the stored
            // one.
            set => this.SetProperty(ref this.title, value);
        }

        protected ILogger Logger { get; }

        protected INavigationService NavigationService { get; }

        /// <summary>
        /// Prism calls this when the page is removed, so cleanup belongs in overrides.
        /// </summary>
        public virtual void Destroy()
        {
        }

        public virtual void Initialize(INavigationParameters parameters)
        {
        }

        public virtual void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        public virtual void OnNavigatedTo(INavigationParameters parameters)
        {
        }
    }
}
