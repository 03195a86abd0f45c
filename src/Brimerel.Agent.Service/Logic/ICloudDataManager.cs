using Brimerel.ICSCommon.Model.Gw;

namespace Brimerel.Agent.Service.Logic
{

    /// <summary>
    /// Encapsulated access to cloud data operations.
    /// </summary>
    public interface ICloudDataManager
    {
        /// <summary>
        /// Retrieve quota usage information for a given user.
        /// </summary>
        QuotaUsageSM GetQuota();

        /// <summary>
        /// Get a list of all files and folders within a given parent folder.
        /// </summary>
        /// <param name="folderId">Parent folder id.</param>
        /// <param name="userName">User whose content will be returned.</param>
        FileFolderAssetTreeSM ListAssetsInFolder(string folderId,string userName);

        /// <summary>
        /// Get folder tree of the root folder
        /// </summary>
        /// <param name="userName">User whose content will be returned.</param>
        FolderAssetTreeSM GetFolderTree(string userName);

        /// <summary>
        /// Creates a folder with given name
        /// </summary>
        /// <param name="newFolderInfo">Folder info</param>
        CreateFolderResultSM CreateFolder(NewDMFolderInfoSM newFolderInfo);
    }
}
