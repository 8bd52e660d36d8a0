// The stand-in phone that launches the app: sets the phone's culture, creates the App
// on the UI thread, raises Launching and navigates to the manifest's start page (or a
// deep link, as a tile does); then runs its user's commands and shows the page and its
// view model after each.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Phone;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Scheduler;
using Microsoft.Phone.Shell;

namespace PhoneHost
{
    public class Phone
    {
        private static readonly TimeSpan QuietTime = TimeSpan.FromMilliseconds(300);
        private static readonly TimeSpan SettleTimeout = TimeSpan.FromSeconds(10);

        private readonly Type appType;

        private Phone(Type appType)
        {
            this.appType = appType;
        }

        /// <summary>Set while the app waits for the user to answer a question.</summary>
        public volatile bool IsAsking;

        public bool IsClosed { get; private set; }

        private static System.Windows.Threading.Dispatcher Dispatcher
        {
            get { return Deployment.Current.Dispatcher; }
        }

        public static PhoneApplicationFrame Frame
        {
            get { return PhoneApplicationFrame.Root; }
        }

        /// <summary>Starts the app as the phone does, at the start page or at a deep link.</summary>
        public static Phone Launch(Type appType, string startUri = null)
        {
            // The culture comes from the host's LANG variable: "de_DE.UTF-8" splits at the dot to
            // "de_DE" and becomes de-DE. An empty LANG, "C", "POSIX" or a name with no culture
            // gives en-US. A real phone takes its culture from its own language and region
            // settings instead.
            var lang = (Environment.GetEnvironmentVariable("LANG") ?? string.Empty).Split('.')[0].Replace('_', '-');
            CultureInfo culture;
            try
            {
                culture = lang.Length == 0 || lang == "C" || lang == "POSIX" ? new CultureInfo("en-US") : new CultureInfo(lang);
            }
            catch (CultureNotFoundException)
            {
                culture = new CultureInfo("en-US");
            }
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = culture;

            // A Windows Phone 8 phone reports its own version, not this host's.
            typeof(Environment).GetField("s_osVersion", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new OperatingSystem(PlatformID.Win32NT, new Version(8, 0, 10211, 204)));

            var phone = new Phone(appType);
            var start = new Uri(startUri ?? "/" + AppManifest.NavigationPage, UriKind.Relative);
            phone.OnUiThread(() =>
            {
                Activator.CreateInstance(appType);
                PhoneApplicationService.Current.RaiseLaunching();
                Frame.Navigate(start);
            });
            phone.Settle();
            return phone;
        }

        public void OnUiThread(Action action)
        {
            using (var done = new ManualResetEventSlim())
            {
                Exception error = null;
                Dispatcher.BeginInvoke(() =>
                {
                    try { action(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                while (!done.Wait(50))
                {
                    if (IsAsking)
                        return;
                }
                if (error != null)
                    throw new TargetInvocationException(error);
            }
        }

        /// <summary>Waits until the app has been quiet for a moment, on its UI thread and in its background work, or asks its user something.</summary>
        public void Settle()
        {
            var deadline = DateTime.UtcNow + SettleTimeout;
            while (DateTime.UtcNow < deadline && !IsAsking)
            {
                Thread.Sleep(50);
                if (!Dispatcher.HasPendingActions && (Frame == null || Frame.PendingNavigations == 0) && DateTime.UtcNow - Dispatcher.LastActivity > QuietTime && !System.Threading.Tasks.TaskEx.IsBusy(QuietTime))
                    return;
            }
        }

        /// <summary>Runs one command of the phone's user; returns false once the app has closed.</summary>
        public bool Execute(string line)
        {
            var parts = line.Trim().Split(new[] { ' ' }, 2);
            var argument = parts.Length > 1 ? parts[1].Trim() : null;
            switch (parts[0])
            {
                case "":
                    break;
                case "tap":
                    var listItem = Regex.Match(argument, @"^(.+)\s+([\w.]+/\d+)$");
                    var tapParts = listItem.Success ? new[] { listItem.Groups[1].Value, listItem.Groups[2].Value } : argument.Split(new[] { ' ' }, 2);
                    OnUiThread(() => Tap(tapParts[0], tapParts.Length > 1 ? tapParts[1] : null));
                    break;
                case "set":
                    var setParts = argument.Split(new[] { ' ' }, 2);
                    OnUiThread(() => Set(setParts[0], setParts.Length > 1 ? setParts[1] : string.Empty));
                    break;
                case "back":
                    OnUiThread(() =>
                    {
                        if (Frame.CanGoBack)
                            Frame.GoBack();
                        else
                            Close();
                    });
                    break;
                case "go":
                    OnUiThread(() => Frame.Navigate(new Uri(argument, UriKind.Relative)));
                    break;
                case "agent":
                    RunAgent(argument == "intensive");
                    break;
                case "tiles":
                    ShowTiles();
                    break;
                case "quit":
                    OnUiThread(Close);
                    break;
                case "deactivate":
                    OnUiThread(() => PhoneApplicationService.Current.RaiseDeactivated());
                    break;
                case "activate":
                    OnUiThread(() => Activate(argument == "tombstoned"));
                    break;
                case "obscure":
                case "unobscure":
                    OnUiThread(() => Frame.RaiseObscured(parts[0] == "obscure"));
                    break;
                default:
                    Console.WriteLine("commands: tap <Command> [<List>/<index> | text], set <Property> <text>, back, go <uri>, agent [intensive], tiles, deactivate, activate [tombstoned], obscure, unobscure, quit");
                    return true;
            }
            Settle();
            return !IsClosed;
        }

        /// <summary>The user comes back to the app; a tombstoned app's pages went with its process, and it is created anew with its saved state and back stack, at its last page.</summary>
        private void Activate(bool tombstoned)
        {
            if (!tombstoned)
            {
                PhoneApplicationService.Current.RaiseActivated(true);
                return;
            }
            var lastPage = Frame.CurrentSource;
            var backStack = Frame.BackStack.Select(entry => entry.Source).ToList();
            Frame.Content = null;
            PhoneApplicationService.Current.Tombstone();
            Activator.CreateInstance(appType);
            PhoneApplicationService.Current.RaiseActivated(false);
            Frame.RestoreBackStack(backStack);
            Frame.Navigate(lastPage);
        }

        /// <summary>The app closes: it gets Closing, and its page goes with its process.</summary>
        private void Close()
        {
            PhoneApplicationService.Current.RaiseClosing();
            Frame.Content = null;
            IsClosed = true;
        }

        private static object ViewModel
        {
            get { return ((FrameworkElement)Frame.Content).DataContext; }
        }

        /// <summary>Runs a command of the view model, or of an item of its lists, as a bound button would.</summary>
        private static void Tap(string commandName, string argument)
        {
            object target = ViewModel;
            object parameter = argument;
            var match = argument == null ? null : Regex.Match(argument, @"^([\w.]+)/(\d+)$");
            if (match != null && match.Success)
            {
                var item = (Value(ViewModel, match.Groups[1].Value) as IEnumerable)?.Cast<object>().ElementAtOrDefault(int.Parse(match.Groups[2].Value));
                if (item == null)
                {
                    Console.WriteLine("(no such item here)");
                    return;
                }
                var named = (Value(item, "Commands") as IEnumerable)?.Cast<object>().FirstOrDefault(c => (string)Value(c, "Text") == commandName);
                if (named != null)
                {
                    Run((ICommand)Value(named, "Command"), Value(named, "CommandParameter"));
                    return;
                }
                parameter = Property(item, "Item") != null ? Value(item, "Item") : item;
                if (Property(item, commandName) != null)
                    target = item;
            }
            Run((ICommand)Value(target, commandName), parameter);
        }

        private static void Run(ICommand command, object parameter)
        {
            if (command == null)
                Console.WriteLine("(no such command here)");
            else if (command.CanExecute(parameter))
                command.Execute(parameter);
            else
                Console.WriteLine("(that command is not available now)");
        }

        /// <summary>Types the text into the field bound to the view model's property.</summary>
        private static void Set(string propertyName, string text)
        {
            var property = Property(ViewModel, propertyName);
            if (property == null)
            {
                Console.WriteLine("(no such field here)");
                return;
            }
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            object value;
            try
            {
                value = type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.CurrentCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException || ex is InvalidCastException)
            {
                Console.WriteLine("(not a value for that field; it keeps its value)");
                return;
            }
            property.SetValue(ViewModel, value);
        }

        /// <summary>Runs the app's own periodic or resource-intensive task, as the phone does when it is due.</summary>
        private void RunAgent(bool intensive)
        {
            var kind = intensive ? "resource-intensive" : "periodic";
            var task = ScheduledActionService.GetActions<ScheduledTask>().FirstOrDefault(t => intensive ? t is ResourceIntensiveTask : t is PeriodicTask);
            if (task == null)
            {
                Console.WriteLine("[the app has no " + kind + " task scheduled]");
                return;
            }
            task.LastExitReason = AgentExitReason.None;
            ScheduledActionService.LaunchForTest(task.Name, TimeSpan.Zero);
            var deadline = DateTime.UtcNow + TimeSpan.FromMinutes(5);
            while (task.LastExitReason == AgentExitReason.None && DateTime.UtcNow < deadline)
                Thread.Sleep(50);
            Console.WriteLine("[agent " + kind + " task: " + task.LastExitReason + "]");
        }

        /// <summary>The Start screen's tiles: where each one leads and what it shows.</summary>
        private static void ShowTiles()
        {
            foreach (var tile in ShellTile.ActiveTiles)
            {
                var line = new StringBuilder("[tile] " + tile.NavigationUri);
                if (tile.Data != null)
                {
                    line.Append(" (" + tile.Data.GetType().Name + ")");
                    foreach (var property in tile.Data.GetType().GetProperties())
                    {
                        var value = property.GetValue(tile.Data);
                        var text = value is IEnumerable<Uri> ? string.Join(", ", ((IEnumerable<Uri>)value).Where(uri => uri.OriginalString.Length > 0)) : Convert.ToString(value);
                        if (!string.IsNullOrEmpty(text))
                            line.Append(" | " + property.Name + ": " + text);
                    }
                }
                Console.WriteLine(line);
            }
        }

        private static PropertyInfo Property(object target, string name)
        {
            return target == null ? null : target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
        }

        private static object Value(object target, string path)
        {
            foreach (var name in path.Split('.'))
                target = Property(target, name)?.GetValue(target);
            return target;
        }

        /// <summary>The current page and its view model, as the phone's user sees them.</summary>
        public string Describe()
        {
            string text = null;
            OnUiThread(() => text = DescribeNow());
            return text;
        }

        private static string DescribeNow()
        {
            var page = Frame.Content as FrameworkElement;
            if (page == null)
                return "(no page)";
            var output = new StringBuilder();
            output.AppendLine("== " + Frame.CurrentSource + " (" + page.GetType().Name + ")");
            var viewModel = page.DataContext;
            if (viewModel == null)
            {
                foreach (var block in Descendants(page).OfType<TextBlock>().Where(b => !string.IsNullOrEmpty(b.Text)))
                    output.AppendLine("  " + block.Text);
                return output.ToString();
            }

            var commands = new List<string>();
            foreach (var property in viewModel.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).OrderBy(p => p.Name))
            {
                object value;
                try
                {
                    value = property.GetValue(viewModel);
                }
                catch (Exception)
                {
                    continue;
                }
                if (value is ICommand)
                {
                    commands.Add(property.Name + (((ICommand)value).CanExecute(null) ? string.Empty : " (off)"));
                }
                else if (value is IEnumerable && !(value is string))
                {
                    var items = ((IEnumerable)value).Cast<object>().ToList();
                    output.AppendLine("  " + property.Name + ": " + items.Count + " item(s)");
                    for (int i = 0; i < items.Count; i++)
                        output.AppendLine("    [" + i + "] " + Summary(items[i]));
                }
                else if (value != null)
                {
                    output.AppendLine("  " + property.Name + ": " + Summary(value));
                }
            }
            output.AppendLine("  commands: " + string.Join(", ", commands));
            return output.ToString();
        }

        /// <summary>A line about an object: its title or name, with its status.</summary>
        private static string Summary(object value)
        {
            if (value == null)
                return "(none)";
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is Uri || value is TimeSpan || value is DateTimeOffset)
                return value.ToString();
            if (Value(value, "IsVisible") is bool && !(bool)Value(value, "IsVisible"))
                return "(hidden)";
            var items = Value(value, "Items") as IEnumerable;
            if (items != null)
                return string.Join(", ", items.Cast<object>().Select(Summary)) + " | State: " + Value(value, "State");
            foreach (var name in new[] { "Title", "Name", "Text", "Item", "Episode", "Subscription" })
            {
                var title = Value(value, name);
                if (title != null)
                {
                    var summary = name == "Item" || name == "Episode" || name == "Subscription" ? Summary(title) : title.ToString();
                    foreach (var detail in new[] { "Status", "DisplaySize", "Count", "State", "IsVisible" })
                    {
                        var extra = Value(value, detail);
                        if (extra != null && !(extra is string && (string)extra == string.Empty))
                            summary += " | " + detail + ": " + extra;
                    }
                    var episodes = Value(value, "Episodes") as IEnumerable;
                    if (episodes != null)
                        summary += " | Episodes: " + string.Join(", ", episodes.Cast<object>().Select(Summary));
                    var commands = Value(value, "Commands") as IEnumerable;
                    if (commands != null)
                        summary += " | commands: " + string.Join(", ", commands.Cast<object>().Select(c => Value(c, "Text")));
                    return summary;
                }
            }
            return type.Name;
        }

        private static IEnumerable<DependencyObject> Descendants(DependencyObject element)
        {
            var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(element);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(element, i);
                yield return child;
                foreach (var descendant in Descendants(child))
                    yield return descendant;
            }
        }
    }
}
