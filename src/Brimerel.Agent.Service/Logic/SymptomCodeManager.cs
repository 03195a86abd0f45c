using System;
using System.Linq;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.SymptomCode;

namespace Brimerel.Agent.Service.Logic
{
    /// <summary>
    /// Symptom codes per material id, read from the local store (ILocalSymptomCodeDal). A material id not yet
    /// stored is fetched from the cloud; RefreshSymptomCodes re-reads every stored material id from the cloud.
    /// </summary>
    public class SymptomCodeManager : ISymptomCodeManager
    {
        private const string EventSource = "SymptomCode";
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IGwClientFactory _gwClientFactory;
        private readonly ICloudConnectionManager _cloudConnectionManager;
        private readonly IProgressNotifier _progressNotifier;

        public SymptomCodeManager(ILocalAgentDb localAgentDb, IGwClientFactory gwClientFactory,
            ICloudConnectionManager cloudConnectionManager, IProgressNotifier progressNotifier)
        {
            _localAgentDb = localAgentDb;
            _gwClientFactory = gwClientFactory;
            _cloudConnectionManager = cloudConnectionManager;
            _progressNotifier = progressNotifier;
        }

        public SymptomCode GetSymptomCodesByMaterialId(string materialId)
        {
            // Null or blank ids return null without touching the local store or the cloud.
            if (string.IsNullOrWhiteSpace(materialId))
            {
                return null;
            }
            // Trimmed so " A1 " and "A1" use one stored entry and one cloud request.
            materialId = materialId.Trim();
            // The cloud is asked only on a local miss. Null comes back when the cloud is
            // disconnected or has no codes.
            return _localAgentDb.LocalSymptomCodeDal.Get(materialId) ?? FetchFromCloud(materialId);
        }

        public void RefreshSymptomCodes()
        {
            try
            {
                // This guard also checks registration. FetchFromCloud alone checks only the
                // connection.
                if (!ICAgentSettingsInstance.HasToken() || !_cloudConnectionManager.IsConnectAllowed)
                {
                    _progressNotifier.RaiseNotifyLogOnly(EventSource, "Symptom codes not refreshed: instrument not registered or cloud disconnected");
                    return;
                }
                var materialIds = _localAgentDb.LocalSymptomCodeDal.GetMaterialIds();
                // Count drives the fetches, and each one saves on success. Ids that fail keep
                // their previously stored codes, because Save runs only on success.
                var refreshed = materialIds.Count(id => FetchFromCloud(id) != null);
                _progressNotifier.RaiseNotifyLogOnly(EventSource, $"Refreshed symptom codes of {refreshed} of {materialIds.Count} material id(s)");
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyError(EventSource, ex, "Unable to refresh the symptom codes", nameof(RefreshSymptomCodes));
            }
        }

        private SymptomCode FetchFromCloud(string materialId)
        {
            // Checked on each call, since the connection can drop partway through a refresh.
            if (!_cloudConnectionManager.IsConnectAllowed)
            {
                return null;
            }
            var result = _gwClientFactory.GetSymptomCodesByMaterialId(materialId);
            // A successful answer without codes is treated as a failure, so null is never saved.
            if (result == null || !result.IsSuccess || result.Result == null)
            {
                _progressNotifier.RaiseNotifyLogOnly(EventSource, $"No symptom codes from the cloud for material id {materialId}: {result?.ErrorDetail ?? result?.Error}");
                return null;
            }
            _localAgentDb.LocalSymptomCodeDal.Save(materialId, result.Result);
            return result.Result;
        }
    }
}
