/*
 * Serves the agent/datamanager endpoints. They create cloud folders, list assets and the folder
 * tree, report quota and pending upload counts, and queue, start or cancel uploads. Most endpoints
 * first ask the cloud connection manager and answer 400 "Disconnected from cloud" when connecting
 * isn't allowed; CountPendingUploadRequests reads only the local database and skips that check.
 * Starting and cancelling go through the shared CloudUploaderInstance, queuing goes through the
 * simple upload manager, and shared files go through the share manager. Before queuing, paths are
 * checked for risky extensions; a match raises a red notification and throws.
 */
using System;
using System.IO;
using System.Web.Http;
using Brimerel.Agent.Service.AgentApi.Filters;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Contracts.ShareFilesWithService;
using Brimerel.Agent.Service.Logic;
using Brimerel.Agent.Service.Logic.FileUpload;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Agent.Service.Util;
using Brimerel.ICSCommon.Model.Gw;

namespace Brimerel.Agent.Service.AgentApi.Controllers
{
  [RoutePrefix("agent/datamanager")]
  public class LocalDataManagerController : LocalApiControllerBase
  {
    private readonly ISimpleFileUploadManager _simpleFileUploadManager;
    private readonly ILocalAgentDb _localAgentDb;
    private readonly ICloudConnectionManager _cloudConnectionManager;
    private readonly IShareFilesWithServiceManager _shareFilesWithServiceManager;
    private readonly ICloudDataManager _cloudDataManager;
    private readonly IFileExtensionManager _fileExtensionManager;

    public LocalDataManagerController(ISimpleFileUploadManager simpleFileUploadManager, ILocalAgentDb localAgentDb,
      ICloudConnectionManager connectionManager, IShareFilesWithServiceManager shareFilesWithServiceManager,
      ICloudDataManager cloudDataManager, IFileExtensionManager fileExtensionManager)
    {
      _simpleFileUploadManager = simpleFileUploadManager;
      _localAgentDb = localAgentDb;
      _cloudConnectionManager = connectionManager;
      _shareFilesWithServiceManager = shareFilesWithServiceManager;
      _cloudDataManager = cloudDataManager;
      _fileExtensionManager = fileExtensionManager;
    }

    [HttpPost]
    [Route("createfolder")]
    public IHttpActionResult CreateFolder([FromBody] NewDMFolderInfoSM newFolderInfo)
    {
      try
      {
        // userName is decoded from Base64 when possible. If decoding fails, the exception is
        // swallowed and the value stays as it was. This runs before the connection check.
        newFolderInfo.userName = StringOperations.ConvertFromBase64(newFolderInfo.userName);
      }
      catch (Exception)
      {
        // ignored: 
      }

      if (!_cloudConnectionManager.IsConnectAllowed) return BadRequest("Disconnected from cloud");

      // Validation runs after decoding, so it checks the decoded userName.
      var validationResult = Validator.ValidateNewFolderInfo(newFolderInfo);
      if (validationResult != null)
      {
        return BadRequest("AgentService createfolder: - " + validationResult);
      }

      return Ok(_cloudDataManager.CreateFolder(newFolderInfo));
    }

    [HttpPost]
    [Route("cancelalluploads")]
    public IHttpActionResult CancelAllUploads()
    {
      if (!_cloudConnectionManager.IsConnectAllowed) return BadRequest("Disconnected from cloud");

      BoolRestResponse result = new BoolRestResponse();
      // Cancellation goes to the single shared uploader instance, not to an object created for
      // this request.
      CloudUploaderInstance.Instance.CancelUpload(CancelUploadType.PendingRequestOnly);
      return Ok(result);
    }

    //POST
    [HttpPost]
    [Route("douploadfromqueue")]
    public IHttpActionResult DoUploadFromQueue()
    {
      if (!_cloudConnectionManager.IsConnectAllowed) return BadRequest("Disconnected from cloud");

      BoolRestResponse result = new BoolRestResponse();
      CloudUploaderInstance.Instance.DoUploadFromQueue();
      return Ok(result);
    }

    //POST
    [HttpPost]
    [Route("countpendinguploadrequests")]
    public IHttpActionResult CountPendingUploadRequests()
    {
      // No connection check here, because the count comes only from the local database.
      int uploadCount = _localAgentDb.LocalUploadRequestDal.CountPendingUploadRequests();
      return Ok(uploadCount);
    }

    //GET
    [HttpGet]
    [Route("getquota")]
    public IHttpActionResult GetQuota()
    {
      if (!_cloudConnectionManager.IsConnectAllowed) return BadRequest("Disconnected from cloud");

      var quotaUsage = _cloudDataManager.GetQuota();
      return Ok(quotaUsage);
    }

    //GET
    [HttpGet]
    [Route("listassetsinfolder/{folderId}")]
    public IHttpActionResult ListAssetsInFolder(string folderId)
    {
      if (!_cloudConnectionManager.IsConnectAllowed) return BadRequest("Disconnected from cloud");

      // There may be no active user, in which case a null user name is passed to both the
      // validator and the data manager.
      var activeUser = _localAgentDb.LinkedUserDal.GetActiveUser();
      var validationResult = Validator.ValidateFolderId(folderId, activeUser?.UserName);
      if (validationResult != null)
      {
        return BadRequest("AgentService listassetsinfolder : - " + validationResult);
      }

      var response = _cloudDataManager.ListAssetsInFolder(folderId, activeUser?.UserName);
      return Ok(response);
    }

    //GET
    [HttpGet]
    [Route("getfoldertree")]
    public IHttpActionResult GetFolderTree()
    {
      if (!_cloudConnectionManager.IsConnectAllowed) return BadRequest("Disconnected from cloud");

      var activeUser = _localAgentDb.LinkedUserDal.GetActiveUser();
      var response = _cloudDataManager.GetFolderTree(activeUser?.UserName);
      return Ok(response);
    }

    //POST
    [HttpPost]
    [Route("queuefilesforupload")]
    public IHttpActionResult QueueFilesForUpload([FromBody] QueueFilesForUploadRequest queueFilesForUpload)
    {
      BoolRestResponse result = new BoolRestResponse();
      // The connection check runs before the null check, so while disconnected a null body still
      // gets the "Disconnected from cloud" response.
      if (!_cloudConnectionManager.IsConnectAllowed) return BadRequest("Disconnected from cloud");

      if (queueFilesForUpload == null)
      {
        return BadRequest("AgentService queuefilesforupload : QueueFilesForUploadRequest is null");
      }

      // When FileUpload is true, SourceFolderOrFile names a single file, checked with
      // IsFileExtensionDangerous. Otherwise it names a folder, and GetFiles() lists only that
      // folder's direct files, so files in subfolders are not checked here.
      if (queueFilesForUpload.FileUpload)
      {
        if (_fileExtensionManager.IsFileExtensionDangerous(queueFilesForUpload.SourceFolderOrFile))
        {
          ProgressNotifier.Instance.RaiseNotify("Agent", "QueueFilesForUploadRequest has risky file.", ProgressNotifyColor.Red, null);
          // This path throws instead of returning BadRequest, so the response comes from the
          // pipeline's exception handling.
          throw new System.Exception("AgentService queuefilesforupload : QueueFilesForUploadRequest has risky file");
        }
      }
      else
      {
        var sourceFolder = new DirectoryInfo(queueFilesForUpload.SourceFolderOrFile);
        if (!sourceFolder.Exists)
        {
          ProgressNotifier.Instance.RaiseNotify("Agent", "Source folder does not exist.", ProgressNotifyColor.Red, null);
          return BadRequest("AgentService queuefilesforupload : Source folder does not exist");
        }

        // The first risky file found stops the loop and the whole request; nothing is queued.
        var files = sourceFolder.GetFiles();
        foreach (var fileInfo in files)
        {
          if (_fileExtensionManager.CheckForRiskyFileExtensions(fileInfo.FullName))
          {
            ProgressNotifier.Instance.RaiseNotify("Agent", "QueueFilesForUploadRequest has risky file.", ProgressNotifyColor.Red, null);
            throw new System.Exception("AgentService queuefilesforupload : QueueFilesForUploadRequest has risky file");
          }
        }
      }

      // Reached only after every check passes. The FileUpload flag is passed on so the manager
      // knows whether the path is a file or a folder.
      _simpleFileUploadManager.QueueFilesForUpload(queueFilesForUpload.SourceFolderOrFile, queueFilesForUpload.FileUpload);

      return Ok(result);
    }

    [HttpPost]
    [Route("sharefilestoservice/{ticketId?}")]
    public IHttpActionResult ShareFilesToService([FromBody] string shareFilePath, string ticketId=null)
    {
      if (!_cloudConnectionManager.IsConnectAllowed) return BadRequest("Disconnected from cloud");

      if (shareFilePath == null)
      {
        return BadRequest("QueueShareFilesForUploadRequest is null");
      }

      BoolRestResponse result = new BoolRestResponse();

      // This check uses LocalFileExtensionsDal from the database, not IFileExtensionManager, and
      // it reuses the queuefilesforupload wording in both messages.
      if (_localAgentDb.LocalFileExtensionsDal.CheckForRiskyFileExtensions(shareFilePath))
      {
        ProgressNotifier.Instance.RaiseNotify("Agent", "QueueFilesForUploadRequest has risky file.", ProgressNotifyColor.Red, null);
        throw new System.Exception("AgentService queuefilesforupload : QueueFilesForUploadRequest has risky file");
      }

      _shareFilesWithServiceManager.QueueShareFilesForUpload(shareFilePath, ticketId);

      return Ok(result);
    }
  }
}
