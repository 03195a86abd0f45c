using Brimerel.Adapt.ApiClient;
using Brimerel.Adapt.BaseModel;
using Brimerel.ICSCommon.Model.Gw;

namespace Brimerel.Agent.Service.Contracts
{
    /// <summary>
    /// Client of the Adapt gateway: the instrument's client and the anonymous one (risky file extensions).
    /// </summary>
    public interface IAdaptGwClient
    {
        /// <summary>(Re)creates the clients for the current environment and instrument token.</summary>
        AdaptGatewayClient Create();

        AnonymousAdaptGatewayClient AnonymousGwClient { get; }

        BaseResult<NullResult> SendServiceBundleUploadStatus(ServiceBundleUploadStatus status);
    }
}
