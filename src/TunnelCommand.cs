/*
 * Provisions a relay endpoint from the connect service, opens an Azure Relay hybrid connection
 * listener with the returned token, and proxies each relayed request to localhost on the given
 * port, copying the response back. One HttpClient serves the provisioning call, every forwarded
 * request and the update download. Status lines are drawn at fixed rows: session status on row 3,
 * version on row 5 and forwarding on row 7. Listener events are wired before OpenAsync, and a key
 * loop then handles the Ctrl+U self-update and exit.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using McMaster.Extensions.CommandLineUtils;
using Microsoft.Azure.Relay;
using System.Linq;
using System.Reflection;
using System.IO;

namespace AzureGrok
{
    public abstract class TunnelCommand
    {


        /// <summary>
        /// Shared access key name, paired with the provisioned token when the relay token provider
        /// is built.
        /// </summary>
        private const string KeyName = "Listen";

        private static readonly string ConnectUrl = Environment.GetEnvironmentVariable("AZUREGROK_CONNECT_URL") ?? "https://connect.tunnel-service.example";

        private static readonly string CdnUrl = Environment.GetEnvironmentVariable("AZUREGROK_CDN_URL") ?? "https://cdn.tunnel-service.example";

        public abstract string Type { get; }

        /// <summary>
        /// Local port to forward to; the host is always localhost, and Type picks the scheme.
        /// </summary>
        [Argument(0, Description = "a port or address to tunnel to")]
        public int Port { get; }

        /// <summary>
        /// A null or empty value leaves HttpClient to derive Host from the forward address. The
        /// value "rewrite" becomes that address's host, "preserve" copies the incoming Host, and
        /// any other value is sent literally.
        /// </summary>
        [Option(LongName = "host-header", Description = "Rewrite the HTTP Host header to this value, or preserve to leave it unchanged")]
        public string HostHeader { get; }

        [Option(LongName = "remote-addr", Description = "remote address for reserved names")]
        public string RemoteAddress { get; }

        protected virtual async Task CreateTunnel(IConsole console)
        {
            console.BackgroundColor = ConsoleColor.Black;
            Console.Clear();
            var hostHeader = HostHeader;
            // The header row is padded to 100 columns so that older text on row 0 is overwritten.
            console.Write(0, 0, (ConsoleColor.Magenta, "azuregrok"), (ConsoleColor.White, " by "), (ConsoleColor.White, " @devauthor".PadRight(100, ' ')));
            console.Write(Console.WindowWidth - "(Ctrl+C to quit)".Length, 0, (ConsoleColor.White, "(Ctrl+C to quit)"));
            console.Write(0, 3, (ConsoleColor.Green, $"{"Session Status",-20}"), (ConsoleColor.White, "Connecting"));

            var version = Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
            console.Write(0, 5, (ConsoleColor.White, $"{"Version", -20}"), (ConsoleColor.White, version));
            HttpClient http = new HttpClient();
            // remoteAddr is appended only when the option is given, and it is escaped so it
            // survives as a query value.
            var endpointstream = await http.GetStreamAsync($"{ConnectUrl}/ProvisionEndpoint" + (RemoteAddress == null ? "" : $"?remoteAddr={Uri.EscapeDataString(RemoteAddress)}"));




            var endpoint = await JsonDocument.ParseAsync(endpointstream);
            var token = endpoint.RootElement.GetProperty("token").GetString();

            // The connection name is the first dot-separated label of the public endpoint host,
            // and it is also the leading path segment of each relayed request.
            var ConnectionName = new Uri(endpoint.RootElement.GetProperty("endpoint").GetString()).Host.Split(".").FirstOrDefault();
            var RelayNamespace = endpoint.RootElement.GetProperty("serviceEndpoint").GetString();
            var newver = endpoint.RootElement.GetProperty("latestVersion").GetString();
            Uri forwardAddress = new Uri($"{(this.Type == "tls" ? "https" : "http")}://localhost:{Port}");
            var tokenProvider = TokenProvider.CreateSharedAccessSignatureTokenProvider(KeyName, token);
            var listener = new HybridConnectionListener(new Uri($"sb://{RelayNamespace}/{ConnectionName}"), tokenProvider);
            // Any difference from the reported latest version, newer or older, adds the update
            // hint.
            if(version!=newver){
                console.Write(0, 5, (ConsoleColor.White, $"{"Version", -20}"), (ConsoleColor.White, $"{version} (ctrl+u to update)"));
            }
            if(!string.IsNullOrEmpty(HostHeader) && string.Equals(HostHeader,"rewrite", StringComparison.OrdinalIgnoreCase))
            {
                hostHeader = forwardAddress.Host;
            }
            listener.Connecting += (o, e) => { console.Write(0, 3, (ConsoleColor.Green, $"{"Session Status",-20}"), (ConsoleColor.White, "Connecting")); };
            // The status words are space-padded so that a shorter word fully overwrites the
            // previous one at the same position.
            listener.Offline += (o, e) => { console.Write(0, 3, (ConsoleColor.Green, $"{"Session Status",-20}"), (ConsoleColor.White, "Offline    ")); };
            listener.Online += (o, e) =>
            {
                console.Write(0, 3, (ConsoleColor.Green, $"{"Session Status",-20}"), (ConsoleColor.White, "Online    "));
                console.Write(0, 7, (ConsoleColor.White, $"{"Forwarding",-20}"),(ConsoleColor.Yellow, $"{endpoint.RootElement.GetProperty("endpoint").GetString()} -> {forwardAddress}"));
            };
            listener.RequestHandler = async (context) =>{
                // Strips the leading /ConnectionName segment. For the name abc, PathAndQuery
                // /abc/api?x=1 gives Substring(4) = /api?x=1, which resolves against the forward
                // address to localhost:Port/api?x=1.
                var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), new Uri(forwardAddress, context.Request.Url.PathAndQuery.Substring(ConnectionName.Length + 1)));
                if (context.Request.HasEntityBody)
                {
                    request.Content = new StreamContent(context.Request.InputStream);
                }
                // Host is skipped here and set below. Headers rejected as request headers, such as
                // Content-Type, go to the content instead, and they are dropped when there is no
                // body.
                foreach (string headerName in context.Request.Headers)
                {
                    if (string.Equals(headerName, "Host", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (!request.Headers.TryAddWithoutValidation(headerName, context.Request.Headers[headerName]))
                    {
                        request.Content?.Headers.TryAddWithoutValidation(headerName, context.Request.Headers[headerName]);
                    }
                }
                if (!string.IsNullOrEmpty(hostHeader))
                {
                    request.Headers.Host = string.Equals(hostHeader, "preserve", StringComparison.OrdinalIgnoreCase) ? context.Request.Headers["Host"] : hostHeader;
                }
                var response = await http.SendAsync(request);
                context.Response.StatusCode = response.StatusCode;
                // Content headers are merged with the response headers. Transfer-Encoding is left
                // out because the body is copied below as a plain stream.
                foreach (var header in response.Headers.Concat(response.Content.Headers))
                {
                    if (string.Equals(header.Key, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    context.Response.Headers[header.Key] = string.Join(",", header.Value);
                }
                using var responsestream =await response.Content.ReadAsStreamAsync();
                await responsestream.CopyToAsync(context.Response.OutputStream); 
                await context.Response.CloseAsync();
            };
            await listener.OpenAsync();
            while (true)
            {
                var key = Console.ReadKey();
                if(key.Key == ConsoleKey.U && key.Modifiers == ConsoleModifiers.Control)
                {
                    var file = Assembly.GetEntryAssembly().Location;
                    // The running executable is renamed to .bak and copied back, so the file at
                    // the original path is an ordinary copy that the downloaded build can replace.
                    System.IO.File.Move(file, $"{file}.bak",true);
                    System.IO.File.Copy($"{file}.bak", file,true);
                    console.Write(0, 5, (ConsoleColor.White, $"{"Version", -20}"), (ConsoleColor.White, $"{version} (downloading)".PadRight(10,' ')));
                    try
                    {
                        // Downloads the version reported at provisioning; the new file takes
                        // effect only after a restart.
                        var binary = await http.GetStreamAsync($"{CdnUrl}/releases/AzureGrok/{newver}/AzureGrok.exe");
             
                        using (var outb = File.Create($"{file}.new"))
                        {

                            await binary.CopyToAsync(outb);
                    
                        }
                        System.IO.File.Move($"{file}.new", file, true);
                
                        console.Write(0, 5, (ConsoleColor.White, $"{"Version", -20}"), (ConsoleColor.White, $"{version} (restart to update)".PadRight(10,' ')));
                    }
                    catch (Exception)
                    {
                        // Any failure in the download or replacement is reported on the version
                        // row, and the key loop keeps running.
                        console.Write(0, 5, (ConsoleColor.White, $"{"Version", -20}"), (ConsoleColor.White, $"{version} (update failed)".PadRight(30,' ')));
                    }

                }
                // Leaving this loop is the only path to CloseAsync.
                if(key.KeyChar == 'c' && key.Modifiers == ConsoleModifiers.Control)
                {
                    break;
                }
            }
            await listener.CloseAsync();
        }



    }
}
