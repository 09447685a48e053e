// Stand-in for the Xamarin.Forms Android platform: one UI thread with its SynchronizationContext,
// the platform services Forms asks for (timers, named sizes, OpenUri to the browser, ...), the
// animation ticker, and the platform's navigation of the application's root and modal pages.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Phone
{
    /// <summary>The app's single UI thread; async continuations and BeginInvokeOnMainThread run here.</summary>
    public sealed class UiThread : SynchronizationContext
    {
        readonly BlockingCollection<(SendOrPostCallback callback, object state)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
        readonly Thread thread;
        int pending;

        public event Action<Exception> Crashed;

        public UiThread()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "UI" };
            thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == thread;

        public bool IsBusy => Volatile.Read(ref pending) > 0;

        void Run()
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in queue.GetConsumingEnumerable())
            {
                try
                {
                    callback(state);
                }
                catch (Exception e)
                {
                    Crashed?.Invoke(e);
                }
                finally
                {
                    Interlocked.Decrement(ref pending);
                }
            }
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            Interlocked.Increment(ref pending);
            queue.Add((d, state));
        }

        /// <summary>The render loop's own work: not counted as the app being busy.</summary>
        public void PostRender(Action a) => queue.Add((_ => { Interlocked.Increment(ref pending); a(); }, null));

        public override void Send(SendOrPostCallback d, object state) => Invoke(() => { d(state); return 0; });

        public T Invoke<T>(Func<T> f)
        {
            if (IsCurrent)
                return f();
            T result = default;
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(_ =>
                {
                    try { result = f(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                }, null);
                done.Wait();
            }
            if (error != null)
                throw new TargetInvocationException(error);
            return result;
        }

        public void Invoke(Action a) => Invoke(() => { a(); return 0; });

        public override SynchronizationContext CreateCopy() => this;
    }

    /// <summary>Counts the app's HTTP requests in flight, so the phone knows when the app is idle.</summary>
    sealed class HttpWatch : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
    {
        public static int InFlight;

        public void OnNext(DiagnosticListener listener)
        {
            if (listener.Name == "HttpHandlerDiagnosticListener")
                listener.Subscribe(this, name => name.StartsWith("System.Net.Http.HttpRequestOut"));
        }

        public void OnNext(KeyValuePair<string, object> evt)
        {
            if (evt.Key == "System.Net.Http.HttpRequestOut.Start")
                Interlocked.Increment(ref InFlight);
            else if (evt.Key == "System.Net.Http.HttpRequestOut.Stop")
                Interlocked.Decrement(ref InFlight);
        }

        public void OnCompleted() { }
        public void OnError(Exception error) { }
    }

    sealed class PhoneTicker : Ticker
    {
        readonly UiThread ui;
        Timer timer;

        public PhoneTicker(UiThread ui) => this.ui = ui;

        protected override void EnableTimer() =>
            timer = new Timer(_ => ui.Post(__ => SendSignals(), null), null, 16, 16);

        protected override void DisableTimer()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    sealed class PhoneDeviceInfo : DeviceInfo
    {
        /// <summary>
        /// Fixed sizes and scale, unlike Forms on Android, which reads them from the device's
        /// display.
        /// </summary>
        public override Size PixelScreenSize => new Size(1080, 2160);
        public override Size ScaledScreenSize => new Size(360, 720);
        public override double ScalingFactor => 3;
    }

    sealed class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            var resources = new ResourceDictionary();
            foreach (var key in new[] { Device.Styles.TitleStyleKey, Device.Styles.SubtitleStyleKey, Device.Styles.BodyStyleKey, Device.Styles.CaptionStyleKey, Device.Styles.ListItemTextStyleKey, Device.Styles.ListItemDetailTextStyleKey })
                resources[key] = new Style(typeof(Label));
            return resources;
        }
    }

    sealed class PlatformServices : IPlatformServices
    {
        readonly UiThread ui;
        readonly Action<string> browser;

        public PlatformServices(UiThread ui, Action<string> browser)
        {
            this.ui = ui;
            this.browser = browser;
        }

        public bool IsInvokeRequired => !ui.IsCurrent;
        /// <summary>
        /// Always Light, unlike Forms on Android, which follows the device's night mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => ui.Post(_ => action(), null);

        public Ticker CreateTicker() => new PhoneTicker(ui);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));

        public string GetMD5Hash(string input) => GetHash(input);

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small => 14,
            NamedSize.Medium => 17,
            NamedSize.Large => 22,
            NamedSize.Body => 16,
            NamedSize.Caption => 12,
            NamedSize.Header => 96,
            NamedSize.Title => 24,
            NamedSize.Subtitle => 16,
            _ => 14,
        };

        /// <summary>
        /// Every name gives Color.Default here, unlike Forms on Android, which resolves its system
        /// color names.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, System.Threading.CancellationToken cancellationToken) =>
            await new HttpClient().GetStreamAsync(uri, cancellationToken);

        /// <summary>
        /// Throws here, unlike Forms on Android, which returns a store over the app's isolated
        /// storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        public void OpenUriAction(Uri uri) => browser(uri.ToString());

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => ui.Post(__ =>
            {
                if (!callback())
                    timer.Dispose();
            }, null), null, interval, interval);
        }

        public void QuitApplication() { }

        /// <summary>
        /// A fixed 100 by 40 whatever the view and constraints, unlike Forms on Android, which
        /// measures the view's native control.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
            new SizeRequest(new Size(100, 40));
    }

    /// <summary>The platform's navigation of the application's root: its modal pages.</summary>
    sealed class RootNavigation : INavigation
    {
        readonly List<Page> modals = new List<Page>();

        public IReadOnlyList<Page> ModalStack => modals;
        public IReadOnlyList<Page> NavigationStack => new Page[0];

        public static void Attach(Page page, INavigation navigation) => ((NavigationProxy)page.Navigation).Inner = navigation;

        public Task PushModalAsync(Page page) => PushModalAsync(page, true);

        /// <summary>
        /// The animated flag is ignored and nothing is drawn; the page only joins the stack, unlike
        /// Forms on Android, which shows it through a renderer.
        /// </summary>
        public Task PushModalAsync(Page page, bool animated)
        {
            modals.Add(page);
            page.Parent = Application.Current;
            Attach(page, this);
            return Task.CompletedTask;
        }

        public Task<Page> PopModalAsync() => PopModalAsync(true);

        public Task<Page> PopModalAsync(bool animated)
        {
            var page = modals.LastOrDefault();
            if (page != null)
            {
                modals.RemoveAt(modals.Count - 1);
                page.SendDisappearing();
            }
            return Task.FromResult(page);
        }

        public void Clear() => modals.Clear();

        public void InsertPageBefore(Page page, Page before) => throw new InvalidOperationException("Use a NavigationPage");
        public Task<Page> PopAsync() => throw new InvalidOperationException("Use a NavigationPage");
        public Task<Page> PopAsync(bool animated) => throw new InvalidOperationException("Use a NavigationPage");
        public Task PopToRootAsync() => throw new InvalidOperationException("Use a NavigationPage");
        public Task PopToRootAsync(bool animated) => throw new InvalidOperationException("Use a NavigationPage");
        public Task PushAsync(Page page) => throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");
        public Task PushAsync(Page page, bool animated) => PushAsync(page);
        public void RemovePage(Page page) => throw new InvalidOperationException("Use a NavigationPage");
    }
}
