using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brimerel.Agent.Service.Tests
{
    public class DataManagerTests
    {
        private const string Api = "agent/datamanager/";

        [Fact]
        public void CreatesTwoFoldersAndListsThemAndTheQuota()
        {
            using (var agent = Registered())
            {
                var user = AgentProcess.Base64("admin@example.com");
                // createfolder returns the new folder's assetId. The second call nests Blanks
                // under Runs and must echo that id as its parentId.
                var runs = (string)agent.PostJson(Api + "createfolder", new { folderName = "Runs", userName = user })["assetId"];
                Assert.Equal(runs, (string)agent.PostJson(Api + "createfolder", new { folderName = "Blanks", parentId = runs, userName = user })["parentId"]);

                // The root's first subfolder must be Runs, with Blanks as its first child.
                var tree = agent.GetJson(Api + "getfoldertree")["subFolders"][0];
                Assert.Equal("Runs/Blanks", tree["folderName"] + "/" + tree["subFolders"][0]["folderName"]);
                Assert.Equal("Blanks:FOLDER", string.Join(",", agent.GetJson(Api + "listassetsinfolder/" + runs)["assetInfoList"].Select(a => a["name"] + ":" + a["type"])));
                // The quota is 10737418240 bytes (10 × 1024³), and nothing has been used yet.
                Assert.Equal(@"{""totalQuota"":10737418240,""totalUsage"":0}", agent.GetJson(Api + "getquota").ToString(Newtonsoft.Json.Formatting.None));
                Assert.Contains("Folder name not specified", Text(agent.Post(Api + "createfolder", new { folderName = "", userName = user }), HttpStatusCode.BadRequest));
            }
        }

        [Fact]
        public void QueuesAFolderAndAListAndSharesAFileWithServiceAndTheBytesLandInTheCloud()
        {
            using (var agent = Registered())
            {
                var folder = Files(agent, "Batch", 0, "a.csv", "b.csv", "c.csv");
                // This is a 1000-byte file with a few header bytes set by hand. Byte 36 holds 66,
                // and the stored version must report that value as RawFileRevision.
                var raw = new byte[1000];
                raw[0] = 1; raw[1] = 0xA1; raw[36] = 66;
                System.Text.Encoding.Unicode.GetBytes("Finnigan").CopyTo(raw, 2);
                File.WriteAllBytes(Path.Combine(folder, "good.raw"), raw);
                var loose = Files(agent, "Loose", 0, "one.txt", "two.txt", "log.txt");
                File.WriteAllText(Path.Combine(loose, "empty.txt"), "");

                Queue(agent, folder, false);
                // Batch holds a.csv, b.csv, c.csv and good.raw, so queueing the folder reports 4
                // files.
                Seen(agent, "Queued 4 files for upload");
                // The list is separated by '|'. gone.txt does not exist and empty.txt has no
                // bytes, so only one.txt and two.txt are queued.
                var list = string.Join("|", new[] { "one.txt", "gone.txt", "two.txt", "empty.txt" }.Select(n => Path.Combine(loose, n)));
                Queue(agent, list, true);
                Seen(agent, "Queued 2 files for upload: one.txt|two.txt");
                // The ticket id goes in the route path; the body is the file path as a bare JSON
                // string.
                agent.PostJson(Api + "sharefilestoservice/TKT-1001", Path.Combine(loose, "log.txt"));
                Seen(agent, "log.txt queued to be shared with service for ticket # TKT-1001");
                WaitForNoPending(agent);

                Assert.Contains("Empty file \"empty.txt\" cannot be queued for Upload", agent.Output);
                var assets = Assets(agent);
                var files = assets.Where(a => (string)a["Type"] == "FILE").ToList();
                // The 7 files are 4 from Batch, 2 from the list, and log.txt.
                Assert.Equal(7, files.Count);
                foreach (var file in files)
                {
                    var name = (string)file["Name"];
                    // Each file's parent asset is looked up by its ParentId. The shared log goes
                    // into the service folder named after the registered instrument; every other
                    // file goes into IC_Uploads.
                    Assert.Equal(name == "log.txt" ? "Service Orbitrap Lab 1" : "IC_Uploads", (string)assets.Single(a => a["AssetId"].ToString() == file["ParentId"].ToString())["Name"]);
                    // The stored blob must match its source byte for byte. The .txt files come
                    // from Loose and the rest from Batch.
                    Assert.Equal(File.ReadAllBytes(Path.Combine(name.EndsWith("txt") ? loose : folder, name)), File.ReadAllBytes(Path.Combine(agent.CloudFolder, (string)file["Versions"][0]["BlobFile"])));
                }
                Assert.Equal(66, (int)Version(agent, "good.raw")["Metadata"]["RawFileRevision"]);
                Assert.Equal("TKT-1001", (string)Version(agent, "log.txt")["Metadata"]["TicketId"]);
            }
        }

        [Fact]
        public void CancelsAQueueAndUploadsWhatWasPendingWhenTheAgentStoppedAfterItsRestart()
        {
            using (var agent = Registered())
            {
                // Five sparse files of 20,000,000 bytes each keep the upload busy long enough to
                // cancel partway. "uploading f" means at least one upload has begun.
                Queue(agent, Files(agent, "F", 20000000, "f1", "f2", "f3", "f4", "f5"), false);
                Seen(agent, "uploading f");
                agent.PostJson(Api + "cancelalluploads");
                Seen(agent, "pending uploads cancelled");
                WaitForNoPending(agent);
                // Fewer than five stored assets shows that the cancel stopped some uploads.
                Assert.True(Assets(agent).Count(a => ((string)a["Name"]).StartsWith("f")) < 5);

                Queue(agent, Files(agent, "S", 20000000, "s1", "s2", "s3", "s4", "s5"), false);
                Seen(agent, "uploading s");
                // The agent is killed mid-upload, so the remaining requests must still be pending
                // when it starts again.
                agent.Kill();
                Assert.True(Assets(agent).Count(a => ((string)a["Name"]).StartsWith("s")) < 5);

                agent.Start();
                Seen(agent, "Start upload from queue after restart of agent service");
                WaitForNoPending(agent);
                // Every s file must be stored at its full size after the restart.
                Assert.All(new[] { "s1", "s2", "s3", "s4", "s5" }, s => Assert.Equal(20000000L, (long)Version(agent, s)["Size"]));
                // Removes the stored blobs, which include 100,000,000 bytes from the s files, so
                // they do not stay behind in the temp folder.
                Directory.Delete(Path.Combine(agent.CloudFolder, "storage"), true);
            }
        }

        [Fact]
        public void RefusesRiskyFilesUploadsBeyondTheQuotaAndRetriesAFailingUploadTwice()
        {
            using (var agent = Registered())
            {
                var folder = Files(agent, "Data", 0, "one.txt", "run.bat");
                var one = Path.Combine(folder, "one.txt");
                // The same refusal, with status 500, is expected when queueing the folder that
                // holds run.bat and when queueing a list that names it.
                foreach (var request in new object[] { new { SourceFolderOrFile = folder }, new { SourceFolderOrFile = one + "|" + Path.Combine(folder, "run.bat"), FileUpload = true } })
                {
                    Assert.Contains("QueueFilesForUploadRequest has risky file", Text(agent.Post(Api + "queuefilesforupload", request), HttpStatusCode.InternalServerError));
                }
                Assert.Contains("has risky file", Text(agent.Post(Api + "sharefilestoservice", Path.Combine(folder, "run.bat")), HttpStatusCode.InternalServerError));
                // A request with an empty body reaches the route as a null request and gets 400.
                Assert.Contains("QueueFilesForUploadRequest is null", Text(agent.Post(Api + "queuefilesforupload"), HttpStatusCode.BadRequest));
                Assert.Contains("Source folder does not exist", Text(agent.Post(Api + "queuefilesforupload", new { SourceFolderOrFile = folder + "-gone" }), HttpStatusCode.BadRequest));

                Queue(agent, one, true);
                Seen(agent, "uploaded at");
                var storage = Path.Combine(agent.CloudFolder, "storage.json");
                var text = File.ReadAllText(storage);
                var json = JObject.Parse(text);
                // Sets the owner's quota to the size of one.txt, which is already stored, so
                // another copy cannot fit.
                json["QuotaBytes"][(string)Assets(agent)[0]["Owner"]] = new FileInfo(one).Length; // all used, nothing left for another copy
                File.WriteAllText(storage, json.ToString());
                Queue(agent, one, true);
                Seen(agent, "Insufficient cloud storage space for upload");
                // A quota of 1 byte is below what is already used, which gives the full-account
                // message instead.
                json["QuotaBytes"][(string)Assets(agent)[0]["Owner"]] = 1;
                File.WriteAllText(storage, json.ToString());
                Queue(agent, one, true);
                Seen(agent, "Your cloud account is full");

                // Puts back the original storage.json so that the quota no longer blocks uploads.
                File.WriteAllText(storage, text);
                var uploads = Path.Combine(agent.CloudFolder, "storage", "uploads");
                // Replaces the uploads folder with a plain file, so every write there fails and
                // the upload takes its retry path.
                Directory.Delete(uploads, true);
                File.WriteAllText(uploads, "not a folder");
                Queue(agent, one, true);
                Seen(agent, "Unable to upload file 'one.txt' after 2 tries");
                WaitForNoPending(agent);
                // There must still be one version, from the first upload; the failed tries stored
                // nothing.
                Assert.Single(Assets(agent).Single(a => (string)a["Name"] == "one.txt")["Versions"]);
                // The pause gives any late success message time to appear before the count below.
                Thread.Sleep(500);
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(agent.Output, "uploaded at")); // not after the failure
            }
        }

        [Fact]
        public void UploadsAndDownloadsAFileThroughPresignedUrls()
        {
            using (var agent = new AgentProcess())
            using (var server = new HttpListener())
            {
                agent.Start();
                var stored = new MemoryStream();
                // This listener plays the storage bucket. A PUT keeps the body in memory, a GET
                // for none.pdf answers 404, and any other GET returns what was stored.
                server.Prefixes.Add("http://127.0.0.1:42899/bucket/");
                server.Start();
                Task.Run(() =>
                {
                    while (true)
                    {
                        var context = server.GetContext();
                        if (context.Request.HttpMethod == "PUT") context.Request.InputStream.CopyTo(stored);
                        else if (context.Request.Url.AbsolutePath.EndsWith("none.pdf")) context.Response.StatusCode = 404;
                        else context.Response.OutputStream.Write(stored.ToArray(), 0, (int)stored.Length);
                        context.Response.Close();
                    }
                });
                var file = Path.Combine(Files(agent, "Transfer", 0, "report.pdf"), "report.pdf");
                const string url = "http://127.0.0.1:42899/bucket/report.pdf?X-Amz-Signature=abc";

                Assert.True((bool)agent.PostJson("agent/filetransfer/upload", new { FullFilePath = file, SecureUrl = url }));
                Assert.Equal(File.ReadAllBytes(file), stored.ToArray());
                var copy = Path.Combine(agent.Folder, "copy.pdf");
                Assert.True((bool)agent.PostJson("agent/filetransfer/download", new { PresignedUrl = url, DownloadPath = copy }));
                Assert.Equal(stored.ToArray(), File.ReadAllBytes(copy));
                // The 404 from storage becomes a 400 from the agent, and no file is left at the
                // target path.
                var notFound = agent.Post("agent/filetransfer/download", new { PresignedUrl = url.Replace("report.pdf", "none.pdf"), DownloadPath = copy + ".none" });
                Assert.Equal(HttpStatusCode.BadRequest, notFound.StatusCode);
                Assert.False(File.Exists(copy + ".none"));
                // A missing source file gets 400, and the message names that file.
                var missing = agent.Post("agent/filetransfer/upload", new { FullFilePath = file + ".missing", SecureUrl = url });
                Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
                Assert.Contains("report.pdf.missing", missing.Content.ReadAsStringAsync().Result);
            }
        }

        private static void Queue(AgentProcess agent, string path, bool fileUpload) =>
            agent.PostJson(Api + "queuefilesforupload", new { SourceFolderOrFile = path, FileUpload = fileUpload });

        private static void Seen(AgentProcess agent, string text) => agent.WaitForOutput(text, TimeSpan.FromSeconds(30));

        /// <summary>
        /// Returns a started and registered agent; the caller must dispose of it.
        /// </summary>
        private static AgentProcess Registered()
        {
            var agent = new AgentProcess();
            agent.Start();
            agent.Register();
            return agent;
        }

        /// <summary>Makes the files in a new folder: a line of text each, or (sparse) files of that size.</summary>
        private static string Files(AgentProcess agent, string folder, long size, params string[] names)
        {
            // FullName gives an absolute path, which is what the routes receive.
            var path = Directory.CreateDirectory(Path.Combine(agent.Folder, folder)).FullName;
            foreach (var name in names)
            {
                File.WriteAllText(Path.Combine(path, name), name + " " + Guid.NewGuid());
                // SetLength extends each file to size bytes after its text line; the rest stays an
                // unwritten hole.
                if (size > 0) using (var stream = File.OpenWrite(Path.Combine(path, name))) stream.SetLength(size);
            }
            return path;
        }

        private static string Text(System.Net.Http.HttpResponseMessage response, HttpStatusCode expected)
        {
            Assert.Equal(expected, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Reads storage.json anew on each call, so it returns the cloud's latest state.
        /// </summary>
        private static JArray Assets(AgentProcess agent) =>
            (JArray)JObject.Parse(File.ReadAllText(Path.Combine(agent.CloudFolder, "storage.json")))["Assets"];

        /// <summary>
        /// Last gives the most recent version of the single asset with that name.
        /// </summary>
        private static JToken Version(AgentProcess agent, string name) => Assets(agent).Single(a => (string)a["Name"] == name)["Versions"].Last;

        /// <summary>
        /// Polls countpendinguploadrequests every 300 ms for up to 60 s. On timeout the failing
        /// assertion includes the agent's output.
        /// </summary>
        private static void WaitForNoPending(AgentProcess agent)
        {
            var end = DateTime.UtcNow.AddSeconds(60);
            while ((int)agent.PostJson(Api + "countpendinguploadrequests") > 0)
            {
                Assert.True(DateTime.UtcNow < end, "Uploads still pending. Output:\n" + agent.Output);
                Thread.Sleep(300);
            }
        }
    }
}
