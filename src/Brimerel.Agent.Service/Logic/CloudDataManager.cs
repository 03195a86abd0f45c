/*
 * Thin pass-throughs to the gateway client for quota, asset listing, folder tree and folder
 * creation. Each returns the unwrapped result on success and otherwise throws
 * AgentServiceException carrying the gateway's ErrorDetail, so callers get data or an exception,
 * never a failed result object.
 */
using Brimerel.Adapt.BaseModel;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Gw;

namespace Brimerel.Agent.Service.Logic
{
    public class CloudDataManager : ICloudDataManager
    {
        private readonly IGwClientFactory _gwClientFactory;

        public CloudDataManager(IGwClientFactory gwClientFactory)
        {
            _gwClientFactory = gwClientFactory;
        }

        public QuotaUsageSM GetQuota()
        {
            // A failed call throws with ErrorDetail only; the gateway's Error text is not
            // included.
            var result = _gwClientFactory.GetQuota();
            if (!result.IsSuccess)
            {                
                throw new AgentServiceException(result.ErrorDetail);                
            }

            return result.Result;
        }

        public FileFolderAssetTreeSM ListAssetsInFolder(string folderId, string userName)
        {
            // folderId and userName are passed through unchanged; nothing is validated here.
            var result = _gwClientFactory.ListAssetsInFolder(folderId, userName);
            if (!result.IsSuccess)
            {                
                throw new AgentServiceException(result.ErrorDetail);                
            }

            return result.Result;
        }

        public FolderAssetTreeSM GetFolderTree(string userName)
        {
            var result = _gwClientFactory.GetFolderTree(userName);
            if (!result.IsSuccess)
            {                
                throw new AgentServiceException(result.ErrorDetail);                
            }

            return result.Result;
        }

        public CreateFolderResultSM CreateFolder(NewDMFolderInfoSM newFolderInfo)
        {
            var result = _gwClientFactory.CreateFolder(newFolderInfo);
            if (!result.IsSuccess)
            {                
                throw new AgentServiceException(result.ErrorDetail);                
            }

            return result.Result;

        }

    }
}
