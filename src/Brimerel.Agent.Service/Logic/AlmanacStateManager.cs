/*
 * Switches the Almanac feature on or off. The new state goes to the gateway first, and only once
 * it is accepted is it saved to the local instrument settings and the in-memory IsAlmanacEnabled
 * flag. Enabling starts instrument status reporting and acquisition listening, then pushes device
 * status and configured instruments to the cloud. Disabling stops the status timer and updates the
 * dashboard instrument state. Failures come back as error text in LocalSimpleResult, not as
 * exceptions.
 */
using System;
using Autofac;
using Brimerel.Adapt.BaseModel;
using Brimerel.Agent.InstrumentConfigReporter.FoundationManager;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Startup;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Agent.Service.Model.General;
using global::Agent.InstrumentConfigReporter.Acquisition;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.Service.Logic
{
    public class AlmanacStateManager : IAlmanacStateManager
    {
        private const string EventSource = "AlmanacStateManager";
        private readonly IGwClientFactory _gwClientFactory;
        private readonly IProgressNotifier _progressNotifier;
        private IDeviceConnectInstrumentState _dcInstrumentState;
        private IFoundationUpdateInstrumetStatusOnCloud _foundationUpdateInstrumetStatusOnCloud;
        private readonly IInstrumentStatusTimer _instrumentStatusTimer;
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IAcquisitionListener _acquisitionListener;
        private readonly IUpdateInstrumentConfiguredToCloud _updateInstrumentConfiguredToCloud;
        /// <summary>
        /// Starts as true in memory; it changes only through SetAlmanacState or UpdateAlmanacState.
        /// </summary>
        public bool IsAlmanacEnabled { get; set; }  = true;

        public AlmanacStateManager(
            IGwClientFactory gwClientFactory,
            IProgressNotifier progressNotifier,
            IInstrumentStatusTimer instrumentStatusTimer,
            ILocalAgentDb localAgentDb,
            IAcquisitionListener acquisitionListener,
            IUpdateInstrumentConfiguredToCloud updateInstrumentConfiguredToCloud)
        {
            _gwClientFactory = gwClientFactory;
            _progressNotifier = progressNotifier;
            _instrumentStatusTimer = instrumentStatusTimer;
            _localAgentDb = localAgentDb;
            _acquisitionListener = acquisitionListener;
            _updateInstrumentConfiguredToCloud = updateInstrumentConfiguredToCloud;
        }

        /// <summary>
        /// Updates Almanac state in cloud DB and locals
        /// </summary>
        /// <param name="isEnabled">isEnabled</param>
        /// <returns>returns LocalSimpleResult which contains error message as it's property.</returns>
        public LocalSimpleResult UpdateAlmanacState(bool isEnabled)
        {
            LocalSimpleResult result = new LocalSimpleResult();
            try
            {
                // Without a stored token nothing is sent and no local state changes; the returned
                // result carries the reason.
                if (!ICAgentSettingsInstance.HasToken())
                {
                    _progressNotifier.RaiseNotifyLogOnly(EventSource, "UpdateAlmanacState : Not Updating IsAlmanacEnabled HasToken() not exists");
                    result.Error = "Not Updating IsAlmanacEnabled HasToken() not exists";
                    return result;
                }
                Brimerel.ICSCommon.Model.Inst.AlmanacState isAlmanacEnabledData = new Brimerel.ICSCommon.Model.Inst.AlmanacState() { IsAlmanacEnabled = isEnabled };

                var r = _gwClientFactory.UpdateAlmanacState(isAlmanacEnabledData);

                // A gateway rejection leaves the local settings and the flag unchanged, so this
                // path never moves local state ahead of the cloud.
                if (!r.IsSuccess)
                {
                    _progressNotifier.RaiseNotifyLogOnly("GW error : AlmanacStateManager", "Failed to update Almanac Status to cloud " + r.Error + " : " + r.ErrorDetail);
                    result.Error = r.Error;
                    return result;
                }

                _progressNotifier.RaiseNotifyLogOnly(EventSource, string.Format("UpdateAlmanacState : Updated IsAlmanacEnabled: {0} to cloud DB", isAlmanacEnabledData.IsAlmanacEnabled));

                // The gateway call has already succeeded here, so an exception from this point
                // leaves the cloud updated while local steps may be only partly done; the catch
                // puts it in the result.
                SetAlmanacState(isEnabled);
                IsAlmanacEnabled = isEnabled;
                if (isEnabled)
                {
                    _instrumentStatusTimer.Initialize();
                    // The acquisition listener is started without waiting for it, and the cloud
                    // status updater is resolved from the container at call time.
                    _acquisitionListener.InitializeAsync();
                    _foundationUpdateInstrumetStatusOnCloud = AgentDIBootstraper.DIContainer.Resolve<IFoundationUpdateInstrumetStatusOnCloud>();
                    _foundationUpdateInstrumetStatusOnCloud.UpdateDeviceStatusAndAcqDetail();

                    _instrumentStatusTimer?.TriggerNow();

                    // As the last enabling step, the configured-instrument data currently in
                    // SQLite is read and sent to the gateway.
                    UpdateInstConfiguredRequest updateInstConfiguredRequest = _updateInstrumentConfiguredToCloud.GetLatestDataFromSQLite();
                    _updateInstrumentConfiguredToCloud.SendToGwApi(updateInstConfiguredRequest);
                }
                else
                {
                    // Disabling resolves the device-connect state from the container, stops the
                    // timer and passes null with a false flag to the dashboard update.
                    _dcInstrumentState = AgentDIBootstraper.DIContainer.Resolve<IDeviceConnectInstrumentState>();

                    _instrumentStatusTimer?.Stop();
                    _dcInstrumentState.UpdateDCInstrumentStateToDashboard(null, false);
                }

                _progressNotifier.RaiseNotifyLogOnly(EventSource, $"Updated IsAlmanacEnabled : {IsAlmanacEnabled}");
            }
            catch (Exception ex)
            {
                // Only the message is kept; the exception is logged and not rethrown.
                result.Error = ex.Message;
                _progressNotifier.RaiseNotifyLogOnly(EventSource, ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Sets Almanac state to local DB
        /// </summary>
        /// <param name="allow"></param>
        public void SetAlmanacState(bool allow)
        {
            // Updates the in-memory flag and writes it into the instrument settings record; the
            // other fields are saved back as they were read.
            IsAlmanacEnabled = allow;
            var icAgentInstSettings = _localAgentDb.InstSettingsDal.Get();
            icAgentInstSettings.IsAlmanacEnabled = IsAlmanacEnabled;
            _localAgentDb.InstSettingsDal.Save(icAgentInstSettings);
        }
    }
}
