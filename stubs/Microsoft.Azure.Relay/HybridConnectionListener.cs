// Stand-in for the Microsoft.Azure.Relay client package, which no registry here serves, with only the members
// AzureGrok calls. No relay namespace can be reached here, so the listener takes the hybrid connection's HTTP
// requests itself: an HttpListener on the port of its address sb://HOST:PORT/NAME, answering any Host header.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Microsoft.Azure.Relay
{
    public class TokenProvider
    {
        /// <summary>
        /// Both arguments are ignored and the provider holds nothing, unlike the relay library,
        /// whose provider signs access tokens with the key name and key.
        /// </summary>
        public static TokenProvider CreateSharedAccessSignatureTokenProvider(string keyName, string key) => new TokenProvider();
    }

    public class HybridConnectionListener
    {
        private readonly Uri address;
        private readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// The token provider is ignored and only the port of the address is used, so every host
        /// name on that port is served; the relay library instead uses both to connect out to the
        /// relay namespace when opened.
        /// </summary>
        public HybridConnectionListener(Uri address, TokenProvider tokenProvider)
        {
            this.address = address;
            listener.Prefixes.Add($"http://+:{address.Port}/");
        }

        public event EventHandler Connecting;
        public event EventHandler Online;
        public event EventHandler Offline;

        public Action<RelayedHttpListenerContext> RequestHandler { get; set; }

        public Task OpenAsync()
        {
            Connecting?.Invoke(this, EventArgs.Empty);
            listener.Start();
            Online?.Invoke(this, EventArgs.Empty);
            _ = AcceptAsync();
            return Task.CompletedTask;
        }

        private async Task AcceptAsync()
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                RequestHandler?.Invoke(new RelayedHttpListenerContext(context, new Uri(address.ToString().TrimEnd('/') + context.Request.RawUrl)));
            }
        }

        public Task CloseAsync()
        {
            listener.Close();
            Offline?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }
    }

    public class RelayedHttpListenerContext
    {
        internal RelayedHttpListenerContext(HttpListenerContext context, Uri url)
        {
            Request = new RelayedHttpListenerRequest(context.Request, url);
            Response = new RelayedHttpListenerResponse(context.Response);
        }

        public RelayedHttpListenerRequest Request { get; }
        public RelayedHttpListenerResponse Response { get; }
    }

    public class RelayedHttpListenerRequest
    {
        internal RelayedHttpListenerRequest(HttpListenerRequest request, Uri url)
        {
            HttpMethod = request.HttpMethod;
            Url = url;
            HasEntityBody = request.HasEntityBody;
            InputStream = request.InputStream;
            Headers = request.Headers;
        }

        public string HttpMethod { get; }
        public Uri Url { get; }
        public bool HasEntityBody { get; }
        public Stream InputStream { get; }
        public NameValueCollection Headers { get; }
    }

    public class RelayedHttpListenerResponse
    {
        private readonly HttpListenerResponse response;

        internal RelayedHttpListenerResponse(HttpListenerResponse response) => this.response = response;

        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        public WebHeaderCollection Headers { get; } = new WebHeaderCollection();
        public MemoryStream OutputStream { get; } = new MemoryStream();

        public async Task CloseAsync()
        {
            response.StatusCode = (int)StatusCode;
            foreach (string name in Headers)
            {
                if (!string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    response.Headers[name] = Headers[name];
                }
            }
            response.ContentLength64 = OutputStream.Length;
            await response.OutputStream.WriteAsync(OutputStream.ToArray());
            response.Close();
        }
    }
}
