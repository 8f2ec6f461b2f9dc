// Stand-in for Prism.Forms' and Prism.Unity.Forms' application classes and for
// Prism.Plugin.Popups' registration (not served): Initialize builds the Unity container,
// registers Prism's services, the platform's types and the app's types, then calls OnInitialized.
using Prism.Ioc;
using Prism.Navigation;
using Xamarin.Forms;

namespace Prism
{
    public interface IPlatformInitializer
    {
        void RegisterTypes(IContainerRegistry containerRegistry);
    }

    public abstract class PrismApplicationBase : Application
    {
        private readonly IPlatformInitializer platformInitializer;

        protected PrismApplicationBase(IPlatformInitializer platformInitializer)
        {
            this.platformInitializer = platformInitializer;
            Initialize();
        }

        public IContainerProvider Container { get; private set; }

        protected INavigationService NavigationService { get; set; }

        protected virtual void Initialize()
        {
            var registry = new UnityContainerRegistry();
            Container = registry;
            NavigationService = new PageNavigationService(registry, null);
            platformInitializer?.RegisterTypes(registry);
            RegisterTypes(registry);
            OnInitialized();
        }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected abstract void OnInitialized();
    }
}

namespace Prism.Unity
{
    public abstract class PrismApplication : PrismApplicationBase
    {
        protected PrismApplication(IPlatformInitializer initializer = null) : base(initializer)
        {
        }
    }
}

namespace Prism.Plugin.Popups
{
    public static class PopupExtensions
    {
        /// <summary>
        /// Unlike Prism.Plugin.Popups, which registers its popup dialog service through
        /// IContainerRegistry alone, this stub casts to UnityContainerRegistry, so any other
        /// registry throws InvalidCastException.
        /// </summary>
        public static void RegisterPopupDialogService(this IContainerRegistry containerRegistry) =>
            ((UnityContainerRegistry)containerRegistry).RegisterDialogService();
    }
}
