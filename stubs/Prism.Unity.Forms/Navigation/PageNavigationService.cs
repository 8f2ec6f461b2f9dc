// Stand-in for Prism.Forms' page navigation (Prism is not served): navigates to pages registered
// by name, pushes onto the NavigationPage the page is in or onto the modal stack, goes back, and
// makes the lifecycle calls on the view models of the pages (and of their tabs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prism.Ioc;
using Xamarin.Forms;

namespace Prism.Navigation
{
    internal sealed class PageNavigationService : INavigationService
    {
        private readonly UnityContainerRegistry registry;
        private readonly Page page;

        /// <param name="page">The page whose view model holds this service; null for the application's own service.</param>
        public PageNavigationService(UnityContainerRegistry registry, Page page)
        {
            this.registry = registry;
            this.page = page;
        }

        private static Application App => Application.Current;

        public async Task NavigateAsync(string name, INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true)
        {
            List<Page> pages = name.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(registry.CreatePage).ToList();
            Page target = pages[0];
            if (pages.Count > 1 && !(target is NavigationPage))
            {
                throw new NotSupportedException($"'{name}': only a NavigationPage can hold the pages that follow it.");
            }
            foreach (Page next in pages.Skip(1))
            {
                await ((NavigationPage)target).PushAsync(next, false);
            }

            INavigationParameters args = WithMode(parameters, NavigationMode.New);
            foreach (var viewModel in ViewModels(target).OfType<IInitialize>())
            {
                viewModel.Initialize(args);
            }

            Page from;
            if (page == null)
            {
                from = App.MainPage;
                App.MainPage = target;
            }
            else
            {
                from = StackPage(page);
                if (from.Parent is NavigationPage navigationPage && useModalNavigation != true)
                {
                    await navigationPage.PushAsync(target, animated);
                }
                else
                {
                    await App.MainPage.Navigation.PushModalAsync(target, animated);
                }
            }

            NavigatedFromTo(from, target, args);
        }

        public async Task GoBackAsync(INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true)
        {
            var navigationPage = page == null ? null : StackPage(page).Parent as NavigationPage;
            bool canPop = navigationPage != null && navigationPage.Navigation.NavigationStack.Count > 1;
            Page removed;
            if (useModalNavigation ?? !canPop)
            {
                if (App.MainPage.Navigation.ModalStack.Count == 0)
                {
                    return;
                }
                removed = await App.MainPage.Navigation.PopModalAsync(animated);
            }
            else if (canPop)
            {
                removed = await navigationPage.PopAsync(animated);
            }
            else
            {
                return;
            }

            Page to = App.MainPage.Navigation.ModalStack.LastOrDefault() ?? App.MainPage;
            while (to is NavigationPage shown)
            {
                to = shown.CurrentPage;
            }
            NavigatedFromTo(removed, to, WithMode(parameters, NavigationMode.Back));
            foreach (var viewModel in ViewModels(removed).OfType<IDestructible>())
            {
                viewModel.Destroy();
            }
        }

        private static void NavigatedFromTo(Page from, Page to, INavigationParameters args)
        {
            foreach (var viewModel in ViewModels(from).OfType<INavigatedAware>())
            {
                viewModel.OnNavigatedFrom(args);
            }
            foreach (var viewModel in ViewModels(to).OfType<INavigatedAware>())
            {
                viewModel.OnNavigatedTo(args);
            }
        }

        private static INavigationParameters WithMode(INavigationParameters parameters, NavigationMode mode)
        {
            var args = new NavigationParameters();
            foreach (var entry in parameters ?? Enumerable.Empty<KeyValuePair<string, object>>())
            {
                args.Add(entry.Key, entry.Value);
            }
            args.Add(NavigationParametersExtensions.NavigationModeKey, mode);
            return args;
        }

        /// <summary>The page itself, or the TabbedPage it is a tab of: the page that sits on a navigation or modal stack.</summary>
        private static Page StackPage(Page page)
        {
            while (page.Parent is TabbedPage parent)
            {
                page = parent;
            }
            return page;
        }

        /// <summary>The view models of a page, of its tabs and of the pages of a NavigationPage, each once.</summary>
        internal static IEnumerable<object> ViewModels(Page page)
        {
            var pages = new List<Page>();
            void Collect(Page p)
            {
                pages.Add(p);
                IEnumerable<Page> children = p is NavigationPage n ? n.Navigation.NavigationStack
                    : p is TabbedPage t ? t.Children : Enumerable.Empty<Page>();
                foreach (Page child in children)
                {
                    Collect(child);
                }
            }
            if (page != null)
            {
                Collect(page);
            }
            return pages.Select(p => p.BindingContext).Where(vm => vm != null).Distinct().ToList();
        }
    }
}

namespace Prism.Navigation.Xaml
{
    /// <summary>The navigation service bound to a page, for what goes back from outside the view model (the device's back button).</summary>
    public static class Navigation
    {
        internal static readonly BindableProperty NavigationServiceProperty =
            BindableProperty.CreateAttached("NavigationService", typeof(INavigationService), typeof(Navigation), null);

        public static INavigationService GetNavigationService(Page page) => (INavigationService)page.GetValue(NavigationServiceProperty);
    }
}
