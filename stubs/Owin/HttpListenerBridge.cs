// Stand-in for the HTTP servers behind Microsoft.Owin.Host.HttpListener and System.Web.Http.SelfHost (not served):
// listens with System.Net.HttpListener and converts HttpListener requests/responses to and from
// HttpRequestMessage/HttpResponseMessage for Web API. Used by WebApp.Start and HttpSelfHostServer.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Hosting;

namespace Microsoft.Owin.Hosting
{
    public sealed class HttpListenerBridge : IDisposable
    {
        private readonly Func<HttpListenerContext, Task> _handler;
        private readonly List<HttpListener> _listeners = new List<HttpListener>();

        public HttpListenerBridge(Func<HttpListenerContext, Task> handler)
        {
            _handler = handler;
        }

        public List<string> Urls { get; } = new List<string>();

        // One listener per URL: a URL another listener of this process already serves is skipped with a warning
        // (as http.sys lets the more specific registration win); throws when no URL could be served.
        public void Start(IEnumerable<string> urls)
        {
            Exception first = null;
            foreach (var url in urls)
            {
                // Katana's HttpListener host adds every URL as a prefix of one HttpListener, so a
                // single unusable URL fails the whole start. Here each URL gets its own listener,
                // so the other URLs are still served.
                var listener = new HttpListener();
                try
                {
                    listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
                    listener.Start();
                }
                catch (Exception ex)
                {
                    first = first ?? ex;
                    Console.Error.WriteLine("HTTP listener could not serve {0}: {1}", url, ex.Message);
                    try { listener.Close(); } catch { }
                    continue;
                }
                _listeners.Add(listener);
                Urls.Add(url);
                Task.Run(() => AcceptLoop(listener));
            }
            if (_listeners.Count == 0 && first != null)
                throw first;
        }

        public void Dispose()
        {
            foreach (var listener in _listeners)
            {
                try { listener.Close(); } catch { }
            }
            _listeners.Clear();
        }

        private async Task AcceptLoop(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    if (!listener.IsListening) break;
                    await Task.Delay(50).ConfigureAwait(false);
                    continue;
                }
                var _ = Task.Run(() => ProcessAsync(context));
            }
        }

        private async Task ProcessAsync(HttpListenerContext context)
        {
            try
            {
                await _handler(context).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await TryWriteTextAsync(context.Response, 500, ex.ToString()).ConfigureAwait(false);
            }
            finally
            {
                try { context.Response.Close(); } catch { }
            }
        }

        // Writes a plain-text answer; false when the headers were already sent.
        public static async Task<bool> TryWriteTextAsync(HttpListenerResponse response, int status, string text)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(text ?? "");
                response.StatusCode = status;
                response.ContentType = "text/plain; charset=utf-8";
                response.ContentLength64 = bytes.Length;
                await response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Hands the request to Web API and writes its answer. With passOnNoRoute, a 404 for which Web API found no
        // route is not written and false is returned (the OWIN adapter then calls the next middleware).
        public static async Task<bool> ServeAsync(HttpMessageInvoker invoker, HttpListenerContext context,
            Action<HttpRequestMessage> prepare = null, bool passOnNoRoute = false)
        {
            using (var request = ToRequestMessage(context))
            {
                try
                {
                    prepare?.Invoke(request);
                    using (var response = await invoker.SendAsync(request, CancellationToken.None).ConfigureAwait(false))
                    {
                        if (passOnNoRoute && response.StatusCode == HttpStatusCode.NotFound
                            && request.Properties.ContainsKey(HttpPropertyKeys.NoRouteMatched))
                        {
                            request.Content = null; // the body stays unread and open for the next middleware
                            return false;
                        }
                        await WriteResponseAsync(response, context.Response, request.Method == HttpMethod.Head).ConfigureAwait(false);
                        return true;
                    }
                }
                finally
                {
                    request.DisposeRequestResources();
                }
            }
        }

        public static HttpRequestMessage ToRequestMessage(HttpListenerContext context)
        {
            var source = context.Request;
            var request = new HttpRequestMessage(new HttpMethod(source.HttpMethod), source.Url)
            {
                Content = new StreamContent(source.InputStream)
            };
            foreach (string name in source.Headers.AllKeys)
            {
                var values = source.Headers.GetValues(name);
                if (values != null && !request.Headers.TryAddWithoutValidation(name, values))
                    request.Content.Headers.TryAddWithoutValidation(name, values);
            }
            request.Properties[HttpPropertyKeys.IsLocalKey] = new Lazy<bool>(() => source.IsLocal);
            if (source.IsSecureConnection)
            {
                Func<HttpRequestMessage, X509Certificate2> certificate = r =>
                {
                    try { return source.GetClientCertificate(); } catch { return null; }
                };
                request.Properties[HttpPropertyKeys.RetrieveClientCertificateDelegateKey] = certificate;
            }
            return request;
        }

        public static async Task WriteResponseAsync(HttpResponseMessage response, HttpListenerResponse target, bool isHead)
        {
            target.StatusCode = (int)response.StatusCode;
            if (!string.IsNullOrEmpty(response.ReasonPhrase))
                target.StatusDescription = response.ReasonPhrase;
            CopyHeaders(response.Headers, target);
            var content = response.Content;
            if (content == null)
            {
                target.ContentLength64 = 0;
                return;
            }
            var length = content.Headers.ContentLength;
            CopyHeaders(content.Headers, target);
            if (length.HasValue)
                target.ContentLength64 = length.Value;
            else
                target.SendChunked = true;
            if (!isHead)
                await content.CopyToAsync(target.OutputStream).ConfigureAwait(false);
        }

        private static void CopyHeaders(HttpHeaders headers, HttpListenerResponse target)
        {
            foreach (var header in headers)
            {
                switch (header.Key.ToLowerInvariant())
                {
                    case "content-length":
                    case "keep-alive":
                        break;
                    case "content-type":
                        target.ContentType = string.Join(", ", header.Value);
                        break;
                    case "transfer-encoding":
                        target.SendChunked = string.Join(",", header.Value).IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0;
                        break;
                    case "connection":
                        if (string.Join(",", header.Value).IndexOf("close", StringComparison.OrdinalIgnoreCase) >= 0)
                            target.KeepAlive = false;
                        break;
                    default:
                        foreach (var value in header.Value)
                        {
                            try { target.AppendHeader(header.Key, value); } catch (ArgumentException) { }
                        }
                        break;
                }
            }
        }
    }
}
