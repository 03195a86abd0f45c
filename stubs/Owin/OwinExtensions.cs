// Stand-in for the IAppBuilder extensions of Microsoft.Owin (Map), Microsoft.Owin.Cors (UseCors),
// Microsoft.Owin.Diagnostics (UseErrorPage), Microsoft.AspNet.WebApi.Owin (UseWebApi), Autofac.Owin
// (UseAutofacMiddleware) and Autofac.WebApi2.Owin (UseAutofacWebApi); none of them is served.
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Hosting;
using Autofac;
using Autofac.Integration.WebApi;
using Microsoft.Owin;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Hosting;

namespace Owin
{
    public static class MapExtensions
    {
        // Requests under pathMatch go to the branch, with the prefix moved from Path to PathBase.
        public static IAppBuilder Map(this IAppBuilder app, string pathMatch, Action<IAppBuilder> configuration)
        {
            // Katana's Map throws ArgumentException for a path ending in '/', whereas this stub
            // trims the slash and accepts it. The branch is also built lazily, on the first
            // matching request.
            pathMatch = pathMatch.TrimEnd('/');
            var branch = app.New();
            configuration(branch);
            var run = new Lazy<Func<IOwinRequest, Task>>(branch.Build);
            return app.Use(async (request, next) =>
            {
                var path = request.Path;
                if (!path.StartsWith(pathMatch, StringComparison.OrdinalIgnoreCase)
                    || (path.Length > pathMatch.Length && path[pathMatch.Length] != '/'))
                {
                    await next();
                    return;
                }
                var pathBase = request.PathBase;
                request.PathBase = pathBase + pathMatch;
                request.Path = path.Substring(pathMatch.Length);
                try
                {
                    await run.Value(request);
                }
                finally
                {
                    request.PathBase = pathBase;
                    request.Path = path;
                }
            });
        }
    }

    public static class WebApiAppBuilderExtensions
    {
        // Each request goes to Web API; when no route matches, on to the next middleware.
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            var invoker = new HttpMessageInvoker(new HttpServer(configuration), false);
            return app.Use(async (request, next) =>
            {
                var served = await HttpListenerBridge.ServeAsync(invoker, request.Context,
                    message => message.Properties[AutofacAppBuilderExtensions.OwinEnvironmentKey] = request.Environment, true);
                if (!served)
                    await next();
            });
        }
    }

    public static class ErrorPageExtensions
    {
        // An exception from later middleware is answered 500 with its text.
        public static IAppBuilder UseErrorPage(this IAppBuilder app)
        {
            // Microsoft.Owin.Diagnostics renders an HTML error page, whereas this stub writes the
            // exception text with status 500. If that write fails, the exception is rethrown.
            return app.Use(async (request, next) =>
            {
                Exception error = null;
                try
                {
                    await next();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                if (error != null && !await HttpListenerBridge.TryWriteTextAsync(request.Context.Response, 500, error.ToString()))
                    throw error;
            });
        }
    }

    public static class CorsExtensions
    {
        // Adds the Access-Control headers for allowed origins and answers preflight OPTIONS requests itself.
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            return app.Use(async (request, next) =>
            {
                var origin = request.Headers["Origin"];
                var policy = origin == null || options.PolicyProvider == null
                    ? null : await options.PolicyProvider.GetCorsPolicyAsync(request);
                if (policy == null)
                {
                    await next();
                    return;
                }
                var response = request.Context.Response;
                var allowed = policy.AllowAnyOrigin || policy.Origins.Contains(origin, StringComparer.OrdinalIgnoreCase);
                var requestedMethod = request.Headers["Access-Control-Request-Method"];
                if (request.Method == "OPTIONS" && requestedMethod != null)
                {
                    var requestedHeaders = request.Headers["Access-Control-Request-Headers"] ?? "";
                    var headers = requestedHeaders.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(h => h.Trim());
                    if (allowed
                        && (policy.AllowAnyMethod || policy.Methods.Contains(requestedMethod, StringComparer.OrdinalIgnoreCase))
                        && (policy.AllowAnyHeader || headers.All(h => policy.Headers.Contains(h, StringComparer.OrdinalIgnoreCase))))
                    {
                        AddOrigin(response, policy, origin);
                        response.AppendHeader("Access-Control-Allow-Methods", requestedMethod);
                        if (requestedHeaders.Length > 0)
                            response.AppendHeader("Access-Control-Allow-Headers", requestedHeaders);
                    }
                    response.StatusCode = 200;
                    response.ContentLength64 = 0;
                    return;
                }
                if (allowed)
                    AddOrigin(response, policy, origin);
                await next();
            });
        }

        private static void AddOrigin(System.Net.HttpListenerResponse response, System.Web.Cors.CorsPolicy policy, string origin)
        {
            response.AppendHeader("Access-Control-Allow-Origin", policy.AllowAnyOrigin && !policy.SupportsCredentials ? "*" : origin);
            if (policy.SupportsCredentials)
                response.AppendHeader("Access-Control-Allow-Credentials", "true");
        }
    }

    public static class AutofacAppBuilderExtensions
    {
        public const string LifetimeScopeKey = "autofac:OwinLifetimeScope";
        public const string OwinEnvironmentKey = "MS_OwinEnvironment";

        // Gives each request its own lifetime scope (tagged as a Web request) for the rest of the pipeline.
        public static IAppBuilder UseAutofacMiddleware(this IAppBuilder app, ILifetimeScope container)
        {
            // Unlike Autofac.Owin, which also adds the OWIN middleware registered in the
            // container, this stub only opens the per-request lifetime scope.
            return app.Use(async (request, next) =>
            {
                if (request.Environment.ContainsKey(LifetimeScopeKey))
                {
                    await next();
                    return;
                }
                using (var scope = container.BeginLifetimeScope(MatchingScopeLifetimeTags.RequestLifetimeScopeTag))
                {
                    request.Environment[LifetimeScopeKey] = scope;
                    try
                    {
                        await next();
                    }
                    finally
                    {
                        request.Environment.Remove(LifetimeScopeKey);
                    }
                }
            });
        }

        // Makes Web API use the request's OWIN lifetime scope as its dependency scope.
        public static IAppBuilder UseAutofacWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            if (!configuration.MessageHandlers.OfType<DependencyScopeHandler>().Any())
                configuration.MessageHandlers.Insert(0, new DependencyScopeHandler());
            return app;
        }

        private class DependencyScopeHandler : DelegatingHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                object environment;
                object scope = null;
                if (request.Properties.TryGetValue(OwinEnvironmentKey, out environment)
                    && (environment as System.Collections.Generic.IDictionary<string, object>)?.TryGetValue(LifetimeScopeKey, out scope) == true
                    && scope is ILifetimeScope)
                    request.Properties[HttpPropertyKeys.DependencyScope] = new AutofacWebApiDependencyScope((ILifetimeScope)scope);
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}
