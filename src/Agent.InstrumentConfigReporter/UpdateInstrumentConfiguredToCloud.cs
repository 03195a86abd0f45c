/*
 * Builds a cloud request from the instrument configuration rows kept in the local database, posts
 * it to the gateway and logs the outcome. The two public methods are meant to be used in sequence:
 * GetLatestDataFromSQLite produces the request that SendToGwApi sends. Both check the same global
 * token to decide whether a device identity exists.
 */
using System.Linq;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;

namespace Agent.InstrumentConfigReporter
{
    /// <summary>Sends the configured instruments stored in SQLite to the cloud (UpdateConfiguredInstruments).</summary>
    public class UpdateInstrumentConfiguredToCloud : IUpdateInstrumentConfiguredToCloud
    {
        private const string EventSource = "InstrumentConfiguration";
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IGwClientFactory _gwClientFactory;
        private readonly IProgressNotifier _progressNotifier;

        public UpdateInstrumentConfiguredToCloud(ILocalAgentDb localAgentDb, IGwClientFactory gwClientFactory, IProgressNotifier progressNotifier)
        {
            _localAgentDb = localAgentDb;
            _gwClientFactory = gwClientFactory;
            _progressNotifier = progressNotifier;
        }

        public UpdateInstConfiguredRequest GetLatestDataFromSQLite()
        {
            // The data-access object and its result may both be null; either case ends in an empty
            // instrument list below, never a null one, so the Count in the success log works.
            var rows = _localAgentDb.LocalInstrumentConfigurationDal?.Get();
            return new UpdateInstConfiguredRequest
            {
                DeviceId = ICAgentSettingsInstance.HasToken() ? ICAgentSettingsInstance.Token?.DeviceId : null,
                ConfiguredInstruments = (rows ?? new System.Collections.Generic.List<Brimerel.Agent.Service.Model.General.LocalInstrumentConfiguration>())
                    .Select(r => new ConfiguredInstrumentSM
                    {
                        InstrumentName = r.InstrumentName,
                        InstrumentModel = r.InstrumentName,
                        InstrumentType = r.InstrumentType,
                        SerialNumber = r.SerialNumber
                    }).ToList()
            };
        }

        public void SendToGwApi(UpdateInstConfiguredRequest request)
        {
            // Without a registration token nothing is sent and nothing is logged, so the call does
            // nothing before registration.
            if (request == null || !ICAgentSettingsInstance.HasToken())
            {
                return;
            }

            var result = _gwClientFactory.UpdateConfiguredInstruments(request);
            // A null result counts as a failure, and its error and detail then appear as blank
            // text in the log line.
            _progressNotifier.RaiseNotifyLogOnly(EventSource, result != null && result.IsSuccess
                ? $"Sent {request.ConfiguredInstruments.Count} configured instrument(s) to the cloud"
                : $"Sending the configured instruments failed: {result?.Error} {result?.ErrorDetail}");
        }
    }
}
