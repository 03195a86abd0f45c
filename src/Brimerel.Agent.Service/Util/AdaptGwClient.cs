using Brimerel.Adapt.ApiClient;
using Brimerel.Adapt.BaseModel;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.NetworkStatus;
using Brimerel.ICSCommon.ApiClient;
using Brimerel.ICSCommon.Model.Gw;

namespace Brimerel.Agent.Service.Util
{
    /// <summary>
    /// Holds the Adapt gateway clients, built for the environment chosen by <see cref="AdaptLinkHelper"/>.
    /// </summary>
    public class AdaptGwClient : IAdaptGwClient
    {
        private const string AdaptApiPath = "/api/adapt";
        private readonly object _sync = new object();
        private AdaptGatewayClient _client;
        private AnonymousAdaptGatewayClient _anonymousClient;

        /// <summary>
        /// Each call rebuilds both the authenticated and the anonymous client against the current
        /// gateway URL, and returns the authenticated one.
        /// </summary>
        public AdaptGatewayClient Create()
        {
            // Monitor locks are re-entrant. This lets AnonymousGwClient and
            // SendServiceBundleUploadStatus call Create while they already hold _sync.
            lock (_sync)
            {
                var url = AdaptLinkHelper.Instance.IroncladGatewayApiUrl() + AdaptApiPath;
                _client = new AdaptGatewayClient(url, TokenConverter.InstrumentTokenToUnt, ICAgentLogger.Instance,
                    DetectNetworkStatusChange.IsNetworkAvailable);
                _anonymousClient = new AnonymousAdaptGatewayClient(url, ICAgentLogger.Instance,
                    DetectNetworkStatusChange.IsNetworkAvailable);
                return _client;
            }
        }

        public AnonymousAdaptGatewayClient AnonymousGwClient
        {
            get
            {
                lock (_sync)
                {
                    // The clients are built on first use only.
                    if (_anonymousClient == null)
                    {
                        Create();
                    }

                    return _anonymousClient;
                }
            }
        }

        public BaseResult<NullResult> SendServiceBundleUploadStatus(ServiceBundleUploadStatus status)
        {
            AdaptGatewayClient client;
            lock (_sync)
            {
                // The client is taken under the lock and used outside it, so a slow request does
                // not hold _sync. A concurrent Create may replace _client, but this call keeps the
                // one it took.
                client = _client ?? Create();
            }

            return client.SendServiceBundleUploadStatus(status);
        }
    }
}
