// Stand-in for Owin.IAppBuilder (package Owin) and the Microsoft.Owin request/builder types (not served):
// a small middleware pipeline over System.Net.HttpListener requests.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }

        // Adds a middleware; it calls the Func<Task> to pass the request on.
        IAppBuilder Use(Func<IOwinRequest, Func<Task>, Task> middleware);

        // Terminal handler of this (Map'ed) branch; the string is the request path relative to the Map prefix.
        void Run(Func<HttpListenerContext, string, Task> handler);

        IAppBuilder New();

        Func<IOwinRequest, Task> Build();
    }
}

namespace Microsoft.Owin
{
    public interface IOwinRequest
    {
        HttpListenerContext Context { get; }
        IDictionary<string, object> Environment { get; }
        string Method { get; }
        NameValueCollection Headers { get; }
        string PathBase { get; set; }
        string Path { get; set; }
    }

    public class OwinRequest : IOwinRequest
    {
        public OwinRequest(HttpListenerContext context)
        {
            Context = context;
            Path = context.Request.Url.AbsolutePath;
            PathBase = "";
        }

        public HttpListenerContext Context { get; }
        public IDictionary<string, object> Environment { get; } = new Dictionary<string, object>();
        public string Method => Context.Request.HttpMethod;
        public NameValueCollection Headers => Context.Request.Headers;
        public string PathBase { get; set; }
        public string Path { get; set; }
    }
}

namespace Microsoft.Owin.Builder
{
    using global::Owin;

    public class AppBuilder : IAppBuilder
    {
        private readonly List<Func<IOwinRequest, Func<Task>, Task>> _middleware = new List<Func<IOwinRequest, Func<Task>, Task>>();

        public AppBuilder(IDictionary<string, object> properties = null)
        {
            Properties = properties ?? new Dictionary<string, object>();
        }

        public IDictionary<string, object> Properties { get; }

        public IAppBuilder Use(Func<IOwinRequest, Func<Task>, Task> middleware)
        {
            _middleware.Add(middleware);
            return this;
        }

        public void Run(Func<HttpListenerContext, string, Task> handler)
        {
            Use((request, next) => handler(request.Context, request.Path));
        }

        public IAppBuilder New() => new AppBuilder(Properties);

        // Chains the middleware in the order added; a request nobody answers gets 404.
        public Func<IOwinRequest, Task> Build()
        {
            Func<IOwinRequest, Task> app = request =>
            {
                request.Context.Response.StatusCode = 404;
                return Task.CompletedTask;
            };
            for (int i = _middleware.Count - 1; i >= 0; i--)
            {
                var middleware = _middleware[i];
                var next = app;
                app = request => middleware(request, () => next(request));
            }
            return app;
        }
    }
}
