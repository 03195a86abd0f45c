/*
 * Implements Topshelf's ServiceControl for the agent service. Start loads configuration, maps the
 * configured environment onto a link-helper environment, wires up progress logging and runs the
 * startup steps, returning false if any of them throws. Stop resolves its shutdown collaborators
 * from the shared DI container and runs each teardown step through TryTask, so a failing or slow
 * step is logged and the remaining steps still run. Start stores the host control in a static
 * field so that RequestStopService can stop the service from elsewhere. LogMessageOnExit reports
 * non-Ok Topshelf exit codes.
 */
using Agent.InstrumentConfigReporter.Acquisition;
using Autofac;
using System;
using System.Threading.Tasks;
using Brimerel.Agent.CheckForUpdates.Logic;
using Brimerel.Agent.InstrumentConfigReporter.Dal.AppConfig;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Logic;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Agent.Service.Util;
using Brimerel.ICSCommon.ApiClient;
using Brimerel.ICSCommon.Model.Basic;
using Brimerel.ICSCommon.Model.Inst;
using Topshelf;

namespace Brimerel.Agent.Service.Startup
{
    public class TopShelfServiceControl : ServiceControl
    {
        /// <summary>
        /// These collaborator fields are assigned only inside Stop, from the container, so they
        /// stay null until a shutdown begins.
        /// </summary>
        private static ITNGConfigurationManager _tngConfigurationManager;
        private static IServiceBundleLogbookManager _serviceBundleLogbookManager;
        private static IServiceBundleHistoryManager _serviceBundleHistoryManager;
        private static IRegistryWatcher _registryWatcher;
        private IDeviceConnectInstrumentState _dcInstrumentState;
        private ICmSiiIntrumentConfigurationResponse _cmSiiIntrumentConfigurationResponse;
        private IUpdateManager _updateManager;
        /// <summary>
        /// Set by Start and read by RequestStopService; it is null before Start runs.
        /// </summary>
        private static HostControl _hostControl;
        private static IInstrumentStatusTimer _instrumentStatusTimer;

        /// <summary>
        /// Source tag attached to every shutdown log entry, including the per-step timings written
        /// by TryTask.
        /// </summary>
        public const string ShutdownEventSource = "AGENT SHUTDOWN";

        #region Start

        public bool Start(HostControl hostControl)
        {
            _hostControl = hostControl;
            // Asks the host for one extra minute, which gives the configuration loading and
            // startup steps below more time to finish.
            hostControl.RequestAdditionalTime(TimeSpan.FromMinutes(1));

            //Setup environments.
            AgentConfigurationManager.LoadConfigurationSettings();
            // Must come after LoadConfigurationSettings because it reads TfcEnvironment. Its
            // return value is ignored.
            SetAgentEnvironment();

            // First step in the startup process to make sure it kicks off.
            ProgressNotifier.Instance.NotifyEvent += ICAgentLogger.HandleProgressNotification;

            // Also write progress to the console when no environment is set
            if (AgentServiceConfiguration.TfcEnvironment == TfcEnvironmentType.Not_Set)
            {
                // Console output is added only when no environment is configured, on top of the
                // file logger wired just above.
                ProgressNotifier.Instance.NotifyEvent += AgentConsoleLogger.LogProgressToConsole;
            }

            ProgressNotifier.Instance.RaiseNotifyLogOnly("ServiceStartup", "--------------------- Agent Service Start-up ---------------------");
            ProgressNotifier.Instance.RaiseNotifyLogOnly("ServiceStartup", "STARTUP STEP Agent Service version: " + AgentAssemblyVersion.CurrentAppVersion());

            // The three startup steps run in this order, and an exception thrown from any of them
            // skips the rest.
            try
            {
                AgentServiceStartup.StartupInit();

                AgentServiceStartup.MigrateIconToken();

                AgentServiceStartup.PostStartupInitAsync();

                ProgressNotifier.Instance.RaiseNotifyLogOnly("ServiceStartup", "---------------------- Start-up complete");
                return true;
            }
            catch (Exception e)
            {
                // Just ensure the exception gets logged. Ideally it wouldn't happen at all.
                ProgressNotifier.Instance.RaiseNotifyError("ServiceStartup", e, "Error during service startup", "Start");
                // Returning false reports a failed start to Topshelf; the exception has already
                // been logged.
                return false;
            }
        }

        /// <summary>
        /// Collapses the configured environment onto four link-helper environments. For example,
        /// Localhost maps to TFC_Dev, and QUALITY and Not_Set both map to On_Prem_QA. Any other
        /// value leaves AdaptLinkHelper uninitialized here, and the method always returns true.
        /// </summary>
        private bool SetAgentEnvironment()
        {
            switch (AgentServiceConfiguration.TfcEnvironment)
            {
                case TfcEnvironmentType.Not_Set:
                case TfcEnvironmentType.On_Prem_QA:
                case TfcEnvironmentType.QUALITY:
                    AdaptLinkHelper.InitializeInstance(TfcEnvironmentType.On_Prem_QA);
                    break;

                case TfcEnvironmentType.TFC_Dev:
                case TfcEnvironmentType.Localhost:
                    AdaptLinkHelper.InitializeInstance(TfcEnvironmentType.TFC_Dev);
                    break;

                case TfcEnvironmentType.On_Prem_CM_QA:
                    AdaptLinkHelper.InitializeInstance(TfcEnvironmentType.On_Prem_CM_QA);
                    break;

                case TfcEnvironmentType.PRODUCTION:
                    AdaptLinkHelper.InitializeInstance(TfcEnvironmentType.PRODUCTION);
                    break;

                default:
                    break;
            }
            return true;
        }

        #endregion Start

        #region Stop

        public bool Stop(HostControl hostControl)
        {
            try
            {
                // If any Resolve throws, control jumps to the catch below and every shutdown step
                // is skipped, yet Stop still returns true.
                _tngConfigurationManager = AgentDIBootstraper.DIContainer.Resolve<ITNGConfigurationManager>();
                _serviceBundleLogbookManager = AgentDIBootstraper.DIContainer.Resolve<IServiceBundleLogbookManager>();
                _serviceBundleHistoryManager = AgentDIBootstraper.DIContainer.Resolve<IServiceBundleHistoryManager>();
                _registryWatcher = AgentDIBootstraper.DIContainer.Resolve<IRegistryWatcher>();
                _instrumentStatusTimer = AgentDIBootstraper.DIContainer.Resolve<IInstrumentStatusTimer>();

                ProgressNotifier.Instance?.RaiseNotify("ServiceStartup", "Agent Service shutdown requested", ProgressNotifyColor.Blue);

                _dcInstrumentState = AgentDIBootstraper.DIContainer.Resolve<IDeviceConnectInstrumentState>();
                _cmSiiIntrumentConfigurationResponse = AgentDIBootstraper.DIContainer.Resolve<ICmSiiIntrumentConfigurationResponse>();
                _updateManager = AgentDIBootstraper.DIContainer.Resolve<IUpdateManager>();

                // Each step sits in its own TryTask, so its exception is logged and the next step
                // still runs.
                TryTask(() =>
                {
                    _tngConfigurationManager?.DeRegisterTngCommunicationManagerOnShutDown();
                }, "De-register TNG API");

                TryTask(() =>
                {
                    _tngConfigurationManager?.DeRegisterTngSignatureEventOnShutDown();
                }, "De-register TNG Signature Event");

                TryTask(() =>
                {
                    // This step has no timeout, so it runs inline and Stop waits for it to finish.
                    _cmSiiIntrumentConfigurationResponse?.KillChromeleonProcess();
                }, "Killing CM Monitor");

                TryTask(() =>
                {
                    // With generation in progress the message reads "...service bundle generation
                    // was in progress". If the upload flag is set, a resume hint is appended, and
                    // when both flags are set the text still says "generation" but also carries
                    // the hint.
                    if (IAConstants.IsServiceBundleGenerationInProgess || IAConstants.IsServiceBundleUploadInProgess)
                    {
                        string errorMessage = "Almanac Agent was disconnected while service bundle " +
                            (IAConstants.IsServiceBundleGenerationInProgess ? "generation" : "upload") + " was in progress";
                        if (IAConstants.IsServiceBundleUploadInProgess)
                        {
                            errorMessage += ". Reconnect agent to resume uploading";
                        }
                        // A failed status and a logbook entry are sent in both cases; the history
                        // record is written only when generation was in progress.
                        _serviceBundleLogbookManager.SendExecutionStatus(
                            ServiceBundleState.Failed,
                            ShareWithServiceType.Almanac,
                            null, null, errorMessage, null,
                            IAConstants.ServiceBundleName, IAConstants.ServiceBundleRequestedBy);
                        _serviceBundleLogbookManager.AddLogBookEntryForSBUpload(ShareWithServiceType.Almanac, errorMessage,
                            new UploadData() { ServiceBundleRequestedByUserName = ICAgentSettingsInstance.ActiveTfcUsername }, true);
                        if (IAConstants.IsServiceBundleGenerationInProgess)
                        {
                            _serviceBundleHistoryManager.InsertOrUpdateServiceBundleHistory(
                                IAConstants.RequestId,
                                IAConstants.ServiceBundleName,
                                IAConstants.ServiceBundleFullPath,
                                ServiceBundleState.Failed,
                                ShareWithServiceType.Almanac,
                                IAConstants.ServiceBundleRequestedBy,
                                IAConstants.ServiceBundleRequestByPrincipalId,
                                IAConstants.RequestTargetDay,
                                targettedDate: 0d,
                                IAConstants.MsSerialNumber,
                                false,
                                failedReason: errorMessage);
                        }
                    }
                }, "Check if Service bundle is running during shutdown", 5000);

                // This call is not wrapped in TryTask, so an exception here goes straight to the
                // outer catch and skips every later step, including AgentServiceStartup.Shutdown.
                _instrumentStatusTimer.Dispose();

                TryTask(() =>
                {
                    _dcInstrumentState.UpdateDCInstrumentStateToDashboard(null, true);
                }, "Sending offline state update to instrument dashboard", 5000);

                TryTask(() =>
                {
                    _serviceBundleLogbookManager?.UpdateStateOnAgentDisconnect();
                }, "Update agent state on disconnect", 5000);

                TryTask(() =>
                {
                    _registryWatcher?.CloseRegWatcher();
                }, "Unregister registry watcher for installed software");

                TryTask(() =>
                {
                    StartupHelper.RecordStartupShutdownEvent(AgentActivityType.Shutdown);
                }, "Record Shutdown", 5000);

                // Runs last, after every wrapped step has finished or hit its wait limit.
                AgentServiceStartup.Shutdown();
            }
            catch (Exception ex)
            {
                ProgressNotifier.Instance?.RaiseNotifyError(ShutdownEventSource, ex, "Error during Agent Service shutdown", "Stop");
            }

            // Returns true even after a logged error, so the host carries on stopping the service.
            return true;
        }

        /// <summary>
        /// With a positive timeout, the action runs on the thread pool and Stop waits at most that
        /// many milliseconds. A step that overruns keeps running while Stop moves on, and a fault
        /// that surfaces within the wait is rethrown by Wait and logged below. A timeout of 0 runs
        /// the action inline. Either way, the callback logs the name with the elapsed milliseconds
        /// it receives.
        /// </summary>
        private void TryTask(Action action, string name, int timeout = 0)
        {
            try
            {
                MeasureUtil.Measure(() =>
                {
                    if (timeout > 0)
                        Task.Run(action).Wait(timeout);
                    else
                        action.Invoke();
                }, (long el) => { ProgressNotifier.Instance.RaiseNotifyLogOnly(ShutdownEventSource, $"{name}, elasped: {el}ms"); });
            }
            catch (Exception e)
            {
                ProgressNotifier.Instance.RaiseNotifyError(ShutdownEventSource, e, "Shutdown error", "TryTask");
            }
        }

        public static void RequestStopService()
        {
            // Other code can call this statically to stop the service; it does nothing if Start
            // has not yet stored a host control.
            _hostControl?.Stop();
        }

        #endregion Stop

        /// <summary>
        /// Called on leaving the TopShelf startup context so that we can log any errors resulting
        /// in an non-0 exit code.
        /// </summary>
        /// <param name="topshelfExitCode"></param>
        public static void LogMessageOnExit(TopshelfExitCode topshelfExitCode)
        {
            try
            {
                // An Ok exit code skips the error logging, but the logger is still shut down.
                if (topshelfExitCode != TopshelfExitCode.Ok)
                {
                    // Should already be logged out from a failure during start/stop, but just in case...
                    string msg = $"Agent.Service exited with non-success code. Topshelf exit code: {topshelfExitCode}";
                    ICAgentLogger.Instance.Error(msg);

                    if (AgentServiceConfiguration.TfcEnvironment == TfcEnvironmentType.Not_Set)
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine(msg);
                        // Holds the process for three seconds so the red console message can be
                        // read before exit.
                        System.Threading.Thread.Sleep(3000);
                    }
                }

                // Shutting down log just in case it hadn't been
                ICAgentLogger.Instance?.Shutdown();
            }
            catch (Exception) { } // Something's already gone wrong here so don't risk another exception
        }
    }
}
