/*
 * Tests the agent's update path end to end. Release writes an installer and a manifest line into
 * the cloud folder, the agent is queried or told to check for updates, and the Hub client records
 * the SignalR notifications the agent pushes. One test expects a full download with three progress
 * states and a logged installer run. The other shortens the first timed check, turns auto upgrade
 * off and makes the agent busy through registry values, then expects a refused check, a
 * new-version notice only, and no Updates folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brimerel.Agent.Service.Tests
{
    public class UpgradeTests
    {
        /// <summary>
        /// Hub client method names, also used as the tag stored with each received argument.
        /// </summary>
        private const string Progress = "OnNotifyUpgradeProgressEventArgs", NewVersion = "OnNotifyNewVersionEventArgs";

        private sealed class Hub : IDisposable
        {
            private readonly HubConnection _connection = new HubConnection(AgentProcess.BaseUrl);
            /// <summary>
            /// SignalR invokes the handlers on its own threads, so a concurrent queue holds the
            /// (method, args) pairs that Of reads.
            /// </summary>
            private readonly ConcurrentQueue<(string Method, JObject Args)> _received = new ConcurrentQueue<(string, JObject)>();

            public Hub()
            {
                // The proxy and its handlers are set up before the connection starts, as the
                // SignalR client requires for hub subscriptions.
                var proxy = _connection.CreateHubProxy("NotificationHub");
                proxy.On<JObject>(Progress, args => _received.Enqueue((Progress, args)));
                proxy.On<JObject>(NewVersion, args => _received.Enqueue((NewVersion, args)));
                _connection.Start(new LongPollingTransport()).Wait(TimeSpan.FromSeconds(30));
                proxy.Invoke("StartNotify").Wait(TimeSpan.FromSeconds(30));
            }

            public JObject[] Of(string method) => _received.Where(r => r.Method == method).Select(r => r.Args).ToArray();

            public JObject WaitFor(string method, string text)
            {
                var end = DateTime.UtcNow.AddSeconds(120);
                while (!Of(method).Any(a => a.ToString().Contains(text)) && DateTime.UtcNow < end) Thread.Sleep(200);
                return Of(method).First(a => a.ToString().Contains(text));
            }

            public void Dispose() => _connection.Dispose();
        }

        // a release in the stand-in cloud: the installer, and the manifest line with its SHA-256 appended after the released 3.2.0.0
        private static byte[] Release(AgentProcess agent, string version, string releaseDate)
        {
            var folder = Path.Combine(agent.CloudFolder, "apps", "lsms", "instagent");
            // 300000 bytes from a seeded Random; the array is returned so the downloaded copy can
            // be compared byte for byte.
            var installer = new byte[300000];
            new Random(7).NextBytes(installer);
            File.WriteAllBytes(Path.Combine(folder, "BrimerelAlmanacAgentInstaller.exe"), installer);
            using (var sha = SHA256.Create())
            {
                // BitConverter yields dash-separated hex, so removing the dashes leaves the
                // 64-character SHA-256 digest after the version, followed by a ReleaseDate line.
                File.AppendAllText(Path.Combine(folder, "releases.txt"),
                    $"{version} {BitConverter.ToString(sha.ComputeHash(installer)).Replace("-", "")}\nReleaseDate={releaseDate}\n");
            }
            return installer;
        }

        [Fact]
        public void CheckForUpdatesDownloadsAHigherReleaseAndReportsItsProgress()
        {
            using (var agent = new AgentProcess())
            {
                agent.Start();
                agent.Register();
                Assert.False((bool)agent.GetJson("agent/general/checkupgraderequired")); // released 3.2.0.0 = installed 3.2.0
                var installer = Release(agent, "3.3.0", "2030-01-01");
                // Appending the 3.3.0 line makes the same query report that an upgrade is
                // required.
                Assert.True((bool)agent.GetJson("agent/general/checkupgraderequired"));

                using (var hub = new Hub())
                {
                    agent.PostJson("agent/general/checkforupdates");
                    hub.WaitFor(Progress, "Completed");
                    // The three progress statuses must arrive in exactly this order with nothing
                    // in between.
                    Assert.Equal(new[] { "CheckingForUpdate", "Downloading", "Completed" }, hub.Of(Progress).Select(a => (string)a["status"]));
                }
                var updates = Path.Combine(agent.Folder, "AgentData", "Updates");
                // The folder name joins the environment value, Not_Set, which also appears in the
                // installer arguments, with the version.
                Assert.Equal(installer, File.ReadAllBytes(Path.Combine(updates, "Not_Set_3.3.0", "BrimerelAlmanacAgentInstaller.exe")));
                Assert.Contains("/passive /norestart TFCENVIRONMENT=Not_Set", File.ReadAllText(Path.Combine(updates, "InstallerRuns.log")));
                // No forced upgrade date is reported after this check.
                Assert.Null((DateTime?)agent.GetJson("agent/general/getServiceInfo")["forceUpgradeDate"]);
            }
        }

        [Fact]
        public void ABusyAgentRefusesToUpgradeAndWithAutoUpgradeOffTheTimedCheckOnlyAnnouncesTheNewVersion()
        {
            using (var agent = new AgentProcess())
            {
                var config = Path.Combine(agent.Folder, "Brimerel.Agent.Service.exe.config");
                // Lowers the first timed update check from 5 minutes to 1, before Start, so it
                // fires within the hub's 120-second wait.
                File.WriteAllText(config, File.ReadAllText(config).Replace("\"AgentUpdateFirstCheckMinutes\" value=\"5\"", "\"AgentUpdateFirstCheckMinutes\" value=\"1\""));
                agent.Start();
                agent.Register();
                using (var hub = new Hub())
                {
                    // The settings are read, one flag is changed and the whole object is posted
                    // back.
                    var settings = (JObject)agent.GetJson("agent/general/instsettings");
                    settings["autoUpgradeIsEnabled"] = false;
                    agent.PostJson("agent/general/instsettings", settings);
                    Release(agent, "3.3.0", "2030-01-01");

                    // an acquisition with queued sequences keeps the agent busy
                    const string acquisition = @"SOFTWARE\Wow6432Node\Finnigan\XCalibur\Acquisition";
                    agent.SetRegistryValue(acquisition, "Connected", "1", "int");
                    agent.SetRegistryValue(acquisition, "Queue", "Sequence 1", "string-array");
                    // Post is used so the refused status and its message can be checked.
                    var refused = agent.Post("agent/general/checkforupdates");
                    Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
                    Assert.Contains("the agent service is busy", refused.Content.ReadAsStringAsync().Result);

                    // This notice comes from the timed check, since the explicit check above was
                    // refused.
                    var info = hub.WaitFor(NewVersion, "3.3.0")["serviceInfo"];
                    Assert.Equal(new DateTime(2030, 1, 31), (DateTime)info["forceUpgradeDate"]); // release date + 30 days
                    // With auto upgrade off, no download starts, so no progress notice is sent.
                    Assert.Empty(hub.Of(Progress));
                }
                // Nothing was downloaded, so the Updates folder was never created.
                Assert.False(Directory.Exists(Path.Combine(agent.Folder, "AgentData", "Updates")));
            }
        }
    }
}
