/*
 * Turns instrument session-complete server events into logbook entries. After
 * InitializeServerEventSubscription attaches OnServerEventHandler to the device communication
 * manager, each SessionComplete event goes to SessionComplete. That method drops a repeat of the
 * last seen session Id and otherwise calls LogInLogbookCalibration. LogInLogbookCalibration maps
 * the session's results, builds either a power-cycle system event or a calibration event, stores
 * it in the local buffered-message table and asks the synchronizer to push it. The last processed
 * Id is the only state kept between events.
 */
using System;
using System.Collections.Generic;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts.DeviceCommunication;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Basic;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.Agent.Service.Util;

namespace Brimerel.Agent.Service.AgentApi.InstrumentsApi
{
    public class TNGEventLogic : ITNGEventLogic
    {
        private readonly IKnownConfiguredManager _knownConfiguredManager;
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IDeviceCommunicationManager _deviceCommunicationManager;
        private readonly IProgressNotifier _progressNotifier;
        /// <summary>
        /// Id of the last session handled; each new event is compared against it to skip
        /// consecutive duplicates.
        /// </summary>
        private string _sessionCompleteId = null;
        /// <summary>
        /// Session type that marks a power-cycle event; any other session type is treated as a
        /// calibration.
        /// </summary>
        private readonly string instrumentBootUp = "Instrument Boot Up";
        private readonly string systemEventValue = "System";
        private readonly string calibrationEventValue = "Calibration";
        private string tngEventLogger = "TNG Event Logger";
        public TNGEventLogic(IKnownConfiguredManager knownConfiguredManager, ILocalAgentDb localAgentDb
            , Func<DeviceDiType, IDeviceCommunicationManager> deviceCommunicationFactory
            , IProgressNotifier progressNotifier)
        {
            _knownConfiguredManager = knownConfiguredManager;
            _localAgentDb = localAgentDb;
            // The manager is obtained once, here, from the factory, so every event this instance
            // handles comes from that one manager.
            _deviceCommunicationManager = deviceCommunicationFactory.Invoke(DeviceCommunicationType.DeviceType);
            _progressNotifier = progressNotifier;
        }

        public void OnServerEventHandler(object sender, ServerEventArgs serverEventArgs)
        {
            var eventName = serverEventArgs.ServerEventDetail.EventName;
            switch (eventName)
            {
                case "SessionComplete":
                    {
                        // Only the SessionComplete event name is acted on, and its ServerResponse
                        // is cast to TngSessionCompletedResponse; other event names are ignored.
                        SessionComplete((TngSessionCompletedResponse)serverEventArgs.ServerEventDetail.ServerResponse);
                    }
                    break;
                default:
                    break;
            }
        }

        public void InitializeServerEventSubscription()
        {
            // Removing before adding keeps a single subscription from this instance, so calling
            // this method more than once does not make each event run twice.
            _deviceCommunicationManager.OnServerEvent -= OnServerEventHandler;
            _deviceCommunicationManager.OnServerEvent += OnServerEventHandler;
        }
        /// <summary>
        /// Callback for session complete event
        /// </summary>
        ///<param name="tngSessionRes" > tngSessionRes</param>
        public void SessionComplete(TngSessionCompletedResponse tngSessionRes)
        {
            try
            {
                _progressNotifier?.RaiseNotify(tngEventLogger, "LogInLogbookCalibration : Isession complete ID" + tngSessionRes?.Id);
                // The duplicate check compares only with the previous Id: A then A skips the
                // second, but A, B, A processes all three. With no stored Id, nothing is skipped.
                if (_sessionCompleteId != null)
                {
                    if (_sessionCompleteId == tngSessionRes?.Id)
                        return;
                }

                // The Id is recorded before logging, so a session whose logging throws still
                // counts as seen, and an immediate resend of it is skipped.
                _sessionCompleteId = tngSessionRes?.Id;

                if (tngSessionRes != null)
                {
                    _progressNotifier?.RaiseNotify(tngEventLogger, "LogInLogbookCalibration : Executing Calibration" + tngSessionRes.SessionType);
                    LogInLogbookCalibration(tngSessionRes);
                    _progressNotifier?.RaiseNotify(tngEventLogger, "LogInLogbookCalibration : Isession complete ID" + tngSessionRes?.Id);
                }

            }
            catch (Exception ex)
            {
                // Errors go to the shared ProgressNotifier instance rather than the injected one
                // and are not rethrown to the event source.
                ProgressNotifier.Instance.RaiseNotifyError("ServiceBundle", ex, null, "SessionComplete");
            }
        }
        #region private methods
        private void LogInLogbookCalibration(TngSessionCompletedResponse tngSessionRes)
        {
            _progressNotifier?.RaiseNotify(tngEventLogger, "LogInLogbookCalibration" + tngSessionRes.SessionType);
            var calResults = new List<CalibrationResult>();
            // Results must be non-null; a null list throws here and ends up in SessionComplete's
            // catch.
            foreach (var calTngCalibrationResult in tngSessionRes.Results)
            {
                var calibrationResult = TngCalibrationResultMapper.ToCalibrationResult(calTngCalibrationResult);
                calResults.Add(calibrationResult);
            }

            var unixTimeEnd = UnixTimeUtil.DateTimeToUnixTimeStamp(tngSessionRes.TimeEnd);
            var unixTimeStart = UnixTimeUtil.DateTimeToUnixTimeStamp(tngSessionRes.TimeStart);
            var instrumentEvent = new AddInstrumentEvent()
            {
                EventTimestamp = UnixTimeUtil.UnixTimeNow(),
                Operator = ICAgentSettingsInstance.ActiveTfcUsername,
                OperatorPrincipalId = ICAgentSettingsInstance.ActiveTfcPrincipalId
            };
            if (tngSessionRes.SessionType == instrumentBootUp)
            {
                instrumentEvent.EventCategory = EventCategory.System;
                instrumentEvent.EventValue = systemEventValue;
                instrumentEvent.DetailPowerCycleEvent = new DetailPowerCycleEvent()
                {
                    SoftwareVersion = tngSessionRes.SoftwareVersion,
                    TimeEnd = unixTimeEnd,
                    TimeStart = unixTimeStart,
                    Results = calResults,
                    Id = tngSessionRes.Id
                };
            }
            else
            {
                // TryParse's result is ignored and matching is case-sensitive. An unrecognised
                // session type leaves calibrationCategory at the enum's default value and is still
                // logged as a calibration.
                Enum.TryParse<CalibrationCategory>(tngSessionRes.SessionType, out var calibrationCategory);
                // A mass spec must be configured; its display name is recorded as the
                // calibration's module.
                var massSpec = _knownConfiguredManager.GetWellKnownConfiguredMassSpec();
                instrumentEvent.EventCategory = EventCategory.Calibration;
                instrumentEvent.EventValue = calibrationEventValue;
                var calibrationEvent = new DetailCalibrationEvent()
                {
                    TimeEnd = unixTimeEnd,
                    TimeStart = unixTimeStart,
                    Results = calResults,
                    Id = tngSessionRes.Id,
                    Category = calibrationCategory,
                    InstModule = massSpec.InstrumentNameDisplay
                };
                instrumentEvent.DetailCalibration = calibrationEvent;
            }

            // Without a local database the event is built but neither stored nor synchronised.
            if (_localAgentDb != null)
            {
                _progressNotifier?.RaiseNotify(tngEventLogger, "Insert Logbook entry" + instrumentEvent.EventCategory);
                _localAgentDb.BufferedMessageDal.InsertMessage(instrumentEvent);
                // Synchronisation runs after the insert, so the new entry is already in the
                // buffered-message DAL that the synchronizer was given.
                _localAgentDb.SynchronizeManager.TrySynchronize(false);
            }
        }
        #endregion
    }
}
