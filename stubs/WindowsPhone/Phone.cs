// Stand-in for the Windows Phone 8.1 SDK: the text phone. It runs the app on one UI thread,
// takes a person's commands from standard input, one a line, and prints the screen after each.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.Phone.UI.Input;
using Windows.Storage;
using Windows.System;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Media;

namespace WindowsPhone
{
    internal static class TextPhone
    {
        private static readonly UiContext Context = new UiContext();
        private static Thread uiThread;
        private static volatile bool exitRequested;
        private static bool suspended;

        private static string TerminatedMarker
        {
            get { return Path.Combine(Shell.AppData, "terminated"); }
        }

        public static void Post(Action action)
        {
            Context.Post(_ => action(), null);
        }

        /// <summary>Runs the action now on the UI thread, or queues it there from another thread.</summary>
        public static void Invoke(Action action)
        {
            if (Thread.CurrentThread == uiThread)
            {
                action();
            }
            else
            {
                Post(action);
            }
        }

        public static void RequestExit()
        {
            exitRequested = true;
            Post(() => { });
        }

        public static void Run(ApplicationInitializationCallback callback)
        {
            uiThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(Context);
            var previous = File.Exists(TerminatedMarker) ? ApplicationExecutionState.Terminated : ApplicationExecutionState.NotRunning;
            File.Delete(TerminatedMarker);
            Execute(() =>
            {
                callback(new ApplicationInitializationCallbackParams());
                Application.Current.OnLaunched(new LaunchActivatedEventArgs(previous));
            });
            Settle(false);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                Console.WriteLine("> " + line);
                var space = line.IndexOf(' ');
                var command = space < 0 ? line : line.Substring(0, space);
                var argument = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
                if (command == "quit")
                {
                    break;
                }
                Execute(() => Perform(command, argument));
                Settle(command == "wait");
            }
            Environment.Exit(0);
        }

        private static void Perform(string command, string argument)
        {
            switch (command)
            {
                case "show":
                case "wait":
                    break;
                case "tap":
                    var target = Screen.Take().Targets.FirstOrDefault(t => t.Names.Any(n => string.Equals(n, argument, StringComparison.OrdinalIgnoreCase)));
                    Report(target == null ? "nothing to tap: " + argument : null, target == null ? null : target.Action);
                    break;
                case "type":
                    var space = argument.IndexOf(' ');
                    var name = space < 0 ? argument : argument.Substring(0, space);
                    var text = space < 0 ? string.Empty : argument.Substring(space + 1);
                    var field = Screen.Take().Field(name);
                    if (field is PasswordBox)
                    {
                        ((PasswordBox)field).Password = text;
                    }
                    else if (field is TextBox)
                    {
                        ((TextBox)field).Text = text;
                    }
                    else
                    {
                        Report("no field to type into: " + name, null);
                    }
                    break;
                case "enter":
                    var box = Screen.Take().Field(argument);
                    if (box is PasswordBox)
                    {
                        ((PasswordBox)box).PressKey(VirtualKey.Enter);
                    }
                    else if (box is TextBox)
                    {
                        ((TextBox)box).PressKey(VirtualKey.Enter);
                    }
                    else
                    {
                        Report("no field: " + argument, null);
                    }
                    break;
                case "back":
                    Back();
                    break;
                case "pick":
                    var picker = Shell.Picker;
                    if (picker == null)
                    {
                        Report("no file picker is open", null);
                        break;
                    }
                    Shell.Picker = null;
                    var files = argument.Length == 0 ? new List<StorageFile>() : new List<StorageFile> { new StorageFile(Path.GetFullPath(argument)) };
                    // Unlike on the phone, the app is not suspended while the picker is open, and
                    // OnActivated arrives at once with the picker's continuation data. A pick
                    // command with no argument gives an empty file list.
                    Application.Current.OnActivated(new FileOpenPickerContinuationEventArgs(files, picker.ContinuationData));
                    break;
                case "open":
                    suspended = false;
                    Application.Current.OnFileActivated(new FileActivatedEventArgs(new List<IStorageItem> { new StorageFile(Path.GetFullPath(argument)) }));
                    break;
                case "suspend":
                    Suspend();
                    break;
                case "resume":
                    if (suspended)
                    {
                        suspended = false;
                        Application.Current.RaiseResuming();
                    }
                    break;
                case "terminate":
                    Suspend();
                    Settle(true);
                    File.WriteAllText(TerminatedMarker, string.Empty);
                    Console.WriteLine("(the system closed the app)");
                    Environment.Exit(0);
                    break;
                default:
                    Report("unknown command: " + command, null);
                    break;
            }
        }

        private static void Report(string message, Action action)
        {
            if (message != null)
            {
                Console.WriteLine("(" + message + ")");
            }
            action?.Invoke();
        }

        /// <summary>The back button closes an open dialog, else goes to the app; unhandled, the app leaves the screen.</summary>
        private static void Back()
        {
            var dialog = Shell.Dialogs.LastOrDefault();
            if (dialog is ContentDialog)
            {
                ((ContentDialog)dialog).Close(ContentDialogResult.None);
            }
            else if (dialog is MessageDialog)
            {
                ((MessageDialog)dialog).Answer(null);
            }
            else if (!suspended && !HardwareButtons.Press())
            {
                Suspend();
            }
        }

        private static void Suspend()
        {
            if (!suspended)
            {
                suspended = true;
                Application.Current.RaiseSuspending(new SuspendingEventArgs());
            }
        }

        /// <summary>Runs app code; an exception that escapes it goes to Application.UnhandledException.</summary>
        private static void Execute(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                if (Application.Current == null || !Application.Current.RaiseUnhandledException(exception))
                {
                    Console.WriteLine("(the app crashed: " + exception + ")");
                    Environment.Exit(1);
                }
            }
        }

        /// <summary>
        /// Runs the app's queued work until it is idle, or until it waits for the person (a dialog
        /// or picker is open, or, unless waiting for it, the progress indicator shows); then prints
        /// the screen.
        /// </summary>
        private static void Settle(bool waitForProgress)
        {
            var limit = DateTime.UtcNow.AddMinutes(5);
            while (!exitRequested && DateTime.UtcNow < limit)
            {
                Action work;
                if (Context.Queue.TryTake(out work))
                {
                    Execute(work);
                    continue;
                }
                var waitingForPerson = Shell.Dialogs.Count > 0 || Shell.Picker != null || (Shell.Progress && !waitForProgress);
                if (waitingForPerson || (Context.Operations == 0 && !Shell.Progress))
                {
                    // Work that is about to be queued (a finished background step) gets a moment.
                    if (!Context.Queue.TryTake(out work, 50))
                    {
                        break;
                    }
                    Execute(work);
                    continue;
                }
                if (Context.Queue.TryTake(out work, 100))
                {
                    Execute(work);
                }
            }
            if (exitRequested)
            {
                Console.WriteLine("(Application.Exit: the app closed)");
                Environment.Exit(0);
            }
            Console.Write(suspended ? "(the app is in the background)\n" : Screen.Take().Text);
            Shell.Compose = null;
        }

        /// <summary>
        /// Post queues the callback for Settle to run on the UI thread, one at a time and in order,
        /// where the base SynchronizationContext.Post hands it to the thread pool. Send is not
        /// overridden, so it still runs the callback at once on the calling thread.
        /// </summary>
        private sealed class UiContext : SynchronizationContext
        {
            public readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
            private int operations;

            public int Operations
            {
                get { return operations; }
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                Queue.Add(() => d(state));
            }

            /// <summary>
            /// The base class does nothing here. This one counts the operations still open, such as
            /// async void methods that are running, and Settle keeps waiting for queued work while
            /// that count is above zero.
            /// </summary>
            public override void OperationStarted()
            {
                Interlocked.Increment(ref operations);
            }

            public override void OperationCompleted()
            {
                Interlocked.Decrement(ref operations);
            }
        }

        /// <summary>What the person sees: the printed lines, what can be tapped and what can be typed into.</summary>
        private sealed class Screen
        {
            private readonly List<string> lines = new List<string>();
            private readonly List<FrameworkElement> fields = new List<FrameworkElement>();

            public readonly List<Target> Targets = new List<Target>();

            public string Text
            {
                get { return string.Join("", lines.Select(l => l + "\n")); }
            }

            public FrameworkElement Field(string name)
            {
                return fields.FirstOrDefault(f => f.Name == name);
            }

            public static Screen Take()
            {
                var screen = new Screen();
                var frame = Window.Current.Content as Frame;
                var page = frame == null ? null : frame.Content as Page;
                var dialog = Shell.Dialogs.LastOrDefault();
                screen.lines.Add("== " + (page == null ? "(no page)" : page.GetType().FullName) + " ==");
                if (page != null)
                {
                    screen.Walk(page.Content as FrameworkElement, "  ", dialog == null);
                    screen.AppBar(page.BottomAppBar as CommandBar, dialog == null);
                }
                if (Shell.Progress)
                {
                    screen.lines.Add("(progress indicator)");
                }
                if (dialog is MessageDialog)
                {
                    var message = (MessageDialog)dialog;
                    screen.lines.Add(string.IsNullOrEmpty(message.Title) ? "== dialog ==" : "== dialog: " + message.Title + " ==");
                    screen.lines.Add("  " + message.Content);
                    var commands = message.Commands.Count == 0 ? new List<IUICommand> { null } : message.Commands.ToList();
                    screen.lines.Add("  " + string.Join(" ", commands.Select(c => "[" + (c == null ? "close" : c.Label) + "]")));
                    screen.Targets.AddRange(commands.Select(c => new Target(() => message.Answer(c), c == null ? "close" : c.Label)));
                }
                else if (dialog is ContentDialog)
                {
                    var content = (ContentDialog)dialog;
                    screen.lines.Add("== dialog ==");
                    screen.Walk(content.Content as FrameworkElement, "  ", true);
                    screen.lines.Add("  [" + content.PrimaryButtonText + "] [" + content.SecondaryButtonText + "]");
                    screen.Targets.Add(new Target(() => content.Tap(ContentDialogResult.Primary), content.PrimaryButtonText));
                    screen.Targets.Add(new Target(() => content.Tap(ContentDialogResult.Secondary), content.SecondaryButtonText));
                }
                if (Shell.Compose != null)
                {
                    screen.lines.Add("== e-mail ==");
                    screen.lines.Add("  to: " + string.Join(", ", Shell.Compose.To.Select(r => r.Address)));
                    screen.lines.Add("  subject: " + Shell.Compose.Subject);
                    screen.lines.AddRange(Shell.Compose.Body.Split('\n').Select(l => "  " + l));
                }
                return screen;
            }

            private void AppBar(CommandBar bar, bool active)
            {
                if (bar == null)
                {
                    return;
                }
                var primary = bar.PrimaryCommands.Where(b => b.Visibility == Visibility.Visible).ToList();
                var secondary = bar.SecondaryCommands.Where(b => b.Visibility == Visibility.Visible).ToList();
                lines.Add("app bar: " + string.Join(", ", primary.Select(b => b.Label ?? b.Icon))
                    + (secondary.Count > 0 ? " | " + string.Join(", ", secondary.Select(b => b.Label ?? b.Icon)) : string.Empty));
                if (active)
                {
                    Targets.InsertRange(0, primary.Concat(secondary).Select(b => new Target(() => Execute(b.Command), b.Label, b.Icon)));
                }
            }

            private static void Execute(System.Windows.Input.ICommand command)
            {
                if (command != null && command.CanExecute(null))
                {
                    command.Execute(null);
                }
            }

            /// <summary>Prints an element and what is below it; active when the person can reach it.</summary>
            private void Walk(FrameworkElement element, string indent, bool active)
            {
                if (element == null || element.Visibility == Visibility.Collapsed)
                {
                    return;
                }
                active = active && element.IsHitTestVisible;
                if (element is TextBlock)
                {
                    var text = (TextBlock)element;
                    if (!string.IsNullOrEmpty(text.Text))
                    {
                        var brush = text.Foreground as SolidColorBrush;
                        lines.Add(indent + text.Text + (brush == null ? string.Empty : " {" + brush.Color + "}"));
                    }
                }
                else if (element is TextBox)
                {
                    var box = (TextBox)element;
                    lines.Add(indent + "[" + box.Name + ": " + box.Text + "]" + (box.IsSelected && box == Control.Focused && box.Text.Length > 0 ? " (selected)" : string.Empty));
                    Field(box, active);
                }
                else if (element is PasswordBox)
                {
                    var box = (PasswordBox)element;
                    lines.Add(indent + "[" + box.Name + ": " + new string('*', box.Password.Length) + "]");
                    Field(box, active);
                }
                else if (element is ProgressBar)
                {
                    var bar = (ProgressBar)element;
                    var filled = (int)Math.Round(10 * Math.Min(bar.Value / bar.Maximum, 1));
                    lines.Add(indent + "[" + new string('#', filled) + new string('.', 10 - filled) + "]");
                }
                else if (element is CheckBox)
                {
                    var check = (CheckBox)element;
                    var label = check.Content as string ?? check.Name;
                    lines.Add(indent + (check.IsChecked == true ? "[x] " : "[ ] ") + label);
                    Tappable(active, () => check.IsChecked = check.IsChecked != true, label, check.Name);
                }
                else if (element is ToggleSwitch)
                {
                    var toggle = (ToggleSwitch)element;
                    var label = toggle.Header as string ?? toggle.Name;
                    lines.Add(indent + label + ": " + (toggle.IsOn ? "On" : "Off"));
                    Tappable(active, () => toggle.IsOn = !toggle.IsOn, label, toggle.Name);
                }
                else if (element is AppBarButton)
                {
                    return;
                }
                else if (element is Button)
                {
                    var button = (Button)element;
                    lines.Add(indent + "<" + button.Content + ">");
                    Tappable(active, () => Execute(button.Command), button.Content as string, button.Name);
                }
                else if (element is SemanticZoom)
                {
                    var zoom = (SemanticZoom)element;
                    if (zoom.IsZoomedInViewActive)
                    {
                        Items(zoom.ZoomedInView, indent, active, zoom);
                    }
                    else
                    {
                        lines.Add(indent + "(jump list)");
                        Items(zoom.ZoomedOutView, indent, active, zoom);
                    }
                    return;
                }
                else if (element is ListViewBase)
                {
                    Items((ListViewBase)element, indent, active, null);
                    return;
                }
                else if (element is Hub && ((Hub)element).Header != null)
                {
                    lines.Add(indent + ((Hub)element).Header);
                }
                foreach (var child in element.ChildElements())
                {
                    Walk(child, indent, active);
                }
            }

            private void Field(FrameworkElement box, bool active)
            {
                if (active)
                {
                    fields.Add(box);
                }
            }

            private void Tappable(bool active, Action action, params string[] names)
            {
                if (active)
                {
                    Targets.Add(new Target(action, names));
                }
            }

            /// <summary>A list's items through its templates; in a semantic zoom, headers open the jump list.</summary>
            private void Items(ListViewBase list, string indent, bool active, SemanticZoom zoom)
            {
                var source = list.ItemsSource;
                var view = source as CollectionViewSource;
                var grouped = view != null && view.IsSourceGrouped;
                var items = (view != null ? view.Source : source) as IEnumerable;
                if (items == null)
                {
                    return;
                }
                var groups = grouped ? items.Cast<object>().ToList() : new List<object> { null };
                if (grouped && list.ScrolledToGroup != null && groups.Contains(list.ScrolledToGroup))
                {
                    groups = groups.Skip(groups.IndexOf(list.ScrolledToGroup)).ToList();
                }
                foreach (var group in groups)
                {
                    if (group != null)
                    {
                        var header = Realize(list.GroupStyle.Select(g => g.HeaderTemplate).FirstOrDefault(), group, list);
                        lines.Add(indent + "# " + string.Join(" / ", header));
                        Tappable(active && zoom != null, () => zoom.IsZoomedInViewActive = false, header.ToArray());
                    }
                    foreach (var item in (IEnumerable)(group ?? items))
                    {
                        var texts = Realize(list.ItemTemplate, item, list);
                        lines.Add(indent + "- " + string.Join(" / ", texts));
                        var clicked = item;
                        var jumpTo = item is ICollectionViewGroup ? ((ICollectionViewGroup)item).Group : null;
                        Tappable(active, () =>
                        {
                            if (zoom != null && jumpTo != null)
                            {
                                zoom.IsZoomedInViewActive = true;
                                zoom.ZoomedInView.ScrolledToGroup = jumpTo;
                            }
                            list.RaiseItemClick(clicked);
                        }, texts.Select(t => t.Split(new[] { " {" }, StringSplitOptions.None)[0]).ToArray());
                    }
                }
            }

            /// <summary>The texts that a template shows for one item.</summary>
            private static List<string> Realize(DataTemplate template, object item, ListViewBase list)
            {
                if (template == null)
                {
                    return new List<string> { Convert.ToString(item) };
                }
                var root = (FrameworkElement)template.LoadContent();
                root.Parent = list;
                root.DataContext = item;
                var screen = new Screen();
                screen.Walk(root, string.Empty, false);
                return screen.lines.Select(l => l.Trim()).ToList();
            }
        }

        private sealed class Target
        {
            public Target(Action action, params string[] names)
            {
                Action = action;
                Names = names.Where(n => !string.IsNullOrEmpty(n)).ToArray();
            }

            public Action Action { get; private set; }

            public string[] Names { get; private set; }
        }
    }
}
