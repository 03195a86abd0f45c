/*
 * Moves files between local disk and remote URLs over HTTP. The static helpers build a new
 * HttpClient for each call and either send a file's bytes as a PUT or POST body, or GET a URL and
 * hand back the response stream. The instance methods UploadFile, UploadFileComplete and
 * DownloadFile are thin wrappers over those helpers, and DownloadFile blocks until the download
 * finishes before writing it to disk. No state is kept between calls, so Dispose has nothing to
 * release.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Brimerel.Agent.Service.Model.General;

namespace Brimerel.Agent.Service.AgentApi.Controllers
{
  public class FileTransferClient: IDisposable
  {
    /// <summary>
    /// Calls EnsureSuccessStatusCode, so a non-success status throws HttpRequestException and no
    /// stream is returned for an error response.
    /// </summary>
    public static async Task<Stream> GetFileStream(string inUrl)
    {
      using (var client = new HttpClient())
      {
        var getResponse = await client.GetAsync(inUrl);
        getResponse.EnsureSuccessStatusCode();
        return getResponse.Content.ReadAsStreamAsync().Result;
      }
    }

    public static async Task<bool> HttpPut(string url, string filePath)
    {
      using (var client = new HttpClient())
      {
        using (var file = File.OpenRead(filePath))
        {
          using (var content = new StreamContent(file))
          {
            // Removing the header before adding it leaves exactly one Content-Type value,
            // application/octet-stream, whatever the StreamContent carried.
            content.Headers.Remove("Content-Type");
            content.Headers.Add("Content-Type", "application/octet-stream");
            using (var req = new HttpRequestMessage(HttpMethod.Put, url))
            {
              req.Content = content;
              using (var resp = await client.SendAsync(req))
              {
                resp.EnsureSuccessStatusCode();
                return true;
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Works like HttpPut but sets no Content-Type of its own. Success returns true; a failure
    /// surfaces as an exception, never as false.
    /// </summary>
    public static async Task<bool> HttpPost(string inUrl, string inFilePath)
    {
      using (var client = new HttpClient())
      {
        using (var file = File.OpenRead(inFilePath))
        {
          using (var content = new StreamContent(file))
          {
            using (var req = new HttpRequestMessage(HttpMethod.Post, inUrl))
            {
              req.Content = content;
              using (var resp = await client.SendAsync(req))
              {
                resp.EnsureSuccessStatusCode();
                return true;
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Note the argument order: the local path comes first here, while HttpPut takes the URL first.
    /// </summary>
    public async Task<bool> UploadFile(string fullPath, string secureUploadUrl)
    {
      return await HttpPut(secureUploadUrl, fullPath);
    }

    /// <summary>
    /// Sends the same file with POST instead of PUT, through HttpPost.
    /// </summary>
    public async Task<bool> UploadFileComplete(string fullPath, string secureUploadUrl)
    {
      return await HttpPost(secureUploadUrl, fullPath);
    }

    public bool DownloadFile(DownloadFileInfo downloadData)
    {
      // Blocking on .Result means a failed request arrives wrapped in an AggregateException.
      Stream stream = GetFileStream(downloadData.PresignedUrl).Result;
      if (stream != null)
      {
        using (var fileStream = File.Create(downloadData.DownloadPath))
        {
          stream.Seek(0, SeekOrigin.Begin);
          stream.CopyTo(fileStream);
          stream.Close();
        }
      }
      // Returns true even when no stream came back; problems are reported only by exceptions.
      return true;
    }

    public void Dispose()
    {
    }
  }
}
