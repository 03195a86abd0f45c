// Stand-in for the Adapt gateway client library (the clients behind Brimerel.Agent.Service.Util.AdaptGwClient).
// The real clients call the Adapt gateway over HTTPS; these answer from the stand-in cloud's files.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Brimerel.Adapt.BaseModel;
using Brimerel.AgentApiClient;
using Brimerel.ICSCommon.ApiClient;
using Brimerel.ICSCommon.Model.Gw;
using Brimerel.ICSCommon.Model.Security;

namespace Brimerel.Adapt.ApiClient
{
    /// <summary>Calls that need no instrument token.</summary>
    public class AnonymousAdaptGatewayClient
    {
        private readonly ISimpleAgentLogger _logger;
        private readonly Func<bool> _isNetworkAvailable;

        public AnonymousAdaptGatewayClient(string baseUrl, ISimpleAgentLogger logger, Func<bool> isNetworkAvailable)
        {
            BaseUrl = baseUrl;
            _logger = logger;
            _isNetworkAvailable = isNetworkAvailable;
        }

        public string BaseUrl { get; }

        /// <summary>The risky file extensions (".exe", ...) from riskyfileextensions.json.</summary>
        public BaseResult<List<string>> GetFileExtensions()
        {
            if (_isNetworkAvailable != null && !_isNetworkAvailable())
            {
                return BaseResult<List<string>>.Failure(0, "Unable to reach the Adapt gateway: no network");
            }

            try
            {
                var list = StandInCloud.Load<List<string>>(StandInCloud.RiskyExtensionsFile)
                    .Where(e => !string.IsNullOrWhiteSpace(e))
                    .Select(e => e.Trim().StartsWith(".") ? e.Trim().ToLowerInvariant() : "." + e.Trim().ToLowerInvariant())
                    .Distinct().ToList();
                return BaseResult<List<string>>.Success(list);
            }
            catch (Exception ex)
            {
                _logger?.Error("Stand-in cloud: GetFileExtensions failed", ex);
                return BaseResult<List<string>>.Failure(HttpStatusCode.InternalServerError, ex.Message, ex.ToString());
            }
        }
    }

    /// <summary>Calls made with the instrument token.</summary>
    public class AdaptGatewayClient
    {
        private readonly Func<AdaptUserNameInstrumentToken> _tokenProvider;
        private readonly ISimpleAgentLogger _logger;
        private readonly Func<bool> _isNetworkAvailable;

        public AdaptGatewayClient(string baseUrl, Func<AdaptUserNameInstrumentToken> tokenProvider, ISimpleAgentLogger logger, Func<bool> isNetworkAvailable)
        {
            BaseUrl = baseUrl;
            _tokenProvider = tokenProvider;
            _logger = logger;
            _isNetworkAvailable = isNetworkAvailable;
        }

        public string BaseUrl { get; }

        /// <summary>Reports a failed service bundle upload of a signature broadcast request.</summary>
        public BaseResult<NullResult> SendServiceBundleUploadStatus(ServiceBundleUploadStatus status)
        {
            if (_isNetworkAvailable != null && !_isNetworkAvailable())
            {
                return BaseResult<NullResult>.Failure(0, "Unable to reach the Adapt gateway: no network");
            }

            if (status == null || status.SignatureBroadcastQueueId <= 0)
            {
                return BaseResult<NullResult>.Failure(HttpStatusCode.BadRequest, "A signature broadcast queue id is required");
            }

            var token = _tokenProvider?.Invoke();
            lock (StandInCloud.Sync)
            {
                var device = StandInCloud.GetDevice(token?.DeviceId);
                if (device == null || device.MasterToken != token.MasterToken)
                {
                    return BaseResult<NullResult>.Failure(HttpStatusCode.Unauthorized, "Invalid instrument token");
                }

                StandInCloud.AddEvents(new[]
                {
                    new StandInEvent { DeviceId = device.DeviceId, Kind = "ServiceBundleUploadStatus", ReceivedUtc = DateTime.UtcNow, Data = JToken.FromObject(status) }
                });
            }

            _logger?.Info($"Stand-in cloud: service bundle upload status {status.ServiceBundleUploadStatusFromIcs} for queue id {status.SignatureBroadcastQueueId}");
            return BaseResult<NullResult>.Success(new NullResult());
        }
    }
}
