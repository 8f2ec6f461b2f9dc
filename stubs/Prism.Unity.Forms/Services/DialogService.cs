// Stand-in for Prism.Forms' dialog service and Prism.Plugin.Popups (not served): a dialog view
// registered by name is shown on a page pushed onto the modal stack, with its view model as
// BindingContext; the view model's RequestClose pops it and hands its parameters to the callback.
using System;
using System.Linq;
using Prism.Common;
using Prism.Ioc;
using Prism.Navigation;
using Xamarin.Forms;

[assembly: XmlnsDefinition("http://prismlibrary.com", "Prism.Services.Dialogs")]

namespace Prism.Services.Dialogs
{
    public interface IDialogService
    {
        void ShowDialog(string name, IDialogParameters parameters = null, Action<IDialogResult> callback = null);
    }

    public interface IDialogAware
    {
        event Action<IDialogParameters> RequestClose;

        bool CanCloseDialog();

        void OnDialogClosed();

        void OnDialogOpened(IDialogParameters parameters);
    }

    public interface IDialogParameters : System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, object>>
    {
        void Add(string key, object value);

        T GetValue<T>(string key);
    }

    public class DialogParameters : ParametersBase, IDialogParameters
    {
    }

    public interface IDialogResult
    {
        IDialogParameters Parameters { get; }
    }

    /// <summary>Layout settings a dialog view can carry; they do not change how this stand-in shows it.</summary>
    public static class DialogLayout
    {
        public static readonly BindableProperty CloseOnBackgroundTappedProperty =
            BindableProperty.CreateAttached("CloseOnBackgroundTapped", typeof(bool), typeof(DialogLayout), false);

        public static bool GetCloseOnBackgroundTapped(BindableObject view) => (bool)view.GetValue(CloseOnBackgroundTappedProperty);

        public static void SetCloseOnBackgroundTapped(BindableObject view, bool value) => view.SetValue(CloseOnBackgroundTappedProperty, value);
    }

    internal sealed class DialogResult : IDialogResult
    {
        public IDialogParameters Parameters { get; set; }
    }

    internal sealed class DialogService : IDialogService
    {
        private readonly UnityContainerRegistry registry;

        public DialogService(UnityContainerRegistry registry)
        {
            this.registry = registry;
        }

        public void ShowDialog(string name, IDialogParameters parameters = null, Action<IDialogResult> callback = null)
        {
            if (!registry.Dialogs.TryGetValue(name, out Type viewType))
            {
                throw new ArgumentException($"No dialog is registered under the name '{name}'.", nameof(name));
            }
            var view = (View)Activator.CreateInstance(viewType);
            var dialogPage = new ContentPage { Content = view };
            registry.Wire(view, dialogPage);
            var dialog = (IDialogAware)view.BindingContext;

            void RequestClose(IDialogParameters result)
            {
                if (!dialog.CanCloseDialog())
                {
                    return;
                }
                dialog.RequestClose -= RequestClose;
                // A page pushed over the dialog since it opened keeps it on the modal stack.
                INavigation navigation = Application.Current.MainPage.Navigation;
                if (navigation.ModalStack.LastOrDefault() == dialogPage)
                {
                    _ = navigation.PopModalAsync(false);
                }
                dialog.OnDialogClosed();
                callback?.Invoke(new DialogResult { Parameters = result ?? new DialogParameters() });
            }

            dialog.RequestClose += RequestClose;
            dialog.OnDialogOpened(parameters ?? new DialogParameters());
            _ = Application.Current.MainPage.Navigation.PushModalAsync(dialogPage, false);
        }
    }
}
