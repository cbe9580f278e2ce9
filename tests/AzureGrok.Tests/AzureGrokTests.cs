using System.Net;
using System.Net.Sockets;

namespace AzureGrok.Tests
{
    public sealed class TunnelServiceFixture : IDisposable
    {
        public readonly string Url;
        private readonly Running service;

        public TunnelServiceFixture()
        {
            // The releases folder holds only 2.0.0, so the service reports it as the latest
            // version, and its AzureGrok.exe holds the text "new build", which the update test
            // later finds in place of AzureGrok.dll.
            var releases = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(releases, "2.0.0"));
            File.WriteAllText(Path.Combine(releases, "2.0.0", "AzureGrok.exe"), "new build");
            service = new Running($"dotnet TunnelService.dll --urls http://127.0.0.1:0 --Releases {releases}", AppContext.BaseDirectory);
            // Port 0 lets the OS choose, so the real address is read from the service's own
            // startup line.
            Url = service.WaitFor(@"Now listening on: (http://\S+)");
        }

        public void Dispose() => service.Dispose();
    }

    public class AzureGrokTests(TunnelServiceFixture service) : IClassFixture<TunnelServiceFixture>
    {
        private const string Forwarding = @"Forwarding.*?(http://\S+\.localhost:\d+/) ->";
        // Sends *.localhost to this machine, as curl does.
        private static readonly HttpClient client = new(new SocketsHttpHandler
        {
            ConnectCallback = async (context, token) =>
            {
                var tcp = new TcpClient();
                await tcp.ConnectAsync(IPAddress.Loopback, context.DnsEndPoint.Port, token);
                return tcp.GetStream();
            },
        });

        /// <summary>
        /// The extra environment comes after the defaults, so a later assignment such as
        /// AZUREGROK_CDN_URL overrides the default. exec replaces the shell with dotnet, so the
        /// keys typed and the exit code reach AzureGrok itself.
        /// </summary>
        private Running Azuregrok(string arguments, string directory = null, string environment = "") =>
            new($"AZUREGROK_CONNECT_URL={service.Url} AZUREGROK_CDN_URL={service.Url} {environment} exec dotnet AzureGrok.dll {arguments}", directory ?? AppContext.BaseDirectory);

        private static int FreePort()
        {
            // The port is only known to be free when it is released; the update tests forward to
            // such a port with nothing behind it, since they never send requests through it.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        // A local target that records each request it gets and answers 201 with a header and a body of its own.
        private static int Target(List<string> seen)
        {
            // Each entry reads "METHOD RAWURL HOST BODY", so a GET with no body gives "GET
            // /a/b?c=1 localhost " with a trailing space.
            var port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://+:{port}/");
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                    // The lock is needed because this loop runs on a pool thread while the test
                    // reads the list.
                    lock (seen) seen.Add($"{context.Request.HttpMethod} {context.Request.RawUrl} {context.Request.Headers["Host"]} {body}");
                    context.Response.StatusCode = 201;
                    context.Response.Headers["X-Target"] = "yes";
                    await context.Response.OutputStream.WriteAsync("from target"u8.ToArray());
                    context.Response.Close();
                }
            });
            return port;
        }

        [Fact]
        public void NoArgumentsShowsHelpListingHttpAndTls()
        {
            using var azuregrok = Azuregrok("");
            // The pattern requires the commands http, tls and tlc to be listed in that order; its
            // group exists only because WaitFor returns group 1.
            azuregrok.WaitFor(@"Commands:\s+(http)\s+http\s+tls\s+tlc");
            Assert.Equal(1, azuregrok.Exit());
        }

        [Theory]
        [InlineData("rewrite")]
        [InlineData("preserve")]
        public async Task HttpForwardsRequestsBothWaysAndQuitsOnCtrlC(string hostHeader)
        {
            var seen = new List<string>();
            using var azuregrok = Azuregrok($"http {Target(seen)} --host-header {hostHeader}");
            var endpoint = new Uri(azuregrok.WaitFor(Forwarding));

            var get = await client.GetAsync(new Uri(endpoint, "/a/b?c=1"));
            var post = await client.PostAsync(new Uri(endpoint, "/form?d=2"), new StringContent("posted body"));

            Assert.Equal(HttpStatusCode.Created, get.StatusCode);
            Assert.Equal("yes", get.Headers.GetValues("X-Target").Single());
            Assert.Equal("from target", await post.Content.ReadAsStringAsync());
            // With rewrite the target sees plain "localhost"; with preserve it sees the endpoint's
            // own authority, host and port included.
            var host = hostHeader == "rewrite" ? "localhost" : endpoint.Authority;
            // The order is fixed because each request is awaited before the next is sent.
            Assert.Equal([$"GET /a/b?c=1 {host} ", $"POST /form?d=2 {host} posted body"], seen);
            // \x03 is the ctrl+c key typed into the terminal; AzureGrok must then exit with code
            // 0.
            azuregrok.Send("\x03");
            Assert.Equal(0, azuregrok.Exit());
        }

        [Fact]
        public async Task TlsForwardsToAnHttpsTarget()
        {
            var directory = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(directory, "page.txt"), "served over tls");
            var port = FreePort();
            // A self-signed certificate for localhost is made in the temporary folder, and
            // s_server -WWW then serves that folder's files over TLS; "ACCEPT" shows it is ready.
            using var target = new Running("openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -addext subjectAltName=DNS:localhost" +
                $" -keyout key.pem -out cert.pem -days 1 && openssl s_server -accept {port} -cert cert.pem -key key.pem -WWW", directory);
            target.WaitFor("(ACCEPT)");

            // SSL_CERT_FILE points OpenSSL in AzureGrok's process at the self-signed certificate
            // so the target's handshake is accepted, while the test itself still talks plain http
            // to the endpoint.
            using var azuregrok = Azuregrok($"tls {port}", environment: $"SSL_CERT_FILE={directory}/cert.pem");
            var endpoint = azuregrok.WaitFor(Forwarding);

            Assert.Equal("served over tls", await client.GetStringAsync(endpoint + "page.txt"));
        }

        private static string CopyOfTheBuild()
        {
            // Only top-level files are copied, which is enough to run AzureGrok and lets an update
            // overwrite AzureGrok.dll without touching the test's own build.
            var copy = Directory.CreateTempSubdirectory().FullName;
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
            {
                File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
            }
            return copy;
        }

        [Fact]
        public void CtrlUDownloadsTheLatestReleaseOverTheBuild()
        {
            var copy = CopyOfTheBuild();
            using var azuregrok = Azuregrok($"http {FreePort()}", copy);
            // The running build is 1.0.0 and the service offers 2.0.0, so the banner offers
            // ctrl+u.
            azuregrok.WaitFor(@"1\.0\.0 (\(ctrl\+u to update\))");
            azuregrok.WaitFor(Forwarding);

            azuregrok.Send("\x15");

            azuregrok.WaitFor(@"(\(restart to update\))");
            // \x15 is ctrl+u; afterward the downloaded release replaces AzureGrok.dll and the
            // previous build is kept as AzureGrok.dll.bak.
            Assert.Equal("new build", File.ReadAllText(Path.Combine(copy, "AzureGrok.dll")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "AzureGrok.dll")), File.ReadAllBytes(Path.Combine(copy, "AzureGrok.dll.bak")));
        }

        [Fact]
        public void CtrlUKeepsTheBuildAndTheSessionWhenTheDownloadBreaksOff()
        {
            // This fake CDN answers one request with a 100000-byte Content-Length but only 7 body
            // bytes, then closes the socket, so the download ends short.
            var cdn = new TcpListener(IPAddress.Loopback, 0);
            cdn.Start();
            _ = Task.Run(async () =>
            {
                using var socket = await cdn.AcceptSocketAsync();
                await socket.ReceiveAsync(new byte[4096]);
                await socket.SendAsync("HTTP/1.1 200 OK\r\nContent-Length: 100000\r\n\r\npartial"u8.ToArray());
            });
            var copy = CopyOfTheBuild();
            using var azuregrok = Azuregrok($"http {FreePort()}", copy, $"AZUREGROK_CDN_URL=http://{cdn.LocalEndpoint}");
            azuregrok.WaitFor(Forwarding);

            azuregrok.Send("\x15");

            azuregrok.WaitFor(@"(\(update failed\))");
            // The build must be unchanged and the session still running, which the following
            // ctrl+c and exit code 0 confirm.
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "AzureGrok.dll")), File.ReadAllBytes(Path.Combine(copy, "AzureGrok.dll")));
            azuregrok.Send("\x03");
            Assert.Equal(0, azuregrok.Exit());
        }

        [Fact]
        public async Task RemoteAddrNamesTheEndpoint()
        {
            var seen = new List<string>();
            using var azuregrok = Azuregrok($"http {Target(seen)} --remote-addr reserved");
            var endpoint = azuregrok.WaitFor(Forwarding);

            Assert.StartsWith("http://reserved.localhost:", endpoint);
            Assert.Equal("from target", await client.GetStringAsync(endpoint));
            Assert.Single(seen);
        }
    }
}
