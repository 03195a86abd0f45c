/*
 * Hosts the agent as a Windows service through Topshelf. Run blocks inside HostFactory.Run, which
 * builds a TopShelfServiceControl and forwards start and stop to it, and registers the service to
 * start automatically under LocalSystem and receive system shutdown. Exceptions reported by the
 * host are written to a standalone critical-error log file. When Run returns, the Topshelf exit
 * code is logged and becomes the process exit code.
 */
using System;
using System.IO;
using Brimerel.Agent.Service.Constants;
using Brimerel.Agent.Service.Model.Util;
using Topshelf;

namespace Brimerel.Agent.Service.Startup
{
    public  class TopshelfManager
    {
        public static void Run()
        {
            //  Instead of using service configurator install to Windows Services, we will switch to use topshelf run as windows services(20160826)
            var exitCode = HostFactory.Run(configurator =>
            {
                configurator.Service<TopShelfServiceControl>(settings =>
                {
                    settings.ConstructUsing(name => new TopShelfServiceControl());
                    settings.WhenStarted((svc, hostControl) => svc.Start(hostControl));
                    settings.WhenStopped((svc, hostControl) => svc.Stop(hostControl));
                });

                configurator.SetServiceName("Brimerel.AlmanacAgent.Service");
                configurator.SetDisplayName("Brimerel Almanac Agent Service");
                configurator.SetDescription("Connect Rallarel Instruments to the cloud to enable remote health and status monitoring");
                configurator.StartAutomatically();
                configurator.EnableShutdown();
                configurator.RunAsLocalSystem();
                
                configurator.OnException((ex) =>
                    HandleUnhandledServiceException(ex));
                // Topshelf allows 120 seconds for Start and 45 seconds for Stop to finish.
                configurator.SetStartTimeout(TimeSpan.FromSeconds(120));
                configurator.SetStopTimeout(TimeSpan.FromSeconds(45));
            });

            var exitCodeValue = (int)exitCode; 
            TopShelfServiceControl.LogMessageOnExit(exitCode);

            // Setting Environment.ExitCode makes the Topshelf result the exit code the process
            // reports when it ends.
            Environment.ExitCode = exitCodeValue;
        }

        private static void HandleUnhandledServiceException(Exception ex)
        {
           WriteUnhandledException(ex, "topshelfmanager");
        }

        /// <summary>
        /// Writes the exception text straight to its own file in the agent log folder, outside the
        /// normal notifier path, and overwrites any file with the same name.
        /// </summary>
        public static void WriteUnhandledException(Exception ex, string source)
        {
            const string message = "[Critial] An unhandled exception was thrown from {0}:\n\n{1}";
            var text = string.Format(message, source, ex);
            // Three characters from a new GUID keep two crashes from the same source in the same
            // second from sharing a file name, giving a name such as
            // _icagent_service_criticalerror_topshelfmanager_<yyyyMMdd_HHmmss>_<3 hex chars>.log
            // in local time.
            var randomString = Guid.NewGuid().ToString().Substring(0, 3);
            File.WriteAllText(Path.Combine(ICAgentPaths.CloudAgentLogPath(), string.Format("_icagent_service_criticalerror_{0}_{1:yyyyMMdd_HHmmss}_{2}.log", source, DateTime.Now, randomString)), text);
        }
    }
}
