// The portal stand-in's console: `dotnet run --project stubs/Portal -- [--port 8877] [--cert FILE]`.
// Prints every request it serves and every SMS and mail it sends.
using System;
using System.IO;
using System.Threading;

namespace Portal
{
    public static class Program
    {
        /// <summary>Starts the portal; the certificate file is the one SSL_CERT_FILE names for the app.</summary>
        public static (Api api, Proxy proxy) Start(int port, string certFile, Action<string> say = null)
        {
            var api = new Api(Path.Combine(AppContext.BaseDirectory, "seed.json"));
            if (say != null)
                api.Said += say;
            return (api, new Proxy(port, certFile, api.Hosts, api.Handle));
        }

        static void Main(string[] args)
        {
            int port = 8877;
            string cert = Environment.GetEnvironmentVariable("SSL_CERT_FILE") ?? Path.Combine(Directory.GetCurrentDirectory(), "portal-cert.pem");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                if (args[i] == "--cert") cert = args[i + 1];
            }
            var (_, proxy) = Start(port, cert, Console.WriteLine);
            Console.WriteLine($"portal listening as an HTTPS proxy on 127.0.0.1:{proxy.Port}; certificate in {cert}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
