// Stand-in for Prism's container abstraction over Unity (Prism is not served): registrations go
// to the real Unity container; pages and dialogs are kept by name for navigation.
using System;
using System.Collections.Generic;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using Prism.Services.Dialogs;
using Unity;
using Unity.Resolution;
using Xamarin.Forms;

namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
        void RegisterInstance<T>(T instance);

        void RegisterSingleton<TFrom, TTo>() where TTo : TFrom;

        void Register<TFrom, TTo>() where TTo : TFrom;
    }

    public interface IContainerProvider
    {
        object Resolve(Type type);
    }

    public static class ContainerExtensions
    {
        public static T Resolve<T>(this IContainerProvider provider) => (T)provider.Resolve(typeof(T));

        public static IUnityContainer GetContainer(this IContainerRegistry registry) => Registry(registry).Container;

        /// <summary>
        /// The key is always the page's type name; unlike Prism, this stub takes no name argument
        /// for registering a page under another name.
        /// </summary>
        public static void RegisterForNavigation<TView>(this IContainerRegistry registry) where TView : Page =>
            Registry(registry).Pages[typeof(TView).Name] = typeof(TView);

        public static void RegisterForNavigation<TView, TViewModel>(this IContainerRegistry registry) where TView : Page
        {
            registry.RegisterForNavigation<TView>();
            Registry(registry).ViewModels[typeof(TView)] = typeof(TViewModel);
        }

        public static void RegisterDialog<TView, TViewModel>(this IContainerRegistry registry) where TView : View where TViewModel : IDialogAware
        {
            Registry(registry).Dialogs[typeof(TView).Name] = typeof(TView);
            Registry(registry).ViewModels[typeof(TView)] = typeof(TViewModel);
        }

        private static UnityContainerRegistry Registry(IContainerRegistry registry) => (UnityContainerRegistry)registry;
    }

    /// <summary>The Unity container with Prism's services registered, and the pages and dialogs registered by name.</summary>
    internal sealed class UnityContainerRegistry : IContainerRegistry, IContainerProvider
    {
        public UnityContainerRegistry()
        {
            Container.RegisterSingleton<IEventAggregator, EventAggregator>();
            Container.RegisterFactory<INavigationService>(c => new PageNavigationService(this, null));
            Container.RegisterFactory<IPageDialogService>(c => new PageDialogService());
            RegisterDialogService();
        }

        public IUnityContainer Container { get; } = new UnityContainer();

        public Dictionary<string, Type> Pages { get; } = new Dictionary<string, Type>();

        public Dictionary<string, Type> Dialogs { get; } = new Dictionary<string, Type>();

        /// <summary>View type to view model type, for pages and dialogs.</summary>
        public Dictionary<Type, Type> ViewModels { get; } = new Dictionary<Type, Type>();

        public void RegisterDialogService() => Container.RegisterFactory<IDialogService>(c => new DialogService(this));

        public void RegisterInstance<T>(T instance) => Container.RegisterInstance(instance);

        public void RegisterSingleton<TFrom, TTo>() where TTo : TFrom => Container.RegisterSingleton<TFrom, TTo>();

        public void Register<TFrom, TTo>() where TTo : TFrom => Container.RegisterType<TFrom, TTo>();

        public object Resolve(Type type) => Container.Resolve(type);

        /// <summary>Sets the view model registered for the view (and for the tabs of a TabbedPage) as its BindingContext.
        /// The view model's INavigationService is bound to the page.</summary>
        public void Wire(VisualElement view, Page page)
        {
            // Only views with an explicit view model registration get one; Prism's view model
            // locator also finds one by naming convention.
            if (ViewModels.TryGetValue(view.GetType(), out Type viewModelType))
            {
                var navigationService = new PageNavigationService(this, page);
                view.SetValue(Navigation.Xaml.Navigation.NavigationServiceProperty, navigationService);
                view.BindingContext = Container.Resolve(viewModelType,
                    new DependencyOverride(typeof(INavigationService), navigationService));
            }
            if (view is TabbedPage tabbedPage)
            {
                foreach (Page child in tabbedPage.Children)
                {
                    WirePage(child);
                }
            }
        }

        public Page CreatePage(string name)
        {
            if (!Pages.TryGetValue(name, out Type type))
            {
                throw new KeyNotFoundException($"No page is registered for navigation under the name '{name}'.");
            }
            // Pages are made with Activator, so they need a parameterless constructor and get no
            // injected services, whereas Prism resolves pages from the container.
            var page = (Page)Activator.CreateInstance(type);
            WirePage(page);
            return page;
        }

        private void WirePage(Page page)
        {
            Wire(page, page);
            if (ViewModels.ContainsKey(page.GetType()))
            {
                page.Appearing += (s, e) => (page.BindingContext as AppModel.IPageLifecycleAware)?.OnAppearing();
                page.Disappearing += (s, e) => (page.BindingContext as AppModel.IPageLifecycleAware)?.OnDisappearing();
            }
        }
    }
}
