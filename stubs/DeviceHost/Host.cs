// The device host: plays the phone's platform head (an Android phone). It sets up the Forms
// platform stand-in, hands App the device services, and shows the screen as text: after each
// command, once nothing more is going on, the page title (tabs, selected one marked), toolbar
// items, then every visible Label, Button, Entry, DatePicker, CheckBox, Slider, list item and open dialog in order,
// each element that can be used numbered. Alerts, prompts and toasts are printed when they come.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using MELSARIX.ExamApp.Mobile;
using Prism.Services.Dialogs;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace DeviceHost
{
    /// <summary>
    /// Drives the app as a phone would, through text commands. Start points storage at a device
    /// folder, subscribes to the alerts and prompts that pages send, and builds App on the main
    /// thread. Execute parses a command, runs its action on the main thread through Run, and waits
    /// until that thread has been idle for 400 ms. Render then walks the shown page chain and any
    /// open dialogs into text. Each render refills the numbered actions and inputs that the next
    /// tap, type, check or slide picks from, so those numbers refer to the last screen printed.
    /// </summary>
    public sealed class Host
    {
        private static readonly object output = new object();
        private static Host current;
        private readonly List<Action> actions = new List<Action>();
        private readonly List<BindableObject> inputs = new List<BindableObject>();
        // The view made for each item of a list, kept while the item is in the list, as a renderer keeps it.
        private readonly ConditionalWeakTable<CollectionView, Dictionary<object, View>> itemViews = new ConditionalWeakTable<CollectionView, Dictionary<object, View>>();
        private AlertArguments pendingAlert;
        private PromptArguments pendingPrompt;

        /// <summary>Everything printed, for tests to read.</summary>
        public static StringBuilder Log { get; } = new StringBuilder();

        public App App { get; private set; }

        public static void Print(string line)
        {
            lock (output)
            {
                Log.AppendLine(line);
                Console.WriteLine(line);
            }
        }

        /// <summary>Starts the app on a device whose storage is the given folder.</summary>
        public static Host Start(string deviceFolder)
        {
            deviceFolder = Directory.CreateDirectory(deviceFolder).FullName;
            // The app keeps its database in the phone's documents folder.
            System.Environment.SetEnvironmentVariable("HOME", deviceFolder);
            Directory.CreateDirectory(Path.Combine(deviceFolder, "Documents"));
            FileSystem.RootDirectory = deviceFolder;
            Share.TargetDirectory = Path.Combine(deviceFolder, "Shared");
            FormsPlatform.Init();
            // A host started earlier in the same process (an earlier test) no longer gets the alerts.
            if (current != null)
            {
                MessagingCenter.Unsubscribe<Page, AlertArguments>(current, "Xamarin.SendAlert");
                MessagingCenter.Unsubscribe<Page, PromptArguments>(current, "Xamarin.SendPrompt");
            }
            var host = current = new Host();
            MessagingCenter.Subscribe<Page, AlertArguments>(host, "Xamarin.SendAlert", (page, alert) => host.ShowAlert(alert));
            MessagingCenter.Subscribe<Page, PromptArguments>(host, "Xamarin.SendPrompt", (page, prompt) => host.ShowPrompt(prompt));
            Print($"Device storage: {deviceFolder}; shared files go to {Share.TargetDirectory}");
            host.Run(() => host.App = new App(new DevicePlatformInitializer(Path.Combine(deviceFolder, "Audio"))));
            return host;
        }

        /// <summary>Runs one command and returns the screen after it.</summary>
        public string Execute(string command)
        {
            try
            {
                return Run(command);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is InvalidOperationException || e is IndexOutOfRangeException)
            {
                Print($"Error: {e.Message}");
                return $"Error: {e.Message}";
            }
        }

        private string Run(string command)
        {
            string[] words = command.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            string verb = words.FirstOrDefault() ?? "";
            string rest = command.Trim().Length > verb.Length ? command.Trim().Substring(verb.Length).Trim() : "";
            switch (verb)
            {
                case "tap":
                    Run(Element(actions, words, "tap"));
                    break;
                case "type":
                    BindableObject input = Element(inputs, words, "type into");
                    string value = words.Length > 2 ? words[2] : "";
                    // A phone keyboard changes Entry.Text as each character goes in and sends
                    // Completed on the done key. Here the whole text is set in one assignment, and
                    // Completed is never sent.
                    Run(() =>
                    {
                        if (input is DatePicker datePicker)
                        {
                            datePicker.Date = DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)
                                ? date : throw new FormatException($"'{value}' is no date: type it as YYYY-MM-DD.");
                        }
                        else
                        {
                            ((Entry)input).Text = value;
                        }
                    });
                    break;
                case "check":
                    var checkBox = (CheckBox)Element(inputs, words, "check");
                    Run(() => checkBox.IsChecked ^= true);
                    break;
                case "slide":
                    var slider = (Slider)Element(inputs, words, "slide");
                    double position = double.Parse(words.Length > 2 ? words[2] : "", CultureInfo.InvariantCulture);
                    // What a finger does: the drag starts, the thumb moves, the drag ends.
                    Run(() =>
                    {
                        ((ISliderController)slider).SendDragStarted();
                        // A real drag passes through the values in between. Here the thumb jumps
                        // straight to the typed value, so ValueChanged is raised at most once.
                        slider.Value = position;
                        ((ISliderController)slider).SendDragCompleted();
                    });
                    break;
                case "tab":
                    Run(() => SelectTab(rest));
                    break;
                case "back":
                    Run(GoBack);
                    break;
                case "answer":
                    Answer(rest);
                    break;
                case "network":
                    Connectivity.NetworkAccess = rest == "off" ? NetworkAccess.None : NetworkAccess.Internet;
                    break;
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest, CultureInfo.InvariantCulture)));
                    break;
                default:
                    string commands = "Commands: tap N, type N text, type N YYYY-MM-DD (a date), check N, slide N VALUE, tab NAME, back, answer TEXT, network on|off, wait SECONDS, quit";
                    Print(commands);
                    return commands;
            }
            return Screen();
        }

        /// <summary>The element numbered N on the screen (words[1]), or why there is none.</summary>
        private static T Element<T>(List<T> elements, string[] words, string what)
        {
            if (words.Length < 2 || !int.TryParse(words[1], out int number) || number < 1 || number > elements.Count)
            {
                throw new ArgumentException($"There is nothing numbered {(words.Length < 2 ? "" : words[1] + " ")}to {what} on the screen.");
            }
            return elements[number - 1];
        }

        private void Run(Action action)
        {
            Exception error = null;
            FormsPlatform.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            FormsPlatform.WaitIdle(TimeSpan.FromMilliseconds(400));
            if (error != null)
            {
                Print($"Error: {error.Message}");
            }
        }

        private void ShowAlert(AlertArguments alert)
        {
            pendingAlert = alert;
            Print($"Alert: {alert.Title}: {alert.Message} {string.Join(" ", Buttons(alert).Select(button => $"[{button}]"))} (answer with 'answer TEXT')");
        }

        private void ShowPrompt(PromptArguments prompt)
        {
            pendingPrompt = prompt;
            Print($"Prompt: {prompt.Title}: {prompt.Message} [{prompt.Accept}] [{prompt.Cancel}] (answer with 'answer VALUE' or 'answer {prompt.Cancel}')");
        }

        private void Answer(string text)
        {
            if (pendingAlert != null)
            {
                AlertArguments alert = pendingAlert;
                // The accept button answers true, the cancel button false.
                string button = Buttons(alert).FirstOrDefault(b => string.Equals(text, b, StringComparison.OrdinalIgnoreCase));
                if (button == null)
                {
                    Print($"Error: answer with one of the alert's buttons: {string.Join(", ", Buttons(alert))}");
                    return;
                }
                pendingAlert = null;
                alert.SetResult(button == alert.Accept);
            }
            else if (pendingPrompt != null)
            {
                PromptArguments prompt = pendingPrompt;
                pendingPrompt = null;
                prompt.SetResult(string.Equals(text, prompt.Cancel, StringComparison.OrdinalIgnoreCase) ? null : text);
            }
            else
            {
                Print("Error: no alert or prompt waits for an answer.");
                return;
            }
            FormsPlatform.WaitIdle(TimeSpan.FromMilliseconds(400));
        }

        private static IEnumerable<string> Buttons(AlertArguments alert) => new[] { alert.Accept, alert.Cancel }.Where(button => !string.IsNullOrEmpty(button));

        private static IReadOnlyList<Page> ModalStack => Application.Current.MainPage.Navigation.ModalStack;

        private static bool IsDialog(Page page) => page is ContentPage dialog && dialog.Content?.BindingContext is IDialogAware;

        /// <summary>The shown chain: the top modal page (or the main page) down through the current pages of containers.</summary>
        private static List<Page> Chain()
        {
            var chain = new List<Page>();
            for (Page page = ModalStack.LastOrDefault(p => !IsDialog(p)) ?? Application.Current.MainPage; page != null; page = (page as IPageContainer<Page>)?.CurrentPage)
            {
                chain.Add(page);
            }
            return chain;
        }

        private static void SelectTab(string title)
        {
            TabbedPage tabbedPage = Chain().OfType<TabbedPage>().Last();
            tabbedPage.CurrentPage = tabbedPage.Children.First(child => string.Equals(child.Title, title, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The device's back button: goes back through the navigation service of the page shown.</summary>
        private static void GoBack()
        {
            if (ModalStack.Any(IsDialog))
            {
                Print("A dialog is open.");
                return;
            }
            Page page = Chain().Last();
            // The Android back button goes through the shown page's OnBackButtonPressed. Here the
            // leaf page's navigation service goes back directly, so an OnBackButtonPressed
            // override is not run.
            Prism.Navigation.Xaml.Navigation.GetNavigationService(page)?.GoBackAsync();
        }

        /// <summary>The screen as text, run on the main thread.</summary>
        public string Screen()
        {
            string screen = null;
            Run(() => screen = Render());
            Print(screen);
            return screen;
        }

        private string Render()
        {
            actions.Clear();
            inputs.Clear();
            var text = new StringBuilder();
            List<Page> chain = Chain();
            Page leaf = chain.Last();
            text.AppendLine($"=== {chain.Last(page => !(page.Parent is TabbedPage)).Title} ===");
            foreach (TabbedPage tabbedPage in chain.OfType<TabbedPage>())
            {
                text.AppendLine("Tabs: " + string.Join(" ", tabbedPage.Children.Select(child => child == tabbedPage.CurrentPage ? $"[{child.Title}]" : child.Title)));
            }
            foreach (ToolbarItem item in chain.SelectMany(page => page.ToolbarItems))
            {
                Add(text, $"Toolbar: {item.Text ?? FileName(item.IconImageSource)}" + (item.IsEnabled ? "" : " (disabled)"), ((IMenuItemController)item).Activate);
            }
            if (leaf is ContentPage content)
            {
                Walk(content.Content, text);
            }
            foreach (ContentPage dialog in ModalStack.Where(IsDialog).Cast<ContentPage>())
            {
                text.AppendLine("--- Dialog ---");
                Walk(dialog.Content, text);
            }
            return text.ToString().TrimEnd();
        }

        private void Add(StringBuilder text, string line, Action action)
        {
            actions.Add(action);
            text.AppendLine($"[{actions.Count}] {line}");
        }

        private void Walk(Element element, StringBuilder text)
        {
            if (element is VisualElement visual && !visual.IsVisible)
            {
                return;
            }
            var view = element as View;
            var taps = view?.GestureRecognizers.OfType<TapGestureRecognizer>().ToList() ?? new List<TapGestureRecognizer>();
            // The platform waits for NumberOfTapsRequired taps before a recognizer fires. Here one
            // tap command fires every tap recognizer of the view at once, whatever count it asks
            // for.
            Action tap = taps.Count == 0 ? null : (Action)(() => taps.ForEach(t => t.SendTapped(view)));
            switch (element)
            {
                case Label label:
                    string labelText = label.FormattedText?.ToString() ?? label.Text;
                    if (!string.IsNullOrWhiteSpace(labelText) || tap != null)
                    {
                        Line(text, $"Label: {labelText}", tap);
                    }
                    return;
                case Button button:
                    Add(text, $"Button: {button.Text ?? FileName(button.ImageSource)}" + (button.IsEnabled ? "" : " (disabled)"), ((IButtonController)button).SendClicked);
                    return;
                case ImageButton imageButton:
                    Add(text, $"Button: {FileName(imageButton.Source)}" + (imageButton.IsEnabled ? "" : " (disabled)"), ((IButtonController)imageButton).SendClicked);
                    return;
                case Image image:
                    Line(text, $"Image: {FileName(image.Source)}", tap);
                    return;
                case Entry entry:
                    inputs.Add(entry);
                    text.AppendLine($"<{inputs.Count}> Entry ({entry.Placeholder}): {entry.Text}" + (entry.IsEnabled ? "" : " (disabled)"));
                    return;
                case CheckBox checkBox:
                    inputs.Add(checkBox);
                    text.AppendLine($"<{inputs.Count}> CheckBox: {(checkBox.IsChecked ? "[x]" : "[ ]")}" + (checkBox.IsEnabled ? "" : " (disabled)"));
                    return;
                case DatePicker datePicker:
                    inputs.Add(datePicker);
                    text.AppendLine($"<{inputs.Count}> Date: {datePicker.Date.ToString(datePicker.Format, CultureInfo.InvariantCulture)}" + (datePicker.IsEnabled ? "" : " (disabled)"));
                    return;
                case Slider slider:
                    inputs.Add(slider);
                    text.AppendLine($"<{inputs.Count}> Slider: {slider.Value:0} of {slider.Maximum:0}" + (slider.IsEnabled ? "" : " (disabled)"));
                    return;
                case ActivityIndicator indicator:
                    if (indicator.IsRunning)
                    {
                        text.AppendLine("(busy)");
                    }
                    return;
                case ListView listView:
                    foreach (Cell cell in ((ITemplatedItemsView<Cell>)listView).TemplatedItems)
                    {
                        Walk((cell as ViewCell)?.View, text);
                    }
                    return;
                case CollectionView list:
                    WalkItems(list, text);
                    return;
            }
            if (tap != null)
            {
                Add(text, "Tap:", tap);
            }
            foreach (Element child in ((IElementController)element)?.LogicalChildren ?? Enumerable.Empty<Element>())
            {
                Walk(child, text);
            }
        }

        private void Line(StringBuilder text, string line, Action tap)
        {
            if (tap == null)
            {
                text.AppendLine(line);
            }
            else
            {
                Add(text, line, tap);
            }
        }

        /// <summary>The items of a list, each with the view made from its template when it first showed,
        /// as a renderer makes it once and keeps it while the item is in the list.</summary>
        private void WalkItems(CollectionView list, StringBuilder text)
        {
            Dictionary<object, View> made = itemViews.GetValue(list, _ => new Dictionary<object, View>(ReferenceEqualityComparer.Instance));
            var shown = new Dictionary<object, View>(ReferenceEqualityComparer.Instance);
            IEnumerable groups = list.IsGrouped ? list.ItemsSource : new[] { list.ItemsSource };
            foreach (object group in groups ?? Enumerable.Empty<object>())
            {
                if (list.IsGrouped)
                {
                    WalkTemplate(list, list.GroupHeaderTemplate, group, text, made, shown);
                }
                foreach (object item in (IEnumerable)group ?? Enumerable.Empty<object>())
                {
                    if (list.SelectionMode != SelectionMode.None)
                    {
                        Add(text, "Item:", () => list.SelectedItem = item);
                    }
                    WalkTemplate(list, list.ItemTemplate, item, text, made, shown);
                }
            }
            // A view whose item has left the list is let go, no longer bound to it.
            foreach (View gone in made.Values.Except(shown.Values))
            {
                gone.BindingContext = null;
                gone.Parent = null;
            }
            itemViews.AddOrUpdate(list, shown);
            if (list.ItemsSource == null || !list.ItemsSource.Cast<object>().Any())
            {
                Walk(list.EmptyView as Element ?? (list.EmptyView is string empty ? new Label { Text = empty } : null), text);
            }
        }

        private void WalkTemplate(CollectionView list, DataTemplate template, object item, StringBuilder text, Dictionary<object, View> made, Dictionary<object, View> shown)
        {
            if (template is DataTemplateSelector selector)
            {
                template = selector.SelectTemplate(item, list);
            }
            if (!made.TryGetValue(item, out View view) && template?.CreateContent() is View created)
            {
                view = created;
                view.BindingContext = item;
                view.Parent = list;
            }
            if (view != null)
            {
                shown[item] = view;
                Walk(view, text);
            }
            else
            {
                text.AppendLine($"  {item}");
            }
        }

        private static string FileName(ImageSource source) => (source as FileImageSource)?.File;
    }
}
