/*
 * Drives the agent's self-upgrade. It compares the installed version held in the app-state store
 * with the cloud version, refreshes cached gateway version data and a forced-upgrade deadline, and
 * then either starts an update or announces the new version. UpgradeToLatestVersion subscribes
 * HandleUpgradeStatusChanged before it starts a check. The handler turns status changes into
 * progress notifications and unsubscribes itself after completion or an error. CaptureServiceInfo
 * builds a snapshot from the store and the gateway, and uses cached gateway keys when the call
 * fails. FillGatewayApiVersion and UpdateCloudVersionInfo both write those keys.
 */
using System;
using Newtonsoft.Json;
using Brimerel.Adapt.BaseModel;
using Brimerel.Agent.CheckForUpdates;
using Brimerel.Agent.CheckForUpdates.Logic;
using Brimerel.Agent.Service.AgentUpdater;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Agent.Service.Startup;
using Brimerel.ICSCommon.ApiClient;
using Autofac;
using Brimerel.Agent.Service.Model.General;

namespace Brimerel.Agent.Service.Logic
{
    public class AgentServiceUpgradeManager : IAgentServiceUpgradeManager
    {
        /// <summary>
        /// Source tag attached to every log and error notification raised by this class.
        /// </summary>
        private const string _source = "AgentServiceUpgradeManager";
        private readonly IGwClientFactory _gwClientFactory;
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IUpdateManager _updateManager;
        private readonly ICloudConnectionManager _connectionManager;
        private readonly IAgentServiceStateManager _agentServiceStateManager;
        private readonly IProgressNotifier _progressNotifier;
        private bool _isBusyEventSubscribed
        {
            get;
            set;
        }
        /// <summary>
        /// Set by UpgradeToLatestVersion and passed to ConstructUpdaterArgs when the check starts,
        /// so it reflects the latest call that got past the busy check.
        /// </summary>
        private bool _isManuallyTriggered;

        public AgentServiceUpgradeManager(
            ILocalAgentDb localAgentDb,
            IGwClientFactory gwClientFactory,
            IUpdateManager updateManager,
            ICloudConnectionManager connectionManager,
            IAgentServiceStateManager agentServiceStateManager,
            IProgressNotifier progressNotifier)
        {
            _localAgentDb = localAgentDb;
            _gwClientFactory = gwClientFactory;
            _updateManager = updateManager;
            _connectionManager = connectionManager;
            _agentServiceStateManager = agentServiceStateManager;
            _progressNotifier = progressNotifier;
        }

        /// <summary>
        /// Attaches HandleUpgradeStatusChanged Action to OnUpgradeStatusChanged
        /// </summary>
        public void StartListeningToUpdateManager()
        {
            // Removing first leaves a single subscription however often this is called; removing a
            // handler that isn't attached does nothing, so the first call is harmless.
            _updateManager.OnUpgradeStatusChanged -= HandleUpgradeStatusChanged;
            _updateManager.OnUpgradeStatusChanged += HandleUpgradeStatusChanged;
        }

        /// <summary>
        /// Handler to listen for update manager event and  to raise teh notification accordingly.
        /// </summary>
        /// <param name="e">Event args contains the current update status.</param>
        /// <param name="error">Error message if any.</param>
        public void HandleUpgradeStatusChanged(UpgradeStatusEventArgs e, string error)
        {
            // Any exception is reported through RaiseNotifyError and is not thrown back to the
            // update manager that raised the event.
            try
            {
                _progressNotifier.RaiseNotifyLogOnly(_source, $"HandleUpgradeStatusChanged triggered with : {e.UpgradeStatus} state. ");

                // Statuses other than the three handled below are only logged.
                switch (e.UpgradeStatus)
                {
                    case UpdateToWixStatus.CheckingForUpdates:
                        _progressNotifier.RaiseNotifyUpgradeProgressEvent(AgentUpgradeStatus.CheckingForUpdate);
                        break;
                    case UpdateToWixStatus.Completed:
                        // On completion the upgrade flag is recorded and both dates are cleared.
                        // UpdateCloudVersionInfo then computes a fresh forced-upgrade date for the
                        // next release, and CaptureServiceInfo reads the last upgrade date as
                        // DateTime.MinValue.
                        _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem { Key = "AgentServiceUpgradePerformed", Value = "True" });
                        _progressNotifier.RaiseNotifyUpgradeProgressEvent(AgentUpgradeStatus.Completed);
                        _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem { Key = "AgentServiceForceUpgradeDate", Value = null });
                        _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem { Key = "AgentServiceLastUpgradeDate", Value = null });
                        // This ends listening for the current run; the next UpgradeToLatestVersion
                        // subscribes again.
                        _updateManager.OnUpgradeStatusChanged -= HandleUpgradeStatusChanged;
                        break;
                    case UpdateToWixStatus.DownloadingInstaller:
                        _progressNotifier.RaiseNotifyUpgradeProgressEvent(AgentUpgradeStatus.Downloading);
                        break;
                }

                // Checked apart from the status, so an error sent with any status, Completed
                // included, raises an Error notification and unsubscribes.
                if (!string.IsNullOrWhiteSpace(error))
                {
                    _progressNotifier.RaiseNotifyUpgradeProgressEvent(AgentUpgradeStatus.Error);
                    _progressNotifier.RaiseNotifyLogOnly(_source, $"Upgrade error: {error}");
                    _updateManager.OnUpgradeStatusChanged -= HandleUpgradeStatusChanged;
                }
            }
            catch (Exception exception)
            {
                _progressNotifier.RaiseNotifyError(
                    _source, exception, "Exception on HandleUpgradeStatusChanged Handler",
                    nameof(HandleUpgradeStatusChanged));
            }
        }

        /// <summary>
        /// Returns service info consists of service version, app upgrad, forcegrad, apiversion and release date.
        /// </summary>
        /// <returns></returns>
        public ServiceInfo CaptureServiceInfo()
        {
            var result = new ServiceInfo();

            // A blank stored value becomes DateTime.MinValue; a non-blank value that isn't a date
            // makes DateTime.Parse throw out of this method.
            var value = _localAgentDb.LocalAppStateDal.GetByKey("AgentServiceLastUpgradeDate").Value;
            result.AgentServiceLastUpgradeDate = string.IsNullOrWhiteSpace(value)
                ? DateTime.MinValue
                : DateTime.Parse(value);

            // Unlike the last upgrade date, a blank or unparsable forced-upgrade date gives null
            // and no exception.
            var forceUpgradeDate = _localAgentDb.LocalAppStateDal.GetByKey("AgentServiceForceUpgradeDate").Value;
            if (string.IsNullOrWhiteSpace(forceUpgradeDate))
            {
                result.ForceUpgradeDate = null;
            }
            else
            {
                if (DateTime.TryParse(forceUpgradeDate, out DateTime parsedForceUpgradeDate))
                {
                    result.ForceUpgradeDate = parsedForceUpgradeDate;
                }
                else
                {
                    result.ForceUpgradeDate = null;
                }
            }

            result.AgentServiceVersion = AgentAssemblyVersion.CurrentAppVersion();

            result.TfcEnvironment = AgentServiceConfiguration.TfcEnvironment;
            result.GatewayApiUrl = AdaptLinkHelper.Instance.IroncladGatewayApiUrl();
            result.SerialNumber = _localAgentDb.LocalAppStateDal.GetByKey("SerialNumber").Value;

            var instSettings = _localAgentDb.InstSettingsDal.Get();
            result.IsAlmanacEnabled = instSettings.IsAlmanacEnabled;
            result.AgentLoginStatus = _localAgentDb.LocalAppStateDal.GetByKey("AgentLoginStatus").Value;

            // Gateway fields come last: they are taken from the live gateway if it answers,
            // otherwise from cached app-state values.
            FillGatewayApiVersion(result);
            _progressNotifier.RaiseNotifyLogOnly(_source, $"CaptureServiceInfo results :" + $"{result?.AgentServiceLastUpgradeDate}" + $" , {result?.AgentServiceVersion}" + $", {result?.ForceUpgradeDate}" + $", {result?.IsAlmanacEnabled}" + $"{result?.GatewayApiVersion}");
            return result;
        }


        /// <summary>
        ///  Fill gateway version info if success else capture local db value of gateway version info to the result
        /// </summary>
        /// <param name="result">result</param>
        private void FillGatewayApiVersion(ServiceInfo result)
        {
            // The live response wins when the call succeeds; otherwise values cached by an earlier
            // successful call are used.
            var gwVersionInfo = _gwClientFactory.GwVersionInfo();
            if (gwVersionInfo.IsSuccess)
            {
                _progressNotifier.RaiseNotifyLogOnly(_source, $"FillGatewayApiVersion called with : {gwVersionInfo.Result}");
                result.GatewayApiReleaseDate = gwVersionInfo.Result.ReleaseDate;
                result.GatewayApiVersion = gwVersionInfo.Result.CurrentVersion;
                result.MinimumAgentSupported = gwVersionInfo.Result?.MinimumAgentSupported;

                var storedGatewayApiVersion = _localAgentDb.LocalAppStateDal.GetByKey("GatewayApiVersion").Value;

                // The cache is rewritten only when nothing is stored or the version string
                // differs. An unchanged version skips all three writes, even if the release date
                // or minimum agent changed.
                if (string.IsNullOrWhiteSpace(storedGatewayApiVersion) || !storedGatewayApiVersion.Equals(result.GatewayApiVersion))
                {
                    _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem { Key = "GatewayApiVersion", Value = result.GatewayApiVersion });
                    // The release date is stored with ToString and read back with DateTime.Parse
                    // in the failure branch below.
                    _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem { Key = "GatewayApiReleaseDate", Value = result.GatewayApiReleaseDate.ToString() });
                    _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem { Key = "MinimumAgentSupported", Value = result.MinimumAgentSupported });
                }
            }
            else
            {
                _progressNotifier.RaiseNotifyLogOnly(_source, $"service info reading from DB");
                var gatewayApiReleaseDate = _localAgentDb.LocalAppStateDal.GetByKey("GatewayApiReleaseDate").Value;
                // A blank cached date reads as DateTime.MinValue, the same as the last upgrade
                // date.
                result.GatewayApiReleaseDate = string.IsNullOrWhiteSpace(gatewayApiReleaseDate)
                    ? DateTime.MinValue
                    : DateTime.Parse(gatewayApiReleaseDate);
                result.GatewayApiVersion = _localAgentDb.LocalAppStateDal.GetByKey("GatewayApiVersion").Value;
                result.MinimumAgentSupported = _localAgentDb.LocalAppStateDal.GetByKey("MinimumAgentSupported").Value;
            }
        }

        /// <summary>
        ///  Update Cloud Version info to local DB if gateway info exists and forceupgradedatetime exists.
        /// </summary>
        /// <param name="updateForceUpgradeDateTime">updateForceUpgradeDateTime</param>
        public void UpdateCloudVersionInfo(bool updateForceUpgradeDateTime = true)
        {
            // The gateway cache is refreshed only when the call succeeds with a result; a failure
            // keeps the earlier cached values.
            var gwResult = _gwClientFactory.GwVersionInfo();
            if (gwResult.IsSuccess && gwResult.Result != null)
            {
                _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem { Key = "GatewayApiVersion", Value = gwResult.Result.CurrentVersion });
                _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem { Key = "GatewayApiReleaseDate", Value = gwResult.Result.ReleaseDate.ToString() });
                _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem { Key = "MinimumAgentSupported", Value = gwResult.Result.MinimumAgentSupported });
            }

            // The forced-upgrade date is set once and kept until a completed upgrade clears it;
            // passing false skips this step.
            if (updateForceUpgradeDateTime && string.IsNullOrWhiteSpace(_localAgentDb.LocalAppStateDal.GetByKey("AgentServiceForceUpgradeDate").Value))
            {
                // The deadline is the gateway release date plus 30 days, so a release on day 0
                // forces the upgrade from day 30. With no gateway result the value is null and
                // ToString stores an empty string, so the next call tries again.
                var forceUpgradeDateTime = gwResult.Result?.ReleaseDate.AddDays(30);
                _progressNotifier.RaiseNotifyLogOnly(_source, $"Updated forceUpgradeDateTime to : {forceUpgradeDateTime}");
                _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem { Key = "AgentServiceForceUpgradeDate", Value = forceUpgradeDateTime.ToString() });
            }
        }

        /// <summary>
        /// Returns whether upgrade is Required
        /// </summary>
        /// <returns>returns whether upgrade is required</returns>
        public bool GetIsUpgradeRequired()
        {
            // Any exception from the version check reaches the caller as its innermost exception,
            // not the outer wrapper.
            try
            {
                return IsNewCloudVersionAvailable();
            }
            catch (Exception e)
            {
                throw e.GetBaseException();
            }
        }

        /// <summary>
        /// Updates the CloudVersionInfo and proceeds with upgrade if not is inactive else notifies the ServiceInfo as newversion is found.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public void CheckForUpgrade()
        {
            // Nothing happens unless the cloud version is newer than the installed one.
            if (IsNewCloudVersionAvailable())
            {
                // Refreshing first means the service info announced below already carries the new
                // gateway data and forced-upgrade date.
                UpdateCloudVersionInfo();
                var instSettings = _localAgentDb.InstSettingsDal.Load();
                _progressNotifier.RaiseNotifyLogOnly(_source, $"CheckForUpgrade called with AutoUpgrade: {instSettings.AutoUpgradeIsEnabled}");
                // With auto-upgrade on, the update starts as a non-manual run; otherwise the user
                // is only notified, with a fresh service info snapshot.
                if (instSettings.AutoUpgradeIsEnabled)
                {
                    UpgradeToLatestVersion(false);
                }
                else
                {
                    var serviceInfo = CaptureServiceInfo();
                    _progressNotifier.RaiseNotifyNewVersion(serviceInfo);
                }
            }
        }

        /// <summary>
        ///  Starts the upgrade check when the agent is ready, otherwise reschedules the upgrade trigger timer.
        /// </summary>
        public void UpgradeToLatestVersion( bool isManuallyTiggered)
        {
            // If a check or update is already running, the call does nothing, so the manual flag
            // of the running update is not overwritten.
            if (_updateManager.IsCheckingForUpdates || _updateManager.IsApplyingUpdate)
            {
                return;
            }

            _isManuallyTriggered = isManuallyTiggered;
            // Any state other than Ready defers the work: the trigger timer is rescheduled through
            // the container and no check starts.
            var state = _agentServiceStateManager.GetAgentServiceState();
            // if the agent state is not ready, schedule the next update and skip the update check process.
            if (state != LocalAgentState.Ready)
            {
                AgentDIBootstraper.DIContainer.Resolve<ICheckForWixUpdatesTimer>().ChangeUpgradeTriggerTimer();
                return;
            }

            // Subscribing before the check starts ensures that status events raised during
            // CheckForWixUpdates reach the handler.
            StartListeningToUpdateManager();
            _updateManager.CheckForWixUpdates(ConstructUpdaterArgs.GetArgs(_isManuallyTriggered));
        }

        /// <summary>
        /// Gets IsNewCloudVersionAvailable
        /// </summary>
        /// <returns> new version available or not</returns>
        private bool IsNewCloudVersionAvailable()
        {
            // The installed version is parsed from the SentIsInstalledEvent entry with
            // System.Version, which throws on a blank or malformed value.
            var appInstalledVersion = new System.Version(_localAgentDb.LocalAppStateDal.GetByKey("SentIsInstalledEvent").Value);
            var cloudVersion = _updateManager.GetCloudVersion();
            // Only a strictly newer cloud version counts: installed 2.3 with cloud 2.4 returns
            // true, and equal versions return false.
            if (cloudVersion.CompareTo(appInstalledVersion) > 0)
            {
                return true;
            }
            return false;
        }

    }
}
