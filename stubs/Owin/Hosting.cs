// Stand-in for Microsoft.Owin.Hosting (WebApp, StartOptions; not served): builds the IAppBuilder pipeline and
// serves it on the options' URLs through HttpListenerBridge.
using System;
using System.Collections.Generic;
using Microsoft.Owin.Builder;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public class StartOptions
    {
        public StartOptions()
        {
        }

        public StartOptions(string url)
        {
            Urls.Add(url);
        }

        public IList<string> Urls { get; } = new List<string>();
    }

    public static class WebApp
    {
        public static IDisposable Start(string url, Action<IAppBuilder> startup) => Start(new StartOptions(url), startup);

        public static IDisposable Start(StartOptions options, Action<IAppBuilder> startup)
        {
            var builder = new AppBuilder();
            startup(builder);
            var app = builder.Build();
            var host = new HttpListenerBridge(context => app(new OwinRequest(context)));
            // Unlike Microsoft.Owin, a URL that cannot be served is skipped unless all fail.
            host.Start(options.Urls);
            return host;
        }
    }
}
