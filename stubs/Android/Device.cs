// Stand-in for an Android phone: one UI thread with its SynchronizationContext, the app's lifecycle
// calls, the connectivity broadcast, and a text screen that prints the page on show and takes typed
// commands (see the README).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.Content;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Android.StandIn
{
    public static class Device
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static readonly List<(Context context, BroadcastReceiver receiver)> receivers = new List<(Context, BroadcastReceiver)>();
        static readonly List<Page> shown = new List<Page>();
        static readonly object printLock = new object();
        static object openDialog;
        static long lastWork;
        static Android.App.Activity activity;
        static Xamarin.Forms.Platform.Android.NavigationRenderer navigationRenderer;

        public static Thread UiThread { get; private set; }
        public static bool WifiOn { get; private set; } = true;

        class UiContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Device.Post(() => d(state));
            /// <summary>
            /// Runs the callback on the UI thread and waits, but any exception it throws is printed
            /// and not passed back to the caller. This is unlike the base
            /// SynchronizationContext.Send, which lets the exception propagate.
            /// </summary>
            public override void Send(SendOrPostCallback d, object state) => RunOnUi(() => d(state));
        }

        public static void Post(Action action)
        {
            Interlocked.Exchange(ref lastWork, Environment.TickCount64);
            queue.Add(action);
        }

        /// <summary>
        /// Runs the action on the UI thread and waits for it.
        /// </summary>
        public static void RunOnUi(Action action)
        {
            if (Thread.CurrentThread == UiThread)
            {
                action();
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Exception error = null;
                Post(() =>
                {
                    try { action(); } catch (Exception e) { error = e; }
                    done.Set();
                });
                done.Wait();
                if (error != null)
                    Print("exception: " + error.Message);
            }
        }

        public static void Print(string line)
        {
            lock (printLock)
                Console.WriteLine(line);
        }

        /// <summary>
        /// Starts the UI thread, creates the activity as Android does and reads typed commands
        /// until the end of the input.
        /// </summary>
        public static void Launch(Type activityType, System.IO.TextReader input)
        {
            UiThread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new UiContext());
                foreach (Action action in queue.GetConsumingEnumerable())
                {
                    try { action(); }
                    catch (Exception e) { Print("exception: " + e); }
                    Interlocked.Exchange(ref lastWork, Environment.TickCount64);
                }
            }) { IsBackground = true, Name = "UI" };
            UiThread.Start();

            RunOnUi(() =>
            {
                activity = (Android.App.Activity)Activator.CreateInstance(activityType);
                activity.Create();
                activity.Start();
            });
            Settle();
            Show();

            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                Print("> " + line);
                if (line == "quit")
                    break;
                if (line.StartsWith("wait "))
                {
                    Wait(line.Substring(5));
                    continue;
                }
                RunOnUi(() => Command(line));
                Settle();
                Show();
            }
            RunOnUi(() => activity.Destroy());
        }

        public static void LoadApplication(Android.App.Activity owner, Xamarin.Forms.Application application)
        {
            // Only alert and action-sheet requests are hooked up here, and nothing renders the
            // application. This is unlike the Xamarin.Forms Android LoadApplication, which sets up
            // renderers and shows the main page. Here pages are walked from Application.Current
            // whenever the screen is printed.
            MessagingCenter.Subscribe<Page, AlertArguments>(owner, Page.AlertSignalName, (page, args) => OpenDialog(args));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(owner, Page.ActionSheetSignalName, (page, args) => OpenDialog(args));
        }

        public static void RegisterReceiver(Context context, BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (receivers)
                receivers.Add((context, receiver));
            // The intent posted on registration carries only the action, without the extras
            // Android puts on its connectivity broadcast. Receivers registered with any other
            // filter get nothing.
            if (filter.Action == "android.net.conn.CONNECTIVITY_CHANGE")
                Post(() => receiver.OnReceive(context, new Intent(filter.Action)));
        }

        public static void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (receivers)
                receivers.RemoveAll(r => r.receiver == receiver);
        }

        /// <summary>
        /// Waits until the UI thread has had nothing to do for a moment.
        /// </summary>
        static void Settle()
        {
            DateTime end = DateTime.UtcNow.AddSeconds(5);
            while (DateTime.UtcNow < end && (queue.Count > 0 || Environment.TickCount64 - Interlocked.Read(ref lastWork) < 300))
                Thread.Sleep(50);
        }

        static void Wait(string text)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < end)
            {
                string screen = null;
                RunOnUi(() => screen = string.Join("\n", Render()));
                if (screen.Contains(text))
                {
                    Print(screen);
                    return;
                }
                Thread.Sleep(100);
            }
            Print("wait: '" + text + "' did not show");
            Show();
        }

        static void Show()
        {
            RunOnUi(() => Print(string.Join("\n", Render())));
        }

        static void OpenDialog(object dialog)
        {
            openDialog = dialog;
            Print(DescribeDialog(dialog));
        }

        static string DescribeDialog(object dialog)
        {
            if (dialog is AlertArguments alert)
                return string.Format("alert: {0} / {1}{2}{3}", OneLine(alert.Title), OneLine(alert.Message),
                    alert.Accept == null ? "" : " [" + alert.Accept + "]", alert.Cancel == null ? "" : " [" + alert.Cancel + "]");
            var sheet = (ActionSheetArguments)dialog;
            return string.Format("action sheet: {0} {1} [{2}]", OneLine(sheet.Title),
                string.Join(" ", sheet.Buttons.Select(b => "[" + b + "]")), sheet.Cancel);
        }

        // ---- what is on show ----

        /// <summary>
        /// The pages on show, from the main page down to the one in front; each container passes
        /// on to its current page.
        /// </summary>
        static List<Page> Chain()
        {
            var chain = new List<Page>();
            Page page = Xamarin.Forms.Application.Current?.MainPage;
            while (page != null)
            {
                chain.Add(page);
                if (page is MasterDetailPage md)
                    page = md.IsPresented ? md.Master : md.Detail;
                else if (page is NavigationPage nav)
                    page = nav.CurrentPage;
                else if (page is CarouselPage carousel)
                    page = carousel.CurrentPage;
                else
                    page = null;
            }
            return chain;
        }

        /// <summary>
        /// Enables the pages on show, hands a navigation page to the renderer registered for it and
        /// sends appearing and disappearing as pages come and go.
        /// </summary>
        static List<Page> SyncShown()
        {
            List<Page> chain = Chain();
            foreach (Page gone in shown.Where(p => !chain.Contains(p)).Reverse().ToList())
                gone.SendDisappearing();
            foreach (Page page in chain)
            {
                page.IsPlatformEnabled = true;
                if (page is NavigationPage nav && (navigationRenderer == null || navigationRenderer.Element != nav))
                {
                    if (navigationRenderer == null)
                        navigationRenderer = Registrar.Registered.GetHandler<Xamarin.Forms.Platform.Android.NavigationRenderer>(typeof(NavigationPage))
                            ?? new Xamarin.Forms.Platform.Android.NavigationRenderer();
                    navigationRenderer.SetElement(nav);
                }
                if (!shown.Contains(page))
                    page.SendAppearing();
            }
            shown.Clear();
            shown.AddRange(chain);
            return chain;
        }

        class Shown
        {
            public string Text;
            public object Target;
        }

        static List<Shown> items;
        static int entryCount;

        static List<string> Render()
        {
            List<Page> chain = SyncShown();
            items = new List<Shown>();
            entryCount = 0;
            var lines = new List<string> { string.Format("---- screen {0}, action-bar icon {1}",
                activity.Window.Flags.HasFlag(Android.Views.WindowManagerFlags.KeepScreenOn) ? "kept on" : "may turn off",
                activity.ActionBar.Icon is Android.Graphics.Drawables.ColorDrawable icon && icon.Color.A == 0 ? "cleared" : "shown") };
            if (chain.Count == 0)
                return lines;
            Page front = chain[chain.Count - 1];
            var titled = chain.LastOrDefault(p => !string.IsNullOrEmpty(p.Title) && !(p is NavigationPage) && !(p is MasterDetailPage)) ?? front;
            lines.Add("title: " + titled.Title);
            var toolbar = chain.SelectMany(p => p.ToolbarItems).Distinct().ToList();
            if (toolbar.Count > 0)
            {
                lines.Add("toolbar: " + string.Join(" | ", toolbar.Select(t => t.Text ?? File(t.IconImageSource))));
                foreach (ToolbarItem t in toolbar)
                    items.Add(new Shown { Text = (t.Text ?? "") + " " + File(t.IconImageSource), Target = t });
            }
            CarouselPage carousel = chain.OfType<CarouselPage>().LastOrDefault();
            if (carousel != null)
                lines.Add(string.Format("carousel: page {0} of {1}", carousel.Children.IndexOf(carousel.CurrentPage) + 1, carousel.Children.Count));
            if (front is ContentPage content && content.Content != null)
                RenderView(content.Content, front.BackgroundColor, lines);
            if (openDialog != null)
                lines.Add(DescribeDialog(openDialog));
            return lines;
        }

        static string File(ImageSource source) => (source as FileImageSource)?.File ?? "";

        static string ColorName(Color color)
        {
            foreach (FieldInfo f in typeof(Color).GetFields(BindingFlags.Public | BindingFlags.Static))
                if (f.FieldType == typeof(Color) && f.Name != "Default" && f.Name != "Accent" && ((Color)f.GetValue(null)).Equals(color))
                    return f.Name;
            return color.ToHex();
        }

        static bool Visible(Color text, Color background) => text.IsDefault || background.IsDefault || !text.Equals(background);

        static void RenderView(View view, Color background, List<string> lines)
        {
            if (!view.IsVisible)
                return;
            if (!view.BackgroundColor.IsDefault && view.BackgroundColor.A > 0)
                background = view.BackgroundColor;
            switch (view)
            {
                case Label label:
                    if (!string.IsNullOrEmpty(label.Text) && Visible(label.TextColor, background))
                        lines.Add("label: " + OneLine(label.Text));
                    break;
                case Entry entry:
                    entryCount++;
                    lines.Add(string.Format("entry {0}: {1}{2}", entryCount, entry.IsPassword ? new string('*', (entry.Text ?? "").Length) : entry.Text,
                        string.IsNullOrEmpty(entry.Placeholder) ? "" : " (" + entry.Placeholder + ")"));
                    items.Add(new Shown { Text = "entry " + entryCount, Target = entry });
                    break;
                case SearchBar bar:
                    entryCount++;
                    lines.Add(string.Format("search {0}: {1} ({2})", entryCount, bar.Text, bar.Placeholder));
                    items.Add(new Shown { Text = "entry " + entryCount, Target = bar });
                    break;
                case Button button:
                    string text = OneLine(button.Text) + (button.Image != null ? " (" + button.Image.File + ")" : "");
                    lines.Add("button: " + text + (button.BackgroundColor.IsDefault ? "" : " [" + ColorName(button.BackgroundColor) + "]")
                        + (button.IsEnabled ? "" : " (disabled)"));
                    items.Add(new Shown { Text = text, Target = button });
                    break;
                case Image image:
                    lines.Add("image: " + File(image.Source));
                    break;
                case Picker picker:
                    lines.Add(string.Format("picker: {0}: {1}", picker.Title,
                        string.Join(" | ", picker.Items.Select((t, i) => i == picker.SelectedIndex ? "(" + t + ")" : t))));
                    items.Add(new Shown { Text = string.Join(" ", picker.Items), Target = picker });
                    break;
                case ActivityIndicator busy:
                    if (busy.IsRunning)
                        lines.Add("busy");
                    break;
                case ListView list:
                    RenderList(list, background, lines);
                    break;
                case ScrollView scroll:
                    if (scroll.Content != null)
                        RenderView(scroll.Content, background, lines);
                    break;
                case ContentView contentView:
                    if (contentView.Content != null)
                        RenderView(contentView.Content, background, lines);
                    break;
                case Layout<View> layout:
                    foreach (View child in layout.Children.ToList())
                        RenderView(child, background, lines);
                    break;
            }
        }

        static void RenderList(ListView list, Color background, List<string> lines)
        {
            var cells = list.TemplatedItems.ToList();
            for (int i = 0; i < cells.Count; i++)
            {
                var parts = new List<string>();
                var labels = new List<Label>();
                if (cells[i] is ViewCell cell && cell.View != null)
                    Collect(cell.View, parts, labels);
                else if (cells[i] is TextCell textCell)
                    parts.Add(textCell.Text);
                string row = string.Join(" | ", parts);
                if (labels.Count == 1 && !labels[0].TextColor.IsDefault)
                    row += " {" + ColorName(labels[0].TextColor) + "}";
                lines.Add("row: " + row);
                int index = i;
                items.Add(new Shown { Text = row, Target = (Action)(() => list.NotifyRowTapped(index, cells[index])) });
            }
        }

        static void Collect(View view, List<string> parts, List<Label> labels)
        {
            if (!view.IsVisible)
                return;
            if (view is Label label && !string.IsNullOrEmpty(label.Text))
            {
                parts.Add(OneLine(label.Text));
                labels.Add(label);
            }
            else if (view is Image image && File(image.Source).Length > 0)
                parts.Add("[" + File(image.Source) + "]");
            else if (view is Layout<View> layout)
                foreach (View child in layout.Children)
                    Collect(child, parts, labels);
        }

        static string OneLine(string text) => (text ?? "").Replace("\n", " / ");

        // ---- typed commands ----

        static void Command(string line)
        {
            string[] words = line.Split(' ', 2);
            string arg = words.Length > 1 ? words[1] : "";
            Render();
            switch (words[0])
            {
                case "show":
                    break;
                case "tap":
                    Tap(arg);
                    break;
                case "type":
                    string[] typed = arg.Split(' ', 2);
                    object field = items.FirstOrDefault(i => i.Text == "entry " + typed[0])?.Target;
                    string value = typed.Length > 1 ? typed[1] : "";
                    if (field is Entry entry)
                        entry.Text = value;
                    else if (field is SearchBar bar)
                        bar.Text = value;
                    else
                        Print("type: no entry " + typed[0]);
                    break;
                case "search":
                    var searchBar = items.Select(i => i.Target).OfType<SearchBar>().FirstOrDefault();
                    if (searchBar != null)
                        ((ISearchBarController)searchBar).OnSearchButtonPressed();
                    break;
                case "pick":
                    foreach (Picker picker in items.Select(i => i.Target).OfType<Picker>())
                    {
                        int index = picker.Items.ToList().FindIndex(t => t.Contains(arg, StringComparison.OrdinalIgnoreCase));
                        if (index >= 0)
                        {
                            picker.SelectedIndex = index;
                            return;
                        }
                    }
                    Print("pick: no item " + arg);
                    break;
                case "answer":
                    Answer(arg);
                    break;
                case "menu":
                    if (Xamarin.Forms.Application.Current.MainPage is MasterDetailPage md)
                        md.IsPresented = true;
                    break;
                case "swipe":
                    CarouselPage carousel = Chain().OfType<CarouselPage>().LastOrDefault();
                    if (carousel != null && int.TryParse(arg, out int number) && number >= 1 && number <= carousel.Children.Count)
                        carousel.CurrentPage = carousel.Children[number - 1];
                    break;
                case "back":
                    Xamarin.Forms.Application.Current.MainPage?.SendBackButtonPressed();
                    break;
                case "sleep":
                    Xamarin.Forms.Application.Current.SendSleep();
                    break;
                case "resume":
                    Xamarin.Forms.Application.Current.SendResume();
                    break;
                case "wifi":
                    WifiOn = arg == "on";
                    List<(Context context, BroadcastReceiver receiver)> registered;
                    lock (receivers)
                        registered = receivers.ToList();
                    foreach (var r in registered)
                        Post(() => r.receiver.OnReceive(r.context, new Intent("android.net.conn.CONNECTIVITY_CHANGE")));
                    break;
                default:
                    Print("unknown command: " + words[0]);
                    break;
            }
        }

        static void Tap(string text)
        {
            Shown item = items.FirstOrDefault(i => !(i.Target is Entry || i.Target is SearchBar || i.Target is Picker)
                && i.Text.Contains(text, StringComparison.OrdinalIgnoreCase));
            switch (item?.Target)
            {
                case ToolbarItem toolbarItem:
                    ((IMenuItemController)toolbarItem).Activate();
                    break;
                case Button button:
                    if (button.IsEnabled)
                        ((IButtonController)button).SendClicked();
                    break;
                case Action row:
                    row();
                    break;
                default:
                    Print("tap: nothing shows " + text);
                    break;
            }
        }

        static void Answer(string text)
        {
            object dialog = openDialog;
            openDialog = null;
            if (dialog is AlertArguments alert)
                alert.SetResult(text == alert.Accept);
            else if (dialog is ActionSheetArguments sheet)
            {
                var buttons = sheet.Buttons.Append(sheet.Cancel).Where(b => b != null).ToList();
                sheet.SetResult(buttons.FirstOrDefault(b => b == text) ?? buttons.FirstOrDefault(b => b.Contains(text, StringComparison.OrdinalIgnoreCase)) ?? text);
            }
            else
                Print("answer: no alert is open");
        }
    }
}
