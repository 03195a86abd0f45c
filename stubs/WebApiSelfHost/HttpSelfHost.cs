// Stand-in for System.Web.Http.SelfHost (package Microsoft.AspNet.WebApi.SelfHost, not served; Mono's copy is
// Web API 1 and lacks ClientCredentialType): serves the base address through the HttpListener bridge.
// ClientCredentialType is only recorded; MaxReceivedMessageSize is enforced (413).
using System;
using System.Net;
using System.Net.Http;
using System.ServiceModel;
using System.Threading.Tasks;
using Microsoft.Owin.Hosting;

namespace System.Web.Http.SelfHost
{
    public class HttpSelfHostConfiguration : HttpConfiguration
    {
        public HttpSelfHostConfiguration(string baseAddress)
            : this(new Uri(baseAddress, UriKind.Absolute))
        {
        }

        public HttpSelfHostConfiguration(Uri baseAddress)
            : base(new HttpRouteCollection(baseAddress.AbsolutePath))
        {
            BaseAddress = baseAddress;
        }

        public Uri BaseAddress { get; }

        public HttpClientCredentialType ClientCredentialType { get; set; }

        public long MaxReceivedMessageSize { get; set; } = 65536;
    }

    public class HttpSelfHostServer : HttpServer
    {
        private readonly HttpSelfHostConfiguration _configuration;
        private readonly HttpMessageInvoker _invoker;
        private HttpListenerBridge _host;

        public HttpSelfHostServer(HttpSelfHostConfiguration configuration)
            : base(configuration)
        {
            _configuration = configuration;
            _invoker = new HttpMessageInvoker(this, false);
        }

        public Task OpenAsync()
        {
            try
            {
                var host = new HttpListenerBridge(Serve);
                host.Start(new[] { _configuration.BaseAddress.AbsoluteUri });
                _host = host;
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        public Task CloseAsync()
        {
            _host?.Dispose();
            _host = null;
            return Task.CompletedTask;
        }

        private Task Serve(HttpListenerContext context)
        {
            // Only the declared Content-Length is checked, so a chunked body of any size passes,
            // whereas the real self-host counts the bytes it actually receives.
            if (context.Request.ContentLength64 > _configuration.MaxReceivedMessageSize)
                return HttpListenerBridge.TryWriteTextAsync(context.Response, 413, "Request Entity Too Large");
            return HttpListenerBridge.ServeAsync(_invoker, context);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                CloseAsync();
            base.Dispose(disposing);
        }
    }
}
