// Stand-in for the estate portal's network side: an HTTP proxy on a loopback port that answers
// `CONNECT host:443` for the portal's host names and serves HTTPS with its own certificate, so the
// app's URLs stay as they are (HTTPS_PROXY points the app here, SSL_CERT_FILE trusts the certificate).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Portal
{
    public sealed class Request
    {
        public string Method;
        public string Host;
        public string Path;
        public Dictionary<string, string> Query = new Dictionary<string, string>();
        public string Body;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class Response
    {
        public int Status = 200;
        public string ContentType = "application/json";
        public byte[] Body = new byte[0];

        public static Response Text(string text, int status = 200, string type = "application/json") =>
            new Response { Status = status, ContentType = type, Body = Encoding.UTF8.GetBytes(text) };
    }

    public sealed class Proxy : IDisposable
    {
        readonly TcpListener listener;
        readonly X509Certificate2 certificate;
        /// <summary>What answers the requests; a test may hand in a fresh portal.</summary>
        public Func<Request, Response> Handler { get; set; }

        readonly HashSet<string> hosts;
        readonly CancellationTokenSource stop = new CancellationTokenSource();

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public Proxy(int port, string certFile, IEnumerable<string> hosts, Func<Request, Response> handle)
        {
            this.hosts = new HashSet<string>(hosts, StringComparer.OrdinalIgnoreCase);
            Handler = handle;
            certificate = LoadOrMakeCertificate(certFile, this.hosts);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(Accept);
        }

        /// <summary>Keeps one self-signed certificate (and its key beside it) for every host name.</summary>
        static X509Certificate2 LoadOrMakeCertificate(string certFile, IEnumerable<string> hosts)
        {
            var keyFile = certFile + ".key";
            if (!File.Exists(certFile) || !File.Exists(keyFile))
            {
                using var key = RSA.Create(2048);
                var request = new CertificateRequest("CN=Estate portal stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                foreach (var host in hosts)
                    names.AddDnsName(host);
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, false));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(certFile)));
                File.WriteAllText(certFile, made.ExportCertificatePem());
                File.WriteAllText(keyFile, key.ExportPkcs8PrivateKeyPem());
            }
            using var loaded = X509Certificate2.CreateFromPemFile(certFile, keyFile);
            return X509CertificateLoader.LoadPkcs12(loaded.Export(X509ContentType.Pkcs12), null);
        }

        async Task Accept()
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(stop.Token); }
                catch { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        async Task Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var connect = await ReadHead(stream);
                    if (connect == null)
                        return;
                    var parts = connect[0].Split(' ');
                    var host = parts.Length > 1 ? parts[1].Split(':')[0] : "";
                    if (parts[0] != "CONNECT" || !hosts.Contains(host))
                    {
                        await Write(stream, "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n");
                        return;
                    }
                    await Write(stream, "HTTP/1.1 200 Connection Established\r\n\r\n");
                    using var tls = new SslStream(stream);
                    await tls.AuthenticateAsServerAsync(certificate);
                    while (await ServeOne(tls, host)) { }
                }
                catch (IOException) { }
                catch (Exception e) { Console.Error.WriteLine("portal: " + e.Message); }
            }
        }

        async Task<bool> ServeOne(Stream stream, string host)
        {
            var head = await ReadHead(stream);
            if (head == null)
                return false;
            var first = head[0].Split(' ');
            // Only a Content-Length header sizes the body, so a request sent with chunked transfer
            // encoding gets an empty body here, where an HTTP/1.1 server would decode the chunks.
            int length = 0;
            foreach (var line in head)
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(line.Substring(15).Trim());
            var body = new byte[length];
            for (int read = 0; read < length;)
            {
                int n = await stream.ReadAsync(body, read, length - read);
                if (n == 0) return false;
                read += n;
            }
            var target = first[1];
            var request = new Request { Method = first[0], Host = host, Body = Encoding.UTF8.GetString(body) };
            foreach (var line in head.Skip(1))
                if (line.IndexOf(':') is int colon && colon > 0)
                    request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            var q = target.IndexOf('?');
            request.Path = Uri.UnescapeDataString(q < 0 ? target : target.Substring(0, q));
            if (q >= 0)
                foreach (var pair in target.Substring(q + 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var eq = pair.IndexOf('=');
                    var name = eq < 0 ? pair : pair.Substring(0, eq);
                    request.Query[Uri.UnescapeDataString(name)] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                }
            Response response;
            try { response = Handler(request); }
            catch (Exception e) { response = Response.Text("{\"result\":false,\"error\":\"" + e.Message.Replace("\"", "'") + "\"}", 500); }
            await Write(stream, $"HTTP/1.1 {response.Status} {(response.Status < 400 ? "OK" : "Error")}\r\nContent-Type: {response.ContentType}\r\nContent-Length: {response.Body.Length}\r\n\r\n");
            await stream.WriteAsync(response.Body, 0, response.Body.Length);
            await stream.FlushAsync();
            return true;
        }

        static async Task<List<string>> ReadHead(Stream stream)
        {
            var lines = new List<string>();
            var line = new StringBuilder();
            var one = new byte[1];
            while (true)
            {
                if (await stream.ReadAsync(one, 0, 1) == 0)
                    return null;
                if (one[0] == '\n')
                {
                    var text = line.ToString().TrimEnd('\r');
                    line.Clear();
                    if (text.Length == 0)
                        return lines.Count == 0 ? null : lines;
                    lines.Add(text);
                }
                else
                    line.Append((char)one[0]);
            }
        }

        static Task Write(Stream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            return stream.WriteAsync(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            stop.Cancel();
            listener.Stop();
        }
    }
}
