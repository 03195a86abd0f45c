/*
 * Checks service bundle creation on a running, registered agent. Bundles can be built for a target
 * day, local copies are kept until uploaded or deleted, and a bundle can be cut short by a
 * shutdown. RegisteredAgentWithLogs prepares each test. It registers the agent, turns Almanac on
 * and writes two small logs whose last write times fall on the two target days used. Bundles are
 * built in the background, so WaitFor polls the history route until a matching entry appears.
 * ZipEntries unpacks a bundle to list its files, and Statuses reads the status events the cloud
 * received for one bundle.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brimerel.Agent.Service.Tests
{
    public class ServiceBundleTests
    {
        /// <summary>
        /// Route prefix of the service bundle endpoints.
        /// </summary>
        private const string Api = "agent/servicebundle/";

        /// <summary>
        /// Checks that a day not written as YYYY-MM-DD is refused. Each accepted day must yield an
        /// uploaded bundle holding only that day's log, together with the database and the
        /// instrument configuration but not the key file.
        /// </summary>
        [Fact]
        public void BundlesForTwoDaysTakeThatDaysLogsAndReachTheServiceFolder_ADayNotYyyyMmDdIsRefused()
        {
            using (var agent = RegisteredAgentWithLogs())
            {
                // A day written day-first is refused, with a message naming the expected format.
                var refused = agent.Post(Api + "startcreateservicebundle", new { RequestTargetDay = "01-05-2024" });
                Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
                Assert.Contains("YYYY-MM-DD", refused.Content.ReadAsStringAsync().Result);

                foreach (var day in new[] { "2024-05-01", "2024-05-02" })
                {
                    Assert.True((bool)agent.PostJson(Api + "startcreateservicebundle", new { RequestTargetDay = day }));
                    // Waits until this day's history leaves Pending, which means the bundle
                    // finished one way or the other.
                    var done = WaitFor(agent, h => (string)h["requestTargetDay"] == day && (string)h["state"] != "Pending");
                    Assert.Equal("NotificationCompleted", (string)done["state"]);
                    Assert.True((bool)done["isUploaded"]);
                    Assert.Equal("SN12345", (string)done["msSerialNumber"]);
                    // The single-history route returns the same JSON as the entry in the list.
                    Assert.Equal(done.ToString(), agent.GetJson(Api + "getservicebundlehistory/" + done["requestId"]).ToString());

                    var files = ZipEntries(agent, (string)done["serviceBundleFullPath"]);
                    // The log name holds the day without dashes, and the next line requires it to
                    // be the bundle's only log.
                    Assert.Contains("Agent/Logs/icagent_Not_Set-" + day.Replace("-", "") + ".log", files);
                    Assert.Single(files, f => f.StartsWith("Agent/Logs/"));
                    Assert.Contains("Agent/ICAgentLocal.db", files);
                    Assert.Contains("RequestSupport/InstrumentConfiguration.json", files);
                    Assert.DoesNotContain("Agent/agent.key", files);
                    Assert.Contains((string)done["serviceBundleName"], File.ReadAllText(Path.Combine(agent.CloudFolder, "storage.json")));
                    // The cloud must have received Pending twice and then NotificationCompleted.
                    // The trailing spaces come from empty or missing error messages.
                    Assert.Equal(new[] { "Pending ", "Pending ", "NotificationCompleted " }, Statuses(agent, done, "NotificationCompleted"));
                }
                // Exactly one history exists per requested day.
                Assert.Equal(2, agent.GetJson(Api + "getservicebundlehistories").Count());
            }
        }

        /// <summary>
        /// Checks that a local copy requires a serial, an incident date and a contact email. It
        /// must stay Pending as a local copy with no upload id. Uploading clears the local-copy
        /// flag, and deleting succeeds only for a bundle that has not been uploaded.
        /// </summary>
        [Fact]
        public void LocalCopiesStayPendingUntilUploadedOrDeleted()
        {
            using (var agent = RegisteredAgentWithLogs())
            {
                Assert.Contains("Serial Number is required", Refusal(agent, new { ContactEmail = "user@example.com", IncidentDate = "2024-05-01" }));
                Assert.Contains("Incident Date is required", Refusal(agent, new { InstrumentSerialNumber = "SN12345", ContactEmail = "user@example.com" }));
                Assert.Contains("Contact Email is required", Refusal(agent, new { InstrumentSerialNumber = "SN12345", IncidentDate = "2024-05-01" }));

                foreach (var day in new[] { "2024-05-01", "2024-05-02" })
                {
                    Assert.True((bool)agent.PostJson(Api + "startcreatelocalcopyservicebundle", new
                    {
                        InstrumentSerialNumber = "SN12345", ContactEmail = "user@example.com", IncidentDate = day + "T09:30:00", Description = "Spray unstable"
                    }));
                    // The day part of the incident date, without its time, becomes the history's
                    // target day.
                    WaitFor(agent, h => (string)h["requestTargetDay"] == day && (bool)h["isLocalCopy"]);
                }
                // Both requests exist by now; they are looked up again by day so that each
                // variable holds a different request.
                var kept = WaitFor(agent, h => (string)h["requestTargetDay"] == "2024-05-02");
                var other = WaitFor(agent, h => (string)h["requestTargetDay"] == "2024-05-01");
                Assert.Equal("Pending", (string)kept["state"]);
                Assert.True((bool)kept["isLocalCopy"]);
                // uploadRequestId stays 0 while nothing has been uploaded.
                Assert.Equal(0, (int)kept["uploadRequestId"]);
                Assert.Contains("RequestSupport/RequestSupport.json", ZipEntries(agent, (string)kept["serviceBundleFullPath"]));
                // An upload that names the bundle without its full path is refused.
                Assert.Equal(HttpStatusCode.BadRequest, agent.Post(Api + "uploadservicebundle", new { ServiceBundleName = "x.zip" }).StatusCode);

                Assert.True((bool)agent.PostJson(Api + "uploadservicebundle", new { ServiceBundleName = kept["serviceBundleName"], ServiceBundleFullPath = kept["serviceBundleFullPath"] }));
                var uploaded = WaitFor(agent, h => (string)h["requestId"] == (string)kept["requestId"] && (string)h["state"] != "Pending");
                Assert.Equal("NotificationCompleted", (string)uploaded["state"]);
                Assert.True((bool)uploaded["isUploaded"]);
                Assert.False((bool)uploaded["isLocalCopy"]);

                // Deleting the uploaded bundle fails. Deleting the one still pending succeeds and
                // removes both its zip file and its history.
                Assert.False((bool)agent.GetJson(Api + "deletependingservicebundlehistory?requestId=" + kept["requestId"]));
                Assert.True((bool)agent.GetJson(Api + "deletependingservicebundlehistory?requestId=" + other["requestId"]));
                Assert.False(File.Exists((string)other["serviceBundleFullPath"]));
                Assert.Equal(JTokenType.Null, agent.GetJson(Api + "getservicebundlehistory/" + other["requestId"]).Type);
                // Only the uploaded bundle's history is left.
                Assert.Equal((string)kept["requestId"], (string)agent.GetJson(Api + "getservicebundlehistories").Single()["requestId"]);
            }
        }

        /// <summary>
        /// Checks that shutting the agent down while a large bundle is being built marks its
        /// history Failed with a disconnect reason, and that the failure is reported to the cloud.
        /// </summary>
        [Fact]
        public void StopDuringGenerationLeavesAFailedHistory()
        {
            using (var agent = RegisteredAgentWithLogs())
            {
                // 40 MiB of random bytes from a fixed seed compress poorly, so building the bundle
                // takes long enough to still be Pending at shutdown, with the same content on each
                // run.
                var big = new byte[40 * 1024 * 1024];
                new Random(1).NextBytes(big);
                WriteLog(agent, "icagent_big.log", big, new DateTime(2024, 4, 1, 10, 0, 0));
                Assert.True((bool)agent.PostJson(Api + "startcreateservicebundle", new { RequestTargetDay = "2024-04-01" }));
                WaitFor(agent, h => (string)h["state"] == "Pending");

                // The history route is polled after the shutdown request, until the failure
                // appears; the test then waits for the stop message.
                agent.Post("agent/general/shutdown");
                var failed = WaitFor(agent, h => (string)h["state"] != "Pending");
                Assert.Equal("Failed", (string)failed["state"]);
                Assert.Equal("Almanac Agent was disconnected while service bundle generation was in progress", (string)failed["failedReason"]);
                agent.WaitForOutput("has stopped", TimeSpan.FromSeconds(60));
                Assert.Contains("Failed " + failed["failedReason"], Statuses(agent, failed, "Failed"));
                File.Delete(Path.Combine(agent.Folder, "AgentData", "Logs", "icagent_big.log")); // big: not kept in /tmp
                // Removes the generated bundles and any uploaded storage, so the large data does
                // not stay on disk.
                Directory.Delete(Path.Combine(agent.Folder, "AgentData", "ServiceBundles"), true);
                if (Directory.Exists(Path.Combine(agent.CloudFolder, "storage")))
                {
                    Directory.Delete(Path.Combine(agent.CloudFolder, "storage"), true);
                }
            }
        }

        /// <summary>A registered agent with a log of 2024-05-01 and one of 2024-05-02 (by their last write times).</summary>
        private static AgentProcess RegisteredAgentWithLogs()
        {
            // The agent is returned started and not disposed; each caller owns it through its
            // using block.
            var agent = new AgentProcess();
            agent.Start();
            agent.Register();
            agent.PostJson("agent/general/changealmanacstatus", true); // the cloud takes bundle statuses with Almanac on
            foreach (var day in new[] { 1, 2 })
            {
                // Two bytes of content are enough; the file name carries the day, and the last
                // write time is set to the same day.
                WriteLog(agent, $"icagent_Not_Set-2024050{day}.log", new byte[] { 65, 10 }, new DateTime(2024, 5, day, 10, 0, 0));
            }
            return agent;
        }

        /// <summary>The statuses of a bundle that the stand-in cloud received, once the one expected is among them.</summary>
        private static string[] Statuses(AgentProcess agent, JToken history, string expected)
        {
            // Keeps the Data of each event that matches this history on both request id and bundle
            // file name.
            Func<JToken[], JToken[]> ofBundle = events => events.Select(e => e["Data"])
                .Where(e => (string)e["RequestId"] == (string)history["requestId"] && (string)e["FileName"] == (string)history["serviceBundleName"]).ToArray();
            // The same filter is used twice: as the condition passed to CloudEvents, and on the
            // events it returns. Each status is then joined to its error message with a space, for
            // example "Failed " followed by the reason.
            return ofBundle(agent.CloudEvents("ServiceBundleExecutionStatus", events => ofBundle(events).Any(e => (string)e["Status"] == expected)))
                .Select(e => (string)e["Status"] + " " + e["ErrorMessage"]).ToArray();
        }

        private static void WriteLog(AgentProcess agent, string name, byte[] content, DateTime written)
        {
            var path = Path.Combine(agent.Folder, "AgentData", "Logs", name);
            File.WriteAllBytes(path, content);
            // The time is set after writing, because the write itself would otherwise replace it.
            File.SetLastWriteTime(path, written);
        }

        /// <summary>
        /// Posts a local-copy request that must be refused and returns its body for matching.
        /// </summary>
        private static string Refusal(AgentProcess agent, object args)
        {
            var response = agent.Post(Api + "startcreatelocalcopyservicebundle", args);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        private static JToken WaitFor(AgentProcess agent, Func<JToken, bool> match)
        {
            // Up to 150 tries 200 ms apart, about 30 seconds, returning the first history in list
            // order that matches.
            for (var i = 0; i < 150; i++)
            {
                var found = agent.GetJson(Api + "getservicebundlehistories").FirstOrDefault(match);
                if (found != null)
                {
                    return found;
                }
                Thread.Sleep(200);
            }
            // The agent's output is attached to help explain the timeout.
            throw new TimeoutException("No such service bundle history. Output:\n" + agent.Output);
        }

        private static string[] ZipEntries(AgentProcess agent, string zip)
        {
            // Each bundle gets its own folder named after the zip, since ExtractToDirectory fails
            // when a file it would write already exists.
            var folder = Path.Combine(agent.Folder, "unzipped-" + Path.GetFileNameWithoutExtension(zip));
            ZipFile.ExtractToDirectory(zip, folder);
            // Paths are made relative to that folder and use forward slashes, so a nested log
            // becomes Agent/Logs/ followed by its name.
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(folder.Length + 1).Replace('\\', '/')).ToArray();
        }
    }
}
