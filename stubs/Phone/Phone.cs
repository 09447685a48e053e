// Stand-in for the phone and the app's Android head: runs `new App()` headless on Xamarin.Forms,
// presents its pages as the platform would (root, navigation, Shell, modals, popups, alerts and
// the date dialog), prints the screen as numbered lines and takes taps and typing on them.
// Device stand-ins (storage, GPS, camera, fingerprint, share, mail, dialer, browser, speaker) are
// driven from here; what the app hands to a device is printed with the next screen.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GoogleVisionBarCodeScanner;
using IxviNor;
using IxviNor.Views;
using Newtonsoft.Json;
using Push;
using Rg.Plugins.Popup.Services;
using Syncfusion.SfPdfViewer.XForms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using ZXing.Net.Mobile.Forms;
using Switch = Xamarin.Forms.Switch;

namespace Phone
{
    public class PhoneSettings
    {
        public string PackageName { get; set; }
        public string AppName { get; set; }
        public string Version { get; set; }
        public string Culture { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public bool FingerprintEnrolled { get; set; }
        public Dictionary<string, PermissionStatus> Permissions { get; set; } = new Dictionary<string, PermissionStatus>();

        public static PhoneSettings Load(string file) =>
            JsonConvert.DeserializeObject<PhoneSettings>(File.ReadAllText(file ?? Path.Combine(AppContext.BaseDirectory, "phone.json")));
    }

    public sealed class Phone : IDisposable
    {
        static UiThread ui;
        static Phone current;

        readonly List<string> log = new List<string>();
        readonly List<Dialog> dialogs = new List<Dialog>();
        readonly List<Action> targets = new List<Action>();
        readonly ConditionalWeakTable<object, View> realized = new ConditionalWeakTable<object, View>();
        readonly ConditionalWeakTable<DatePicker, object> hooked = new ConditionalWeakTable<DatePicker, object>();
        readonly object subscriber = new object();
        readonly RootNavigation root = new RootNavigation();
        Page shownRoot, shownLeaf;
        Timer render;

        public PhoneSettings Settings { get; }
        public string DataFolder { get; }
        public App App { get; private set; }

        class Dialog
        {
            public string Text;
            public string[] Buttons;
            public Action<int> Answer;
            public DatePicker Picker;
        }

        Phone(string dataFolder, PhoneSettings settings)
        {
            DataFolder = Path.GetFullPath(dataFolder);
            Settings = settings;
        }

        /// <summary>Switches the phone on with its data folder (a fresh folder is a fresh phone) and starts the app.</summary>
        public static Phone Start(string dataFolder, PhoneSettings settings = null)
        {
            settings ??= PhoneSettings.Load(null);
            current?.Dispose();
            var phone = current = new Phone(dataFolder, settings);
            Directory.CreateDirectory(phone.DataFolder);
            FileSystem.AppDataDirectory = phone.DataFolder;
            AppInfo.PackageName = settings.PackageName;
            AppInfo.Name = settings.AppName;
            VersionTracking.CurrentVersion = settings.Version;
            Geolocation.Position = new Location(settings.Latitude, settings.Longitude);
            // Any permission missing from the settings is answered Granted at once, whereas on a
            // device Xamarin.Essentials may ask the user or get Denied.
            Permissions.Answer = name => settings.Permissions.TryGetValue(name, out var answer) ? answer : PermissionStatus.Granted;
            FingerprintSensor.Enrolled = settings.FingerprintEnrolled;
            FingerprintSensor.Listening = false;
            OneSignalSDK.Xamarin.OneSignal.Default = new OneSignalSDK.Xamarin.OneSignal();
            var culture = new CultureInfo(settings.Culture);
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = culture;
            if (ui == null)
            {
                // Enough pool threads from the start, so the app's timers and requests are not
                // held up while the pool grows.
                ThreadPool.SetMinThreads(16, 16);
                ui = new UiThread();
                ui.Crashed += e => current?.Log("app exception: " + e);
                Device.PlatformServices = new PlatformServices(ui, url => Devices.Use("browser", url));
                Device.Info = new PhoneDeviceInfo();
                Device.SetIdiom(TargetIdiom.Phone);
                DependencyService.Register<ISystemResourcesProvider, SystemResources>();
                DependencyService.Register<ISave, SaveAndroid>();
                DependencyService.Register<IBiometricAuthenticateService, FingerprintSensor>();
                DiagnosticListener.AllListeners.Subscribe(new HttpWatch());
                Devices.Used += (device, what) => current?.Log(device + ": " + what);
            }
            ui.Invoke(() =>
            {
                CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = culture;
                while (PopupNavigation.Instance.PopupStack.Count > 0)
                    PopupNavigation.Instance.PopAsync();
                MessagingCenter.Subscribe<Page, AlertArguments>(phone.subscriber, Page.AlertSignalName, (page, args) =>
                {
                    if (!phone.Mine(page))
                        return;
                    phone.dialogs.Add(new Dialog
                    {
                        Text = "ALERT " + args.Title + (string.IsNullOrEmpty(args.Message) ? "" : "\n  " + args.Message),
                        Buttons = new[] { args.Cancel, args.Accept }.Where(b => b != null).ToArray(),
                        Answer = i => args.SetResult(args.Accept != null && i == (args.Cancel == null ? 0 : 1)),
                    });
                });
                MessagingCenter.Subscribe<Page, ActionSheetArguments>(phone.subscriber, Page.ActionSheetSignalName, (page, args) =>
                {
                    if (!phone.Mine(page))
                        return;
                    var buttons = new[] { args.Cancel, args.Destruction }.Concat(args.Buttons ?? new string[0]).Where(b => b != null).ToArray();
                    phone.dialogs.Add(new Dialog { Text = "CHOOSE " + args.Title, Buttons = buttons, Answer = i => args.SetResult(buttons[i]) });
                });
                phone.App = new App();
            });
            phone.render = new Timer(_ => ui.PostRender(phone.Sync), null, 0, 50);
            phone.WaitIdle();
            return phone;
        }

        public void Dispose()
        {
            render?.Dispose();
            ui.Invoke(() =>
            {
                MessagingCenter.Unsubscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName);
                MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName);
            });
            if (current == this)
                current = null;
        }

        /// <summary>False for a page of an app this phone ran before (a test's earlier phone).</summary>
        bool Mine(Element page)
        {
            while (page.Parent != null)
                page = page.Parent;
            return !(page is Application) || page == Application.Current;
        }

        void Log(string line)
        {
            lock (log)
                log.Add(line);
        }

        /// <summary>What the app handed to the phone's devices so far (share sheet, mail, dialer, browser, ...).</summary>
        public IReadOnlyList<string> DeviceLog
        {
            get { lock (log) return log.ToList(); }
        }

        // ---- presenting pages, as the platform does ----

        void Sync()
        {
            if (App == null)
                return;
            var mainPage = App.MainPage;
            if (mainPage != shownRoot)
            {
                root.Clear();
                shownRoot?.SendDisappearing();
                shownRoot = mainPage;
                if (mainPage != null)
                {
                    RootNavigation.Attach(mainPage, root);
                    mainPage.IsPlatformEnabled = true;
                    mainPage.SendAppearing();
                }
            }
            var leaf = Leaf();
            if (leaf != null)
            {
                foreach (var page in Presented())
                    page.IsPlatformEnabled = true;
                if (leaf != shownLeaf)
                {
                    shownLeaf?.SendDisappearing();
                    shownLeaf = leaf;
                    leaf.SendAppearing();
                }
            }
            foreach (var popup in PopupNavigation.Instance.PopupStack)
                popup.IsPlatformEnabled = true;
            if (leaf != null)
                HookDatePickers(leaf);
            foreach (var popup in PopupNavigation.Instance.PopupStack)
                HookDatePickers(popup);
        }

        IEnumerable<Page> Presented()
        {
            Page page = root.ModalStack.LastOrDefault() ?? App.MainPage;
            while (page != null)
            {
                yield return page;
                if (page is Shell shell)
                {
                    // Shell makes a ShellContent's page only when the platform asks for it.
                    if (shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
                        content.GetOrCreateContent();
                    page = shell.Navigation.ModalStack.LastOrDefault() ?? shell.CurrentPage;
                }
                else if (page is NavigationPage navigation)
                    page = navigation.CurrentPage;
                else
                    page = null;
            }
        }

        Page Leaf() => Presented().LastOrDefault();

        void HookDatePickers(Element element)
        {
            foreach (var picker in Descendants(element).OfType<DatePicker>())
            {
                if (hooked.TryGetValue(picker, out _))
                    continue;
                hooked.Add(picker, null);
                var dialogPicker = picker;
                picker.FocusChangeRequested += (sender, args) =>
                {
                    if (!args.Focus)
                        return;
                    args.Result = true;
                    SetFocused(dialogPicker, true);
                    // Unlike Android's date dialog with its calendar and OK button, this one
                    // offers only Cancel, which just drops focus. A date is set only by the date
                    // command.
                    dialogs.Add(new Dialog { Text = $"DATE DIALOG {dialogPicker.Date:yyyy-MM-dd} (from {dialogPicker.MinimumDate:yyyy-MM-dd}); answer with: date yyyy-mm-dd", Buttons = new[] { "Cancel" }, Picker = dialogPicker, Answer = _ => SetFocused(dialogPicker, false) });
                };
            }
        }

        static void SetFocused(VisualElement element, bool focused)
        {
            var key = (BindablePropertyKey)typeof(VisualElement).GetField("IsFocusedPropertyKey", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            ((IVisualElementController)element).SetValueFromRenderer(key, focused);
        }

        IEnumerable<Element> Descendants(Element element)
        {
            yield return element;
            foreach (var child in Children(element))
                foreach (var d in Descendants(child))
                    yield return d;
        }

        IEnumerable<Element> Children(Element element)
        {
            switch (element)
            {
                case ContentPage page: return new[] { page.Content }.Where(c => c != null);
                case ScrollView scroll: return new[] { scroll.Content }.Where(c => c != null);
                case SwipeView swipe: return new[] { swipe.Content }.Where(c => c != null);
                case ContentView view: return new[] { view.Content }.Where(c => c != null);
                case Layout<View> layout: return layout.Children;
                case CollectionView collection: return Items(collection).Select(i => i.view);
                default: return new Element[0];
            }
        }

        IEnumerable<(object item, View view)> Items(ItemsView collection)
        {
            if (collection.ItemsSource == null || collection.ItemTemplate == null)
                yield break;
            foreach (var item in collection.ItemsSource)
            {
                // Every item gets a view as soon as it is listed and keeps it while the item
                // object lives. On Android, CollectionView makes views only for rows on screen and
                // recycles them.
                if (!realized.TryGetValue(item, out var view))
                {
                    var template = collection.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, collection) : collection.ItemTemplate;
                    view = (View)template.CreateContent();
                    view.BindingContext = item;
                    view.Parent = collection;
                    realized.Add(item, view);
                }
                yield return (item, view);
            }
        }

        // ---- the screen ----

        /// <summary>The screen as a resident sees it now, as numbered lines.</summary>
        public string Screen => ui.Invoke(() => Render(true));

        string Render(bool showLog)
        {
            Sync();
            targets.Clear();
            Typing.Clear();
            Picking.Clear();
            var screen = new StringBuilder();
            foreach (var line in showLog ? TakeLog() : new List<string>())
                screen.AppendLine("  (phone) " + line);
            if (FingerprintSensor.Listening)
                screen.AppendLine("  (phone) fingerprint sensor: waiting for a finger");
            // As on Android, the newest dialog is on top.
            var dialog = dialogs.LastOrDefault();
            if (dialog != null)
            {
                screen.AppendLine("== " + dialog.Text);
                for (int i = 0; i < dialog.Buttons.Length; i++)
                {
                    int answer = i;
                    Target(screen, "button " + dialog.Buttons[i], () =>
                    {
                        dialogs.Remove(dialog);
                        dialog.Answer(answer);
                    });
                }
                return screen.ToString();
            }
            var popup = PopupNavigation.Instance.PopupStack.LastOrDefault();
            if (popup != null)
            {
                screen.AppendLine("== popup " + popup.GetType().Name);
                Write(screen, popup, popup, 1);
                return screen.ToString();
            }
            if (App.MainPage is Shell shell && shell.FlyoutIsPresented)
            {
                screen.AppendLine("== side menu");
                var controller = (IShellController)shell;
                foreach (var group in controller.GenerateFlyoutGrouping())
                    foreach (var entry in group)
                    {
                        var item = entry;
                        var title = item is BaseShellItem shellItem ? shellItem.Title : ((MenuItem)item).Text;
                        Target(screen, "menu " + title, () =>
                        {
                            shell.FlyoutIsPresented = false;
                            if (item is MenuItem menuItem)
                                ((IMenuItemController)menuItem).Activate();
                            else
                                controller.OnFlyoutItemSelected(item);
                        });
                    }
                return screen.ToString();
            }
            var leaf = Leaf();
            if (leaf == null)
                return screen.AppendLine("== (no page)").ToString();
            screen.AppendLine("== " + leaf.GetType().Name + (string.IsNullOrEmpty(leaf.Title) ? "" : " " + leaf.Title));
            Write(screen, leaf, leaf, 1);
            return screen.ToString();
        }

        List<string> TakeLog()
        {
            lock (log)
            {
                var lines = log.Skip(shownLog).ToList();
                shownLog = log.Count;
                return lines;
            }
        }

        int shownLog;

        void Target(StringBuilder screen, string text, Action tap, int depth = 1)
        {
            targets.Add(tap);
            screen.AppendLine($"{new string(' ', depth * 2)}[{targets.Count}] {text}");
        }

        static void Line(StringBuilder screen, string text, int depth) => screen.AppendLine(new string(' ', depth * 2) + text);

        void Write(StringBuilder screen, Element element, Element owner, int depth)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            if (element != owner && element.GetType().Assembly == typeof(App).Assembly && element is ContentView)
                owner = element;
            var name = NameOf(element, owner);
            var tap = (element as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
            switch (element)
            {
                case Label label:
                    var text = label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;
                    if (tap != null)
                        Target(screen, "label " + text, () => tap.SendTapped(label), depth);
                    else if (!string.IsNullOrEmpty(text))
                        Line(screen, text, depth);
                    if (label.FormattedText != null)
                        foreach (var span in label.FormattedText.Spans)
                            foreach (var spanTap in span.GestureRecognizers.OfType<TapGestureRecognizer>())
                                Target(screen, "link " + span.Text, () => spanTap.SendTapped(label), depth + 1);
                    return;
                case Entry entry:
                    Target(screen, $"entry{Named(name)}: {Shown(entry.Text, entry.IsPassword)} ({entry.Placeholder})", () => { }, depth);
                    // Typing replaces the whole text in one assignment. So TextChanged fires once
                    // rather than once per key as on a device, and Completed is not raised.
                    Typing[targets.Count] = t => entry.Text = t;
                    return;
                case Editor editor:
                    Target(screen, $"editor{Named(name)}: {editor.Text} ({editor.Placeholder})", () => { }, depth);
                    Typing[targets.Count] = t => editor.Text = t;
                    return;
                case SearchBar search:
                    // Tapping the search bar here raises SearchButtonPressed directly. On a device
                    // a tap only focuses the bar, and the keyboard's search key raises the event.
                    Target(screen, $"search: {search.Text} ({search.Placeholder})", () => search.OnSearchButtonPressed(), depth);
                    Typing[targets.Count] = t => search.Text = t;
                    return;
                case Button button:
                    Target(screen, $"button{Named(name)}: {button.Text}{(button.IsEnabled ? "" : " (disabled)")}", () => Press(button), depth);
                    return;
                case ImageButton imageButton:
                    Target(screen, $"image button{Named(name)}: {Describe(imageButton.Source)}{(string.IsNullOrEmpty(imageButton.StyleId) || imageButton.StyleId == name ? "" : " -> " + imageButton.StyleId)}{(imageButton.IsEnabled ? "" : " (disabled)")}", () => Press(imageButton), depth);
                    return;
                case Image image:
                    if (tap != null)
                        Target(screen, $"image{Named(name)}: {Describe(image.Source)}", () => tap.SendTapped(image), depth);
                    else if (name != null)
                        Line(screen, $"image {name}: {Describe(image.Source)}", depth);
                    return;
                case Switch toggle:
                    Target(screen, $"switch{Named(name)}: {(toggle.IsToggled ? "on" : "off")}", () => toggle.IsToggled = !toggle.IsToggled, depth);
                    return;
                case CheckBox check:
                    Target(screen, $"checkbox{Named(name)}: {(check.IsChecked ? "[x]" : "[ ]")}", () => check.IsChecked = !check.IsChecked, depth);
                    return;
                case Picker picker:
                    Target(screen, $"picker{Named(name)} {picker.Title}: {(picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : "-")}  items: {string.Join(" | ", picker.Items)}", () => { }, depth);
                    Picking[targets.Count] = value =>
                    {
                        int index = picker.Items.IndexOf(value);
                        // Unlike a device picker, pick also takes a bare index, and -1 clears the
                        // choice.
                        picker.SelectedIndex = index >= 0 ? index : int.Parse(value, CultureInfo.InvariantCulture);
                    };
                    return;
                case DatePicker date:
                    Target(screen, $"date{Named(name)}: {date.Date:yyyy-MM-dd}", () => date.Focus(), depth);
                    return;
                case ActivityIndicator busy:
                    if (busy.IsRunning)
                        Line(screen, "(busy)", depth);
                    return;
                case SfPdfViewer pdf:
                    Line(screen, "pdf viewer" + (pdf.LicenceMessage == null ? "" : " [" + pdf.LicenceMessage + "]") + $": {pdf.PageTexts.Count} page(s)", depth);
                    for (int i = 0; i < pdf.PageTexts.Count; i++)
                        Line(screen, $"page {i + 1}: {pdf.PageTexts[i]}", depth + 1);
                    return;
                case CameraView camera:
                    Line(screen, "camera: looking for a barcode (scan TEXT)", depth);
                    return;
                case ZXingScannerView scanner:
                    Line(screen, $"scanner: {(scanner.IsAnalyzing ? "analysing" : "paused")}, torch {(scanner.IsTorchOn ? "on" : "off")}", depth);
                    return;
                case CollectionView collection:
                    foreach (var (item, view) in Items(collection))
                    {
                        var texts = Descendants(view).OfType<Label>().Where(l => l.IsVisible && !string.IsNullOrEmpty(l.Text)).Select(l => l.Text);
                        var chosen = item;
                        Target(screen, "item: " + string.Join(" | ", texts), () =>
                        {
                            collection.SelectedItem = null;
                            collection.SelectedItem = chosen;
                        }, depth);
                    }
                    return;
                case SwipeView swipe:
                    Write(screen, swipe.Content, owner, depth);
                    foreach (var item in swipe.RightItems.OfType<SwipeItem>())
                        Target(screen, "swipe " + item.Text, () => item.OnInvoked(), depth + 1);
                    return;
            }
            if (tap != null)
                Target(screen, "tap area" + Named(name), () => tap.SendTapped((View)element), depth);
            foreach (var child in Children(element))
                Write(screen, child, owner, depth + (tap != null ? 1 : 0));
        }

        /// <summary>A finger on an enabled button: pressed, released, clicked.</summary>
        static void Press(VisualElement button)
        {
            if (!button.IsEnabled)
                return;
            var controller = (IButtonController)button;
            controller.SendPressed();
            controller.SendReleased();
            controller.SendClicked();
        }

        readonly Dictionary<int, Action<string>> Typing = new Dictionary<int, Action<string>>();
        readonly Dictionary<int, Action<string>> Picking = new Dictionary<int, Action<string>>();

        static string Named(string name) => name == null ? "" : " " + name;

        static string Shown(string text, bool password) => password && text != null ? new string('*', text.Length) : text;

        /// <summary>The x:Name the page's code gives the element, if any.</summary>
        static string NameOf(Element element, Element owner)
        {
            foreach (var field in owner.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                if (ReferenceEquals(field.GetValue(owner), element) && element != owner)
                    return field.Name;
            return null;
        }

        /// <summary>The file or embedded resource an image shows.</summary>
        static string Describe(ImageSource source)
        {
            switch (source)
            {
                case null: return "(no image)";
                case FileImageSource file: return file.File;
                case UriImageSource uri: return uri.Uri?.ToString();
                case StreamImageSource stream: return FindString(stream.Stream, 0) ?? "(image)";
                default: return source.ToString();
            }
        }

        static string FindString(object target, int depth)
        {
            if (target == null || depth > 4)
                return null;
            if (target is Delegate d)
                return FindString(d.Target, depth + 1);
            foreach (var field in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var value = field.GetValue(target);
                if (value is string s)
                    return s.StartsWith("IxviNor.Images.") ? s.Substring("IxviNor.Images.".Length) : s;
                if (value is Delegate || (value != null && value.GetType().Name.Contains("DisplayClass")))
                {
                    var found = FindString(value, depth + 1);
                    if (found != null)
                        return found;
                }
            }
            return null;
        }

        // ---- touch and devices ----

        /// <summary>Runs one phone command and returns the screen once the app is idle.</summary>
        public string Do(string command)
        {
            var parts = command.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return Screen;
            string Rest(int from) => string.Join(' ', command.Trim().Split(' ', from + 1, StringSplitOptions.RemoveEmptyEntries).Skip(from));
            switch (parts[0])
            {
                case "screen":
                    break;
                case "tap":
                    Act(() => targets[Number(parts) - 1]());
                    break;
                case "type":
                    Act(() => Typing[Number(parts)](parts.Length > 2 ? parts[2] : ""));
                    break;
                case "pick":
                    Act(() => Picking[Number(parts)](parts[2]));
                    break;
                case "date":
                    Act(() =>
                    {
                        var dialog = dialogs.Last(d => d.Picker != null);
                        dialogs.Remove(dialog);
                        dialog.Picker.Date = DateTime.ParseExact(parts[1], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                        dialog.Answer(0);
                    });
                    break;
                case "back":
                    Act(Back);
                    break;
                case "gps":
                    Geolocation.Position = new Location(double.Parse(parts[1], CultureInfo.InvariantCulture), double.Parse(parts[2], CultureInfo.InvariantCulture));
                    Log($"gps: at {parts[1]}, {parts[2]}");
                    break;
                case "scan":
                    var text = Rest(1);
                    Act(() =>
                    {
                        var camera = Leaf() == null ? null : Descendants(Leaf()).OfType<CameraView>().FirstOrDefault(c => c.IsVisible);
                        if (camera == null)
                            Log("camera: no camera view is open");
                        else
                            camera.Sees(text);
                    });
                    break;
                case "finger":
                    Act(() => FingerprintSensor.Read(parts.Length < 2 || parts[1] != "wrong"));
                    break;
                case "open":
                    // A link from the phone hands the route to the app's Shell.
                    Act(() =>
                    {
                        if (Shell.Current == null)
                            Log("phone: no shell is shown to open " + Rest(1));
                        else
                            Shell.Current.GoToAsync(Rest(1)).ContinueWith(t => Log("phone: " + t.Exception.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);
                    });
                    break;
                case "scanner":
                    // The scanner plugin's page, opened as a calling page would.
                    Act(() => Leaf().Navigation.PushModalAsync(new Plugin.BarcodeScanner.BarcodeScannerMobileView()));
                    break;
                default:
                    Log("phone: unknown command " + parts[0] + " (screen, tap N, type N TEXT, pick N ITEM, date YYYY-MM-DD, back, gps LAT LNG, scan TEXT, finger [wrong], open ROUTE, scanner, quit)");
                    break;
            }
            WaitIdle();
            return Screen;
        }

        static int Number(string[] parts) => int.Parse(parts[1], CultureInfo.InvariantCulture);

        void Act(Action action)
        {
            ui.Invoke(() =>
            {
                Render(false);
                action();
            });
        }

        void Back()
        {
            var popup = PopupNavigation.Instance.PopupStack.LastOrDefault();
            if (popup != null)
            {
                if (!popup.SendBackButtonPressed())
                    PopupNavigation.Instance.PopAsync();
                return;
            }
            var modal = root.ModalStack.LastOrDefault();
            if (modal != null)
            {
                if (!modal.SendBackButtonPressed())
                    root.PopModalAsync();
                return;
            }
            // On Android, back on the first page closes the app; here the app keeps running and
            // only a line is logged.
            if (!App.MainPage.SendBackButtonPressed())
                Log("phone: back on the first page closes the app");
        }

        /// <summary>Waits until the app has no work queued and no request in flight (at most 15 s).</summary>
        public void WaitIdle()
        {
            var quiet = Stopwatch.StartNew();
            var total = Stopwatch.StartNew();
            while (total.ElapsedMilliseconds < 15000)
            {
                Thread.Sleep(20);
                if (ui.IsBusy || Volatile.Read(ref HttpWatch.InFlight) > 0)
                    quiet.Restart();
                else if (quiet.ElapsedMilliseconds > 400)
                    return;
            }
        }

        /// <summary>Waits until the screen shows the text (for tests); returns the screen.</summary>
        public string WaitFor(string text, int seconds = 20)
        {
            var total = Stopwatch.StartNew();
            string screen;
            while (!(screen = Screen).Contains(text))
            {
                if (total.Elapsed.TotalSeconds > seconds)
                    throw new TimeoutException($"'{text}' did not show; the screen is:\n{screen}");
                Thread.Sleep(50);
            }
            return screen;
        }

        /// <summary>Runs code on the app's UI thread (for tests that read the app's state).</summary>
        public T OnUi<T>(Func<T> f) => ui.Invoke(f);
    }
}
