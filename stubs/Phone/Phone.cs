// The phone stand-in. Xamarin.Forms has no platform that runs here, so this class is the platform: it sets
// Device.PlatformServices and Device.Info (an Android phone), runs the main thread (one thread with a
// SynchronizationContext queue), ticks animations and timers, shows alerts and prompts, sends the app its
// lifecycle calls (start, appearing, sleep, resume) and shows the top page as text: visible texts and
// numbered touch targets. It takes typed touches (tap, hold, slide), answers dialogs and goes back.
// CollectionView items are made from their templates, as a renderer would.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Effects;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Phone
{
    public class Phone
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly Regex OneLine = new Regex(@"\s*\n\s*");
        static readonly FieldInfo TappedField =
            typeof(TapGestureRecognizer).GetField("Tapped", BindingFlags.Instance | BindingFlags.NonPublic);
        static Phone current;

        readonly MainLoop loop = new MainLoop();
        readonly List<object> dialogs = new List<object>();
        readonly Dictionary<CollectionView, ItemViews> itemViews = new Dictionary<CollectionView, ItemViews>();
        List<Target> lastTargets = new List<Target>();
        Application app;
        Page shownTop;

        Phone() { }

        // Starts the platform and the main thread. Calling it again gives the same phone.
        public static Phone Start()
        {
            if (current != null)
                return current;
            // The phone's language is English (US).
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("en-US");
            var phone = new Phone();
            Device.PlatformServices = new PlatformServices(phone.loop);
            Device.Info = new PhoneScreen();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResources());
            MessagingCenter.Subscribe<Page, AlertArguments>(phone, Page.AlertSignalName, (p, a) => phone.Open(a));
            MessagingCenter.Subscribe<Page, PromptArguments>(phone, Page.PromptSignalName, (p, a) => phone.Open(a));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(phone, Page.ActionSheetSignalName, (p, a) => phone.Open(a));
            current = phone;
            return phone;
        }

        void Open(object dialog)
        {
            if (loop.IsMainThread)
                dialogs.Add(dialog);
            else
                loop.Post(_ => dialogs.Add(dialog), null);
        }

        // Runs on the main thread and waits; exceptions are rethrown here.
        public void Invoke(Action a) => loop.Send(_ => a(), null);

        public T Invoke<T>(Func<T> f)
        {
            T result = default;
            loop.Send(_ => result = f(), null);
            return result;
        }

        // Creates the app on the main thread, starts it and shows its main page.
        public void Show(Func<Application> createApp)
        {
            Invoke(() =>
            {
                dialogs.Clear();
                itemViews.Clear();
                lastTargets = new List<Target>();
                shownTop = null;
                app = createApp();
                app.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(Application.MainPage) && s == app && app.MainPage != null)
                    {
                        Attach(app.MainPage);
                        app.MainPage.SendAppearing();
                    }
                };
                Attach(app.MainPage);
                app.SendStart();
                app.MainPage?.SendAppearing();
            });
        }

        void Attach(Page page)
        {
            page.IsPlatformEnabled = true;
            if (page is NavigationPage nav)
            {
                foreach (var p in nav.Navigation.NavigationStack)
                    p.IsPlatformEnabled = true;
                nav.Pushed += (s, e) =>
                {
                    var stack = nav.Navigation.NavigationStack;
                    if (stack.Count > 1)
                        stack[stack.Count - 2].SendDisappearing();
                    Attach(e.Page);
                    e.Page.SendAppearing();
                };
                nav.Popped += (s, e) =>
                {
                    e.Page.SendDisappearing();
                    nav.CurrentPage?.SendAppearing();
                };
                nav.PoppedToRoot += (s, e) => nav.CurrentPage?.SendAppearing();
            }
        }

        Page TopPage()
        {
            Page page = app?.MainPage;
            if (page == null)
                return null;
            var modals = page.Navigation.ModalStack;
            var top = Inner(modals.Count == 0 ? page : modals[modals.Count - 1]);
            if (top != shownTop)
            {
                // Modal pages come and go without events: the phone notices them here.
                if (!top.IsPlatformEnabled)
                    Attach(top);
                shownTop?.SendDisappearing();
                top.SendAppearing();
                shownTop = top;
            }
            return top;
        }

        static Page Inner(Page page)
        {
            while (page is IPageContainer<Page> container && container.CurrentPage != null)
                page = container.CurrentPage;
            return page;
        }

        // The text of what the user sees: the open dialog, then the top page.
        public string Screen() => Invoke(() =>
        {
            var sb = new StringBuilder();
            if (dialogs.Count > 0)
                sb.AppendLine(DialogText(dialogs[0]));
            var targets = new List<Target>();
            var page = TopPage();
            sb.AppendLine($"=== {(page == null ? "(no app)" : page.GetType().Name)} ===");
            if (page != null)
            {
                var lines = new List<object>();
                Walk(page, null, true, lines);
                foreach (var line in lines)
                {
                    if (line is Target t)
                    {
                        targets.Add(t);
                        sb.Append('[').Append(targets.Count).Append("] ").Append(t.Label);
                        if (t.Texts.Count > 0)
                            sb.Append(": ").Append(string.Join(" | ", t.Texts));
                        sb.AppendLine();
                    }
                    else
                    {
                        sb.AppendLine((string)line);
                    }
                }
            }
            sb.Append("=== end ===");
            lastTargets = targets;
            return sb.ToString();
        });

        static string DialogText(object dialog)
        {
            static string Button(string text) => string.IsNullOrEmpty(text) ? "" : $" [{text}]";
            switch (dialog)
            {
                case AlertArguments a:
                    return $"ALERT {a.Title}: {a.Message}{Button(a.Accept)}{Button(a.Cancel)}";
                case PromptArguments p:
                    return $"PROMPT {p.Title}: {p.Message}{Button(p.Accept)}{Button(p.Cancel)}";
                case ActionSheetArguments s:
                    return $"SHEET {s.Title}:{string.Concat(s.Buttons.Select(Button))}{Button(s.Destruction)}{Button(s.Cancel)}";
                default:
                    return "";
            }
        }

        // Walks the visual tree in order. Texts go to the innermost target around them, or get a line of their own.
        void Walk(Element e, Target owner, bool usable, List<object> lines)
        {
            if (e is VisualElement ve)
            {
                if (!ve.IsVisible)
                    return;
                usable = usable && ve.IsEnabled;
            }
            var touchable = usable && !(e is VisualElement v && v.InputTransparent);
            if (touchable && IsTarget(e))
            {
                owner = new Target(e, LabelOf(e));
                lines.Add(owner);
            }
            foreach (var text in TextsOf(e))
            {
                if (owner != null)
                    owner.Texts.Add(text);
                else
                    lines.Add(text);
            }
            if (e is Layout layout && layout.InputTransparent && layout.CascadeInputTransparent)
                usable = false;
            IEnumerable<Element> children;
            if (e is CollectionView cv)
                children = ItemsOf(cv);
            else if (e is RadioButton rb)
                children = rb.Content is View content ? new[] { content } : Array.Empty<Element>();
            else
                children = ((IElementController)e).LogicalChildren;
            foreach (var child in children.ToList())
                Walk(child, owner, usable, lines);
        }

        static bool IsTarget(Element e) =>
            e is Button || e is Switch || e is RadioButton || e is Slider
            || (e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
            || TouchEffect.GetCommand(e) != null || TouchEffect.GetLongPressCommand(e) != null;

        static string LabelOf(Element e)
        {
            if (!string.IsNullOrEmpty(e.StyleId))
                return e.StyleId;
            if (e is View v)
            {
                foreach (var tap in v.GestureRecognizers.OfType<TapGestureRecognizer>())
                {
                    if (TappedField?.GetValue(tap) is EventHandler handler)
                        return handler.GetInvocationList()[0].Method.Name;
                }
            }
            return e.GetType().Name;
        }

        static IEnumerable<string> TextsOf(Element e)
        {
            string text = null;
            switch (e)
            {
                case Label label:
                    text = Transform(label.Text ?? label.FormattedText?.ToString(), label.TextTransform);
                    break;
                case Button button:
                    text = Transform(button.Text, button.TextTransform);
                    break;
                case Switch sw:
                    text = sw.IsToggled ? "on" : "off";
                    break;
                case RadioButton rb:
                    text = (rb.IsChecked ? "(o) " : "( ) ") + (rb.Content as string ?? "");
                    break;
                case Slider slider:
                    text = $"{Number(slider.Value)} ({Number(slider.Minimum)}..{Number(slider.Maximum)})";
                    break;
                case WebView web:
                    text = "web " + (web.Source is UrlWebViewSource url ? url.Url : "(html)");
                    break;
                case ActivityIndicator busy when busy.IsRunning:
                    text = "(busy)";
                    break;
                case MediaElement video:
                    text = $"video {Time(video.Position)}/{Time(video.Duration)}";
                    break;
            }
            if (!string.IsNullOrWhiteSpace(text))
                yield return OneLine.Replace(text.Trim(), " ");
        }

        static string Transform(string text, TextTransform transform) =>
            text == null ? null
            : transform == TextTransform.Uppercase ? text.ToUpperInvariant()
            : transform == TextTransform.Lowercase ? text.ToLowerInvariant()
            : text;

        static string Number(double value) => value.ToString("0.##", Inv);

        static string Time(TimeSpan? time) => time == null ? "?" : time.Value.ToString(@"m\:ss", Inv);

        // The item views of a CollectionView, made from its templates and kept until its items change.
        IEnumerable<Element> ItemsOf(CollectionView cv)
        {
            if (!itemViews.TryGetValue(cv, out var items))
            {
                items = new ItemViews();
                itemViews[cv] = items;
                cv.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(CollectionView.ItemsSource) || e.PropertyName == nameof(CollectionView.ItemTemplate)
                        || e.PropertyName == nameof(CollectionView.GroupHeaderTemplate) || e.PropertyName == nameof(CollectionView.IsGrouped))
                        items.Dirty = true;
                };
            }
            if (items.Dirty)
                items.Build(cv);
            return items.Views;
        }

        // Runs one command, lets things settle (~400 ms) and returns the screen.
        public string Do(string command)
        {
            command = command.Trim();
            var parts = command.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            var verb = parts.Length == 0 ? "" : parts[0].ToLowerInvariant();
            string error = null;
            if (verb == "quit")
            {
                Console.Out.Flush();
                Environment.Exit(0);
            }
            else if (verb == "wait")
            {
                if (parts.Length == 2 && double.TryParse(parts[1], NumberStyles.Float, Inv, out var seconds) && seconds >= 0)
                    Thread.Sleep(TimeSpan.FromSeconds(seconds));
                else
                    error = command;
            }
            else
            {
                error = Invoke(() => Run(command));
                if (error == null)
                    Thread.Sleep(400);
            }
            var screen = Screen();
            return error == null ? screen : $"? {error}{Environment.NewLine}{screen}";
        }

        // Runs on the main thread; returns null when done, else what went wrong.
        string Run(string command)
        {
            var space = command.IndexOf(' ');
            var verb = (space < 0 ? command : command.Substring(0, space)).ToLowerInvariant();
            var rest = space < 0 ? "" : command.Substring(space + 1).Trim();
            try
            {
                if (dialogs.Count > 0 && (verb == "tap" || verb == "hold" || verb == "slide"))
                    return $"{command}: a dialog is open";
                switch (verb)
                {
                    case "tap":
                        return Tap(rest);
                    case "hold":
                        return Hold(rest);
                    case "slide":
                        return Slide(rest);
                    case "answer":
                    case "ok":
                    case "cancel":
                        return Answer(verb, rest);
                    case "back":
                        return Back();
                    case "sleep":
                        app?.SendSleep();
                        return null;
                    case "resume":
                        app?.SendResume();
                        return null;
                    default:
                        return command;
                }
            }
            catch (Exception ex)
            {
                return $"{command}: {ex.GetType().Name}: {ex.Message}";
            }
        }

        string Tap(string name)
        {
            var t = Find(name);
            if (t == null)
                return "tap " + name;
            var e = t.Element;
            // A templated RadioButton's own recognizer only checks it, as the switch below does.
            if (e is View view && !(e is RadioButton))
            {
                foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                    tap.SendTapped(view);
            }
            switch (e)
            {
                case Button button:
                    ((IButtonController)button).SendClicked();
                    break;
                case Switch sw:
                    sw.IsToggled = !sw.IsToggled;
                    break;
                case RadioButton rb:
                    rb.IsChecked = true;
                    break;
            }
            var command = TouchEffect.GetCommand(e);
            if (command != null && command.CanExecute(null))
                command.Execute(null);
            return null;
        }

        string Hold(string name)
        {
            var t = Find(name);
            if (t == null)
                return "hold " + name;
            var command = TouchEffect.GetLongPressCommand(t.Element);
            if (command == null)
                return $"hold {name}: no long press there";
            var parameter = TouchEffect.GetLongPressCommandParameter(t.Element);
            if (command.CanExecute(parameter))
                command.Execute(parameter);
            return null;
        }

        string Slide(string rest)
        {
            var space = rest.LastIndexOf(' ');
            if (space < 0 || !double.TryParse(rest.Substring(space + 1), NumberStyles.Float, Inv, out var value))
                return "slide " + rest;
            var t = Find(rest.Substring(0, space).Trim());
            if (!(t?.Element is Slider slider))
                return "slide " + rest;
            var controller = (ISliderController)slider;
            controller.SendDragStarted();
            slider.Value = value;
            controller.SendDragCompleted();
            return null;
        }

        // Android's back key: closes the open dialog (as cancel), else the top modal page, else pops the navigation.
        string Back()
        {
            if (dialogs.Count > 0)
                return Answer("cancel", "");
            var main = app?.MainPage;
            if (main == null)
                return "back: no app";
            if (main.Navigation.ModalStack.Count > 0)
            {
                main.Navigation.PopModalAsync();
                return null;
            }
            return main.SendBackButtonPressed() ? null : "back: nothing to go back to";
        }

        string Answer(string verb, string text)
        {
            if (dialogs.Count == 0)
                return verb + ": no dialog open";
            var dialog = dialogs[0];
            switch (dialog)
            {
                case AlertArguments alert when verb == "ok":
                    alert.SetResult(alert.Accept != null);
                    break;
                case AlertArguments alert when verb == "cancel":
                    alert.SetResult(false);
                    break;
                case PromptArguments prompt when verb == "answer":
                    prompt.SetResult(text);
                    break;
                case PromptArguments prompt when verb == "ok":
                    prompt.SetResult(prompt.InitialValue ?? "");
                    break;
                case PromptArguments prompt when verb == "cancel":
                    prompt.SetResult(null);
                    break;
                case ActionSheetArguments sheet when verb == "answer":
                    sheet.SetResult(text);
                    break;
                case ActionSheetArguments sheet when verb == "cancel":
                    sheet.SetResult(sheet.Cancel);
                    break;
                default:
                    return $"{verb}: not for this dialog";
            }
            dialogs.Remove(dialog);
            return null;
        }

        // A number is a target of the last screen shown; a name or text is looked up on the screen as it is now.
        Target Find(string name)
        {
            if (int.TryParse(name, NumberStyles.None, Inv, out var n))
                return n >= 1 && n <= lastTargets.Count ? lastTargets[n - 1] : null;
            var page = TopPage();
            if (page == null || name.Length == 0)
                return null;
            var lines = new List<object>();
            Walk(page, null, true, lines);
            var targets = lines.OfType<Target>().ToList();
            return targets.FirstOrDefault(t => t.Names().Any(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase)))
                ?? targets.FirstOrDefault(t => t.Names().Any(s => s.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        // Polls the screen until the condition holds or the time is up; returns the last screen.
        public string WaitFor(Func<string, bool> condition, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                var screen = Screen();
                if (condition(screen) || DateTime.UtcNow >= deadline)
                    return screen;
                Thread.Sleep(100);
            }
        }

        // The console phone: prints the screen, then the result of each command line, until quit or end of input.
        public void RunConsole(TextReader input, TextWriter output)
        {
            var echo = input != Console.In || Console.IsInputRedirected;
            Thread.Sleep(400);
            output.WriteLine(Screen());
            output.Flush();
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                if (echo)
                    output.WriteLine("> " + line);
                if (line.Equals("quit", StringComparison.OrdinalIgnoreCase))
                    break;
                output.WriteLine(Do(line));
                output.Flush();
            }
            output.Flush();
        }

        internal static void Report(Exception ex) => Console.Error.WriteLine($"ERROR {ex}");

        sealed class Target
        {
            public readonly Element Element;
            public readonly string Label;
            public readonly List<string> Texts = new List<string>();

            public Target(Element element, string label)
            {
                Element = element;
                Label = label;
            }

            public IEnumerable<string> Names() => new[] { Label }.Concat(Texts);
        }

        sealed class ItemViews
        {
            public volatile bool Dirty = true;
            public List<View> Views = new List<View>();
            readonly List<INotifyCollectionChanged> watched = new List<INotifyCollectionChanged>();

            public void Build(CollectionView cv)
            {
                Dirty = false;
                foreach (var source in watched)
                    source.CollectionChanged -= Changed;
                watched.Clear();
                foreach (var old in Views)
                    old.Parent = null;
                Views = new List<View>();
                Watch(cv.ItemsSource);
                foreach (var item in cv.ItemsSource?.Cast<object>().ToList() ?? new List<object>())
                {
                    if (cv.IsGrouped)
                    {
                        if (cv.GroupHeaderTemplate != null)
                            Add(cv, cv.GroupHeaderTemplate, item);
                        Watch(item as IEnumerable);
                        foreach (var child in (item as IEnumerable)?.Cast<object>().ToList() ?? new List<object>())
                            Add(cv, cv.ItemTemplate, child);
                    }
                    else
                    {
                        Add(cv, cv.ItemTemplate, item);
                    }
                }
            }

            void Watch(IEnumerable source)
            {
                if (source is INotifyCollectionChanged changing)
                {
                    changing.CollectionChanged += Changed;
                    watched.Add(changing);
                }
            }

            void Changed(object sender, NotifyCollectionChangedEventArgs e) => Dirty = true;

            void Add(CollectionView cv, DataTemplate template, object item)
            {
                if (template is DataTemplateSelector selector)
                    template = selector.SelectTemplate(item, cv);
                var view = template?.CreateContent() as View ?? new Label { Text = item?.ToString() };
                view.BindingContext = item;
                view.Parent = cv;
                Views.Add(view);
            }
        }

        // The main thread: one thread running posted work in order.
        sealed class MainLoop : SynchronizationContext
        {
            readonly BlockingCollection<(SendOrPostCallback, object)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
            readonly Thread thread;

            public MainLoop()
            {
                thread = new Thread(Run) { IsBackground = true, Name = "main" };
                thread.Start();
            }

            public bool IsMainThread => Thread.CurrentThread == thread;

            void Run()
            {
                SetSynchronizationContext(this);
                foreach (var (work, state) in queue.GetConsumingEnumerable())
                {
                    try
                    {
                        work(state);
                    }
                    catch (Exception ex)
                    {
                        Report(ex);
                    }
                }
            }

            public override void Post(SendOrPostCallback d, object state) => queue.Add((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread)
                {
                    d(state);
                    return;
                }
                Exception error = null;
                using (var done = new ManualResetEventSlim())
                {
                    Post(_ =>
                    {
                        try { d(state); }
                        catch (Exception ex) { error = ex; }
                        finally { done.Set(); }
                    }, null);
                    done.Wait();
                }
                if (error != null)
                    ExceptionDispatchInfo.Capture(error).Throw();
            }

            public override SynchronizationContext CreateCopy() => this;
        }

        // Animations advance only while this ticks (every 16 ms, on the main thread).
        sealed class PhoneTicker : Ticker
        {
            readonly MainLoop loop;
            Timer timer;
            int pending;

            public PhoneTicker(MainLoop loop) => this.loop = loop;

            protected override void EnableTimer()
            {
                timer ??= new Timer(_ =>
                {
                    if (Interlocked.Exchange(ref pending, 1) == 0)
                        loop.Post(__ => { pending = 0; SendSignals(); }, null);
                }, null, 16, 16);
            }

            protected override void DisableTimer()
            {
                timer?.Dispose();
                timer = null;
            }
        }

        sealed class PlatformServices : IPlatformServices
        {
            readonly MainLoop loop;
            readonly HashSet<Timer> timers = new HashSet<Timer>();

            public PlatformServices(MainLoop loop) => this.loop = loop;

            public bool IsInvokeRequired => !loop.IsMainThread;
            public string RuntimePlatform => Device.Android;
            /// <summary>
            /// The theme is fixed at Light in this stub, while the Android platform reports the
            /// device's own light or dark setting and can change it while the app runs.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public void BeginInvokeOnMainThread(Action action) => loop.Post(_ => action(), null);
            public Ticker CreateTicker() => new PhoneTicker(loop);
            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
            public string GetHash(string input) => GetMD5Hash(input);

            public string GetMD5Hash(string input)
            {
                using (var md5 = MD5.Create())
                    return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
            }

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Small: return 14;
                    case NamedSize.Medium: return 17;
                    case NamedSize.Large: return 22;
                    case NamedSize.Header: return 96;
                    case NamedSize.Title: return 24;
                    case NamedSize.Subtitle: return 16;
                    case NamedSize.Caption: return 12;
                    default: return 14;
                }
            }

            public Color GetNamedColor(string name) => Color.Default;

            /// <summary>
            /// Every stream request fails here with NotSupportedException, so image sources loaded
            /// from a URI never load; the Android platform downloads the URI and returns its
            /// content.
            /// </summary>
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) =>
                Task.FromException<Stream>(new NotSupportedException("The phone stand-in loads nothing from the net."));

            /// <summary>
            /// This stub throws where the Android platform returns the app's isolated storage, so
            /// anything that caches through it fails here.
            /// </summary>
            public IIsolatedStorageFile GetUserStoreForApplication() =>
                throw new NotSupportedException("The phone stand-in has no isolated storage.");

            /// <summary>
            /// Opening a URI only prints "OPEN" and the URI to the console here; the Android
            /// platform starts an activity to show it, and the app keeps its place either way.
            /// </summary>
            public void OpenUriAction(Uri uri) => Console.WriteLine($"OPEN {uri}");

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ => loop.Post(__ =>
                {
                    bool again = false;
                    try { again = callback(); }
                    finally
                    {
                        if (again)
                            timer.Change(interval, Timeout.InfiniteTimeSpan);
                        else
                            lock (timers) { timers.Remove(timer); timer.Dispose(); }
                    }
                }, null));
                lock (timers)
                    timers.Add(timer);
                timer.Change(interval, Timeout.InfiniteTimeSpan);
            }

            public void QuitApplication()
            {
                Console.Out.Flush();
                Environment.Exit(0);
            }

            /// <summary>
            /// Every native view measures as 100 by 20 in this stub, whatever the constraints,
            /// where the Android platform measures the real native control; layouts that depend on
            /// measured sizes come out differently here.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
                new SizeRequest(new Size(100, 20));
        }

        sealed class PhoneScreen : DeviceInfo
        {
            /// <summary>
            /// The screen is fixed here, where the Android platform reads the display it runs on:
            /// 1080 by 2340 pixels at a factor of 2.75 gives about 392.7 by 850.9 scaled units.
            /// </summary>
            public override Size PixelScreenSize => new Size(1080, 2340);
            public override Size ScaledScreenSize => new Size(1080 / ScalingFactor, 2340 / ScalingFactor);
            public override double ScalingFactor => 2.75;
        }

        sealed class SystemResources : ISystemResourcesProvider
        {
            /// <summary>
            /// The system resources are an empty dictionary in this stub, so the Device.Styles keys
            /// resolve to nothing; on Android that dictionary holds the platform's text styles.
            /// </summary>
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }
    }
}
