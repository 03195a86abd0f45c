/*
 * Hosts the agent's local HTTP API. Start launches an OWIN self-host on loopback HTTP and HTTPS
 * URLs and applies a CORS policy. It then wires Web API, a SignalR branch and a second HTTPS
 * self-host server, all resolving dependencies from the Autofac lifetime scope passed to Start.
 * RegisterControllersAndSigalR is static and works on a ContainerBuilder, so it belongs to
 * building the container, before any scope exists to hand to Start. Dispose stops the OWIN host
 * first and then blocks until the self-host server has closed.
 */
using Autofac;
using Autofac.Integration.SignalR;
using Autofac.Integration.WebApi;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System;
using System.Net.Http.Formatting;
using System.Reflection;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Web.Cors;
using System.Web.Http;
using System.Web.Http.Dependencies;
using System.Web.Http.SelfHost;
using Brimerel.Adapt.Health.Contracts.SerializationHelper;
using Brimerel.Agent.Service.SignalRHub;
using Brimerel.Agent.Service.Startup;

namespace Brimerel.Agent.Service.AgentApi
{
    using Owin;
    using Brimerel.Agent.Service.Util;


    internal class AgentWebHost : IDisposable
    {
        /// <summary>
        /// Handle returned by WebApp.Start; disposing it stops the OWIN listeners.
        /// </summary>
        private IDisposable _webApp;
        /// <summary>
        /// Set in ConfigureHttps; stays null if the HttpSelfHostServer constructor throws, and
        /// Dispose's null-conditional call allows for that.
        /// </summary>
        HttpSelfHostServer server;

        public void Start(ILifetimeScope scope)
        {
            // Start OWIN host 
            _webApp = WebApp.Start(new Microsoft.Owin.Hosting.StartOptions { Urls = { "http://127.0.0.1:42830", "https://127.0.0.1:42828" } }, appBuilder =>
              {
                  // Allow cross origin requests for brimerel:// protocol calls,
                  //It is for CloudToDevice Direct Communication
                  // For security, we make sure only our page can load it
                  var policy = new CorsPolicy
                  {
                      AllowAnyHeader = true,
                      AllowAnyMethod = true,
                      SupportsCredentials = true 
                  };
                  // Only requests whose Origin equals this exact string receive CORS headers;
                  // other origins get none.
                  policy.Origins.Add("brimerel://almanac");
                  // The resolver hands back the same policy object for every request.
                  appBuilder.UseCors(
                      new CorsOptions
                      {
                          PolicyProvider = new CorsPolicyProvider
                          {
                              PolicyResolver = context => Task.FromResult(policy)
                          }
                      });


                // Web API is added to the pipeline before the /signalr branch. ConfigureHttps
                // opens its own server synchronously while Start is still running.
                ConfigureWebApi(appBuilder, scope);
                ConfigureSignalR(appBuilder, scope);
                ConfigureHttps(appBuilder, scope);
            });


        }

        public void Dispose()
        {
            _webApp?.Dispose();
            // Wait blocks Dispose until the self-host server has shut down.
            server?.CloseAsync().Wait();
        }

        private void ConfigureHttps(IAppBuilder appBuilder, ILifetimeScope scope)
        {
            var configuration = new HttpSelfHostConfiguration("https://127.0.0.1:42828")
            { ClientCredentialType = HttpClientCredentialType.None };

            configuration.MapHttpAttributeRoutes();
            // 128 * 1024 = 131072 bytes is the largest request message this server accepts.
            configuration.MaxReceivedMessageSize = (long)128 * 1024;  // 128K
            configuration.DependencyResolver = new AutofacWebApiDependencyResolver(scope);
            appBuilder.UseAutofacMiddleware(scope);
            appBuilder.UseAutofacWebApi(configuration);


            try
            {
                server = new HttpSelfHostServer(configuration);
                // Wait makes startup block until the listener opens. Failures surface wrapped in
                // an AggregateException, which is why the catch reports GetBaseException.
                server.OpenAsync().Wait();
                Console.WriteLine("Listening on https://127.0.0.1:42828...\n");
            }
            catch (Exception e)
            {
                // The error is reported but not rethrown, so Start continues and the OWIN host
                // stays up without this server.
                ProgressNotifier.Instance.RaiseNotifyError("ServiceStartup", e.GetBaseException(), "Could not start server https://127.0.0.1:42828");
            }
        }

        public void ConfigureWebApi(IAppBuilder appBuilder, ILifetimeScope scope)
        {
            // This configuration is separate from the HTTPS server's, so the JSON settings below
            // apply only to the OWIN pipeline.
            HttpConfiguration config = new HttpConfiguration();

            // This will discover the controllers  in that assembly
            config.MapHttpAttributeRoutes();

            var formatter = new JsonMediaTypeFormatter();


            var settings = formatter.SerializerSettings;
            // Property names are written in camelCase; for example, InstrumentName becomes
            // instrumentName.
            settings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            // Null and default values are written instead of omitted, so responses keep such
            // properties.
            settings.NullValueHandling = NullValueHandling.Include;
            settings.DefaultValueHandling = DefaultValueHandling.Include;
            settings.Converters.Add(new StringEnumConverter());
            settings.Converters.Add(new SignatureJsonConverter());
            settings.Converters.Add(new SignatureDataConverter());

            // Clearing the defaults leaves this JSON formatter as the only one, for both reading
            // and writing.
            config.Formatters.Clear();
            config.Formatters.Add(formatter);

            config.DependencyResolver = new AutofacWebApiDependencyResolver(scope);
            appBuilder.UseAutofacMiddleware(scope);
            appBuilder.UseAutofacWebApi(config);

            SwaggerConfig.Register(config);

            ProgressNotifier.Instance.RaiseNotifyLogOnly("ServiceStartup", "STARTUP STEP Swagger: http://127.0.0.1:42830/swagger");

            appBuilder.UseWebApi(config);
        }

        private void ConfigureSignalR(IAppBuilder appBuilder, ILifetimeScope scope)
        {
            appBuilder.Map("/signalr", map =>
            {
                var resolver = new AutofacDependencyResolver(scope);
                var hubConfiguration = new HubConfiguration
                {
                    Resolver = resolver,
                    EnableDetailedErrors = true,
                    EnableJavaScriptProxies = true
                };

                // GlobalHost is pointed at the same resolver so that SignalR code going through
                // GlobalHost also resolves from the Autofac scope.
                GlobalHost.DependencyResolver = resolver;

                map.UseAutofacMiddleware(scope);
                map.UseErrorPage();

                //This will create Signalr end points
                //Infact signalr will callback 127.0.0.1/signalr/start
                map.RunSignalR(hubConfiguration);
            });
        }

       
        public static void RegisterControllersAndSigalR (ContainerBuilder  builder)
        {
            NotificationMediator.Initialize();
           
            // Only controllers and hubs in the executing assembly are registered.
            builder.RegisterApiControllers(Assembly.GetExecutingAssembly());
            builder.RegisterHubs(Assembly.GetExecutingAssembly());
           
           
        }
    }
}
