using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Portal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxviNor.Tests
{
    /// <summary>
    /// Each test gets a fresh portal (seed data) and a phone with a fresh data folder, running the
    /// app as the phone stand-in joins it; the portal's proxy is shared by the whole run.
    /// </summary>
    public abstract class Harness : IDisposable
    {
        static Proxy proxy;

        protected readonly Api Portal;
        protected Phone.Phone Phone;

        protected Harness()
        {
            Portal = new Api(Path.Combine(AppContext.BaseDirectory, "seed.json"));
            if (proxy == null)
                proxy = new Proxy(8878, Environment.GetEnvironmentVariable("SSL_CERT_FILE"), Portal.Hosts, Portal.Handle);
            proxy.Handler = Portal.Handle;
        }

        protected static string NewFolder() => Directory.CreateTempSubdirectory("ixvinor-phone-").FullName;

        /// <summary>Switches a phone on (a fresh one unless a folder is given) and starts the app.</summary>
        protected string Start(string folder = null, global::Phone.PhoneSettings settings = null) =>
            (Phone = global::Phone.Phone.Start(folder ?? NewFolder(), settings)).Screen;

        /// <summary>
        /// A phone folder whose storage holds these preferences, as a registered phone's would, and
        /// in its secure storage the PIN that registration saved, where one is given.
        /// </summary>
        protected static string Registered(string mobile, string extra = "", string pin = null)
        {
            var folder = NewFolder();
            File.WriteAllText(Path.Combine(folder, "preferences.json"), $"{{\"UserName\":\"{mobile}\",\"SignUpCompleted\":\"True\",\"StandLocation\":\"DNR\"{extra}}}");
            if (pin != null)
                File.WriteAllText(Path.Combine(folder, "securestorage.json"), $"{{\"password\":\"{pin}\"}}");
            return folder;
        }

        protected string Do(string command) => Phone.Do(command);

        protected string WaitFor(string text) => Phone.WaitFor(text);

        /// <summary>The number the screen gives the first line holding the text.</summary>
        protected int N(string text, string screen = null)
        {
            screen ??= Phone.Screen;
            var line = screen.Split('\n').FirstOrDefault(l => l.Contains(text) && l.Contains("["))
                ?? throw new Xunit.Sdk.XunitException($"nothing to tap holds '{text}'; the screen is:\n{screen}");
            return Number(line);
        }

        /// <summary>The number a screen line carries in its brackets.</summary>
        protected static int Number(string line) => int.Parse(line.Substring(line.IndexOf('[') + 1, line.IndexOf(']') - line.IndexOf('[') - 1));

        protected string Tap(string text) => Do("tap " + N(text));

        protected string Type(string text, string value) => Do($"type {N(text)} {value}");

        /// <summary>
        /// A phone on which the seed resident with this number and PIN has logged in. The estate
        /// metadata this login fetches is held back until the home page shows, as on a slow
        /// network, so that page follows the metadata of the logins before.
        /// </summary>
        protected string LoggedIn(string mobile, string pin, string folder = null, global::Phone.PhoneSettings settings = null)
        {
            proxy.Handler = r =>
            {
                for (var wait = Stopwatch.StartNew(); r.Path.StartsWith("/api2/access/meta/") && wait.Elapsed.TotalSeconds < 10
                    && !Phone.OnUi(() => Xamarin.Forms.Shell.Current?.CurrentPage is IxviNor.Views.HomePage);)
                    Thread.Sleep(50);
                return Portal.Handle(r);
            };
            try
            {
                Start(folder ?? Registered(mobile, ",\"UseBiometrics\":\"False\""), settings);
                Type("EnteredPassword", pin);
                var screen = Tap("LOGIN");
                if (screen.Contains("Checking Estates"))
                    Tap("Okay");
                return WaitFor("== HomePage");
            }
            finally
            {
                proxy.Handler = Portal.Handle;
            }
        }

        /// <summary>
        /// Logs in twice: the first login keeps the estate list and fetches its metadata, and the
        /// second builds the home page from it (the side menu follows from the next login).
        /// </summary>
        protected string LoggedInWithMetadata(string mobile, string pin, string extra = "")
        {
            var folder = Registered(mobile, ",\"UseBiometrics\":\"False\"" + extra);
            LoggedIn(mobile, pin, folder);
            Phone.WaitIdle();
            Phone.Dispose();
            return LoggedIn(mobile, pin, folder);
        }

        /// <summary>From now on the portal answers this method on paths starting so with a server error.</summary>
        protected void Fails(string method, string path) =>
            proxy.Handler = r => r.Method == method && r.Path.StartsWith(path) ? Response.Text("{\"result\":false}", 500) : Portal.Handle(r);

        /// <summary>The portal answers every request again.</summary>
        protected void Mended() => proxy.Handler = Portal.Handle;

        public void Dispose() => Phone?.Dispose();
    }
}
