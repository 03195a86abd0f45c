/*
 * Exposes local agent/filetransfer endpoints. Each one passes the posted upload or download
 * description to a new FileTransferClient and returns that client's boolean result. Any exception
 * becomes a 400 response carrying the exception message.
 */
using System.Web.Http;
using Brimerel.Agent.Service.Model.General;

namespace Brimerel.Agent.Service.AgentApi.Controllers
{
  [RoutePrefix("agent/filetransfer")]
  public class FileTransferController : LocalApiControllerBase
  {
    [HttpPost]
    [Route("upload")]
    public IHttpActionResult UploadFile([FromBody] UploadFileInfo uploadFileInfo)
    {
      try
      {
        using (var client = new FileTransferClient())
        {
          // GetAwaiter().GetResult() lets this synchronous action wait on the async PUT. Unlike
          // .Result, it rethrows the original exception, so ex.Message holds the HTTP error text.
          bool result = client.UploadFile(uploadFileInfo.FullFilePath, uploadFileInfo.SecureUrl).GetAwaiter().GetResult();
          return Ok(result);
        }
      }
      catch (System.Exception ex)
      {
        return BadRequest(ex.Message);
      }
    }

    [HttpPost]
    [Route("download")]
    public IHttpActionResult DownloadFile([FromBody] DownloadFileInfo downloadFileInfo)
    {
      try
      {
        using (var client = new FileTransferClient())
        {
          // DownloadFile waits on its task with .Result, so a failed download can reach this catch
          // as an AggregateException, whose message is less specific.
          bool result = client.DownloadFile(downloadFileInfo);
          return Ok(result);
        }
      }
      catch (System.Exception ex)
      {
        return BadRequest(ex.Message);
      }
    }
  }
}
