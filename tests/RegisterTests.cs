/*
 * Drives a running agent process over HTTP, a SignalR hub and the files in its cloud folder to
 * check that an instrument registers, renames and unregisters. Each test starts its own
 * AgentProcess inside a using block and registers it. It then compares the registration summary
 * route with the JSON files in the cloud folder. Remote commands and notifications act
 * asynchronously, so helpers poll for them. WaitUntil retries a condition every half second for up
 * to a minute. RegisterAgain counts log lines so that a second registration in the same process
 * can be told apart from the first. Some tests stop and restart the same agent to check which
 * state survives a restart.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Threading;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brimerel.Agent.Service.Tests
{
    public class RegisterTests
    {
        /// <summary>
        /// Route prefix shared by the registration endpoints; each call appends an action name to
        /// it.
        /// </summary>
        private const string R = "agent/register/";

        private static void WaitUntil(Func<bool> done, string what)
        {
            // The deadline is fixed once, before the first check. If done is already true on
            // entry, the method returns at once without sleeping. Otherwise it checks done every
            // 500 ms and fails with the message what once about 60 seconds pass without done
            // returning true.
            for (var end = DateTime.UtcNow.AddSeconds(60); !done(); Thread.Sleep(500)) Assert.True(DateTime.UtcNow < end, what);
        }

        /// <summary>
        /// A token without values is how these tests recognise an unregistered agent.
        /// </summary>
        private static JToken Summary(AgentProcess agent) => agent.GetJson(R + "registrationsummary");

        /// <summary>
        /// Blocks on Result to read the body as plain text, so refusal messages that are not JSON
        /// can be matched with Contains.
        /// </summary>
        private static string Text(AgentProcess agent, string path, object body = null) => agent.Post(path, body).Content.ReadAsStringAsync().Result;

        /// <summary>
        /// Tests match on the text of these files, for example a "DeviceName" entry written with a
        /// space after the colon.
        /// </summary>
        private static string Cloud(AgentProcess agent, string file) => File.ReadAllText(Path.Combine(agent.CloudFolder, file));

        /// <summary>Queues a Device Connect command for the registered device in the stand-in cloud.</summary>
        private static void Command(AgentProcess agent, string command, string args) =>
            File.WriteAllText(Path.Combine(agent.CloudFolder, "remotecommands.json"),
                $"[{{\"DeviceId\":\"{Summary(agent)["deviceId"]}\",\"Command\":\"{command}\",\"Args\":{args}}}]");

        /// <summary>Registers again in the same run (Register() waits for a log line the first registration wrote).</summary>
        private static void RegisterAgain(AgentProcess agent, string user, string password, string name)
        {
            // Splitting the whole output on the phrase gives one more piece than the number of
            // times it occurs: output with two such lines gives 3.
            Func<int> count = () => agent.Output.Split(new[] { "Updated IsAlmanacEnabled" }, StringSplitOptions.None).Length;
            // The count is taken before registering, so only a line written by this new
            // registration can raise it.
            var seen = count();
            agent.Register(user, password, name);
            // Both conditions are needed. The count shows that a new registration was logged, and
            // the name check shows that the summary already reflects it rather than the previous
            // registration.
            WaitUntil(() => count() > seen && (string)Summary(agent)["instrumentName"] == name, "not registered as " + name);
        }

        /// <summary>
        /// Checks that each malformed registration is refused and leaves nothing registered. Then
        /// checks that a valid registration makes the account an admin, writes the device into the
        /// cloud files and raises a hub notification.
        /// </summary>
        [Fact]
        public void RegistersTheInstrumentWithTheAccountAsAdminAfterRefusingInvalidInput()
        {
            using (var agent = new AgentProcess())
            {
                agent.Start();
                Assert.False(Summary(agent).HasValues);
                // Account names travel Base64-encoded in the route, and this lookup works before
                // any registration.
                Assert.Equal("5f0c2a9e-0002-4c1e-9b1a-user00000002", (string)agent.GetJson(R + "getuserdetailsbyemailId/" + AgentProcess.Base64("user@example.com"))["principalId"]);
                Assert.Equal(HttpStatusCode.BadRequest, agent.Post(R + "validateusercredential",
                    new { userName = AgentProcess.Base64("admin@example.com"), password = AgentProcess.Base64("wrong") }).StatusCode);

                // The hub subscription is made before registering so the admin-linked notification
                // cannot be missed; long polling is chosen as the transport.
                var hub = new HubConnection(AgentProcess.BaseUrl);
                var proxy = hub.CreateHubProxy("NotificationHub");
                JObject linked = null;
                // The handler only stores the payload; the test later polls this variable, because
                // the handler runs on a hub thread.
                proxy.On<JObject>("OnNotifyAdminUserLinkEventArgs", p => linked = p);
                hub.Start(new LongPollingTransport()).Wait();
                proxy.Invoke("StartNotify").Wait();

                // The response carries an error field for a refused registration, so the local
                // helper returns the parsed JSON rather than checking the status.
                JToken Register(string user, string serial, string env = "Not_Set") => agent.PostJson(R + "registerInstrument",
                    new { cloudUserName = AgentProcess.Base64(user), cloudInstName = "Orbitrap", msSerialNumber = serial, agentEnv = env });
                // A capitalised address, a blank serial and an unknown environment each get their
                // own error text, while a body without the other fields gets a 400.
                Assert.Equal("Invalid Email-id", (string)Register("Admin@Example.com", "SN12345")["error"]);
                Assert.Equal("Serial Number is required", (string)Register("admin@example.com", " ")["error"]);
                Assert.Equal("Unknown environment: Prd", (string)Register("admin@example.com", "SN12345", "Prd")["error"]);
                Assert.Equal(HttpStatusCode.BadRequest, agent.Post(R + "registerInstrument", new { cloudUserName = AgentProcess.Base64("admin@example.com") }).StatusCode);
                // None of the refused attempts may leave a registration behind.
                Assert.False(Summary(agent).HasValues);

                agent.Register();

                var summary = Summary(agent);
                Assert.True((bool)summary["hasToken"]);
                Assert.Equal("admin@example.com", (string)summary["registeredByUserName"]);
                Assert.Equal("Admin", (string)agent.GetJson("agent/linkedusers/listlinkedusers")[0]["role"]);
                Assert.Contains("\"DeviceName\": \"Orbitrap Lab 1\"", Cloud(agent, "devices.json"));
                Assert.Contains("\"AdminUserName\": \"admin@example.com\"", Cloud(agent, "deviceconnect.json"));
                Assert.True((bool)agent.GetJson(R + "cloudconnectivitycheck")["isSuccess"]);
                // The notification can arrive after the HTTP calls have returned, hence the
                // polling.
                WaitUntil(() => linked != null, "no admin-linked notification");
                Assert.Equal("admin@example.com", (string)linked["userName"]);
                hub.Stop();
            }
        }

        /// <summary>
        /// Checks that local renames depend on the Almanac status and on the name's length. Then
        /// checks that a rename queued in the cloud is applied after a restart.
        /// </summary>
        [Fact]
        public void RenamesHereAndFromTheCloudAlsoAfterARestart()
        {
            using (var agent = new AgentProcess())
            {
                agent.Start();
                agent.Register();
                // With Almanac still off the rename is refused with a message; switching it on
                // next lets renames through.
                Assert.Contains("Almanac is Disabled", Text(agent, R + "renameinstrument", "Lab 2"));
                agent.PostJson("agent/general/changealmanacstatus", true);
                Assert.Equal(HttpStatusCode.BadRequest, agent.Post(R + "renameinstrument", "").StatusCode);
                // A 71-character name is refused, like an empty one.
                Assert.Equal(HttpStatusCode.BadRequest, agent.Post(R + "renameinstrument", new string('x', 71)).StatusCode);

                Assert.True((bool)agent.PostJson(R + "renameinstrument", "Orbitrap Lab 2")["isSuccess"]);
                Assert.Equal("Orbitrap Lab 2", (string)Summary(agent)["instrumentName"]);
                Assert.Contains("\"DeviceName\": \"Orbitrap Lab 2\"", Cloud(agent, "devices.json"));

                // The restart makes the remote rename below depend on registration data read back
                // at start.
                agent.Stop();
                agent.Start();
                // Command reads the device id from the summary, so it must run while the agent is
                // registered.
                Command(agent, "Rename", "{\"NewName\":\"Orbitrap Lab 3\"}");
                WaitUntil(() => (string)Summary(agent)["instrumentName"] == "Orbitrap Lab 3", "remote rename not done");
                Assert.Contains("\"DeviceName\": \"Orbitrap Lab 3\"", Cloud(agent, "devices.json"));
            }
        }

        /// <summary>
        /// Checks that only the admin account can unregister locally. Unregistering must clear the
        /// linked users and the cloud device list, and a cloud Disconnect command must unregister
        /// the device too.
        /// </summary>
        [Fact]
        public void UnregistersAsAdminOnlyAndFromTheCloud()
        {
            using (var agent = new AgentProcess())
            {
                agent.Start();
                agent.Register();
                // Adds a second account and makes it the active one, so the unregister below is
                // refused.
                agent.PostJson("agent/linkedusers/addlinkeduser", new { UserName = AgentProcess.Base64("user@example.com"), Password = AgentProcess.Base64("user-pass") });
                agent.PostJson("agent/linkedusers/switchactiveuser", "user@example.com");
                Assert.Contains("only admin users can disconnect", Text(agent, R + "unregisterinstrument"));

                agent.PostJson("agent/linkedusers/switchactiveuser", "admin@example.com");
                var result = agent.PostJson(R + "unregisterinstrument");
                // A plain successful unregister carries a null warning, unlike the rejected-token
                // path in the next test.
                Assert.True((bool)result["isSuccess"] && result["warning"].Type == JTokenType.Null);
                Assert.False(Summary(agent).HasValues);
                Assert.Empty(agent.GetJson("agent/linkedusers/listlinkedusers"));
                Assert.Equal("[]", Cloud(agent, "devices.json"));
                // Once disconnected, renames are refused with a disconnected message.
                Assert.Contains("Disconnected from cloud", Text(agent, R + "renameinstrument", "Lab"));

                // Registers again under the second account, which the Disconnect command below
                // then names.
                RegisterAgain(agent, "user@example.com", "user-pass", "Q Exactive Bay 7");
                Command(agent, "Disconnect", "{\"UserName\":\"user@example.com\"}");
                WaitUntil(() => !Summary(agent).HasValues, "remote disconnect not done");
                Assert.Equal("[]", Cloud(agent, "devices.json"));
            }
        }

        /// <summary>
        /// Checks that unregistering still clears the local token, with a warning, when the cloud
        /// rejects the call.
        /// </summary>
        [Fact]
        public void UnregisterClearsTheTokenWithAWarningWhenTheCloudAnswers401Or403()
        {
            using (var agent = new AgentProcess())
            {
                agent.Start();
                agent.Register();
                var devices = Path.Combine(agent.CloudFolder, "devices.json");
                File.WriteAllText(devices, File.ReadAllText(devices).Replace("\"Role\": \"Admin\"", "\"Role\": \"User\"")); // 403
                Assert.StartsWith("Instrument token is invalid", (string)agent.PostJson(R + "unregisterinstrument")["warning"]);
                Assert.False(Summary(agent).HasValues);

                RegisterAgain(agent, "admin@example.com", "admin-pass", "Orbitrap Lab 2");
                // An empty device list leaves the device unknown to the cloud.
                File.WriteAllText(devices, "[]"); // 401
                Assert.StartsWith("Instrument token is invalid", (string)agent.PostJson(R + "unregisterinstrument")["warning"]);
                Assert.False(Summary(agent).HasValues);
            }
        }

        /// <summary>
        /// Checks that a token stored in the older form is migrated at start when the cloud accepts
        /// it, and removed when the cloud does not.
        /// </summary>
        [Fact]
        public void MigratesALegacyTokenAtStartOrDropsItWhenTheCloudRefuses()
        {
            using (var agent = new AgentProcess())
            {
                agent.Start();
                agent.Register();
                var deviceId = (string)Summary(agent)["deviceId"];
                // Stops the agent and edits the registration row directly in the local SQLite
                // database. The row gets Slot = 2 plus any extra SET clause, and then the agent
                // starts again so that start-up meets the edited row.
                void Legacy(string set)
                {
                    agent.Stop();
                    using (var db = new SQLiteConnection("Data Source=" + Path.Combine(agent.Folder, "AgentData", "ICAgentLocal.db")))
                    using (var sql = new SQLiteCommand("UPDATE InstrumentRegistration SET Slot = 2" + set, db))
                    {
                        db.Open();
                        // Exactly one row must change, which proves the registration row exists
                        // before the restart.
                        Assert.Equal(1, sql.ExecuteNonQuery());
                    }
                    agent.Start();
                }

                Legacy("");
                Assert.Contains("Icon token migrated", agent.Output);
                // Migration keeps the same device id.
                Assert.Equal(deviceId, (string)Summary(agent)["deviceId"]);

                // A MasterToken the cloud does not know makes start-up drop the registration
                // altogether.
                Legacy(", MasterToken = 'not-the-token'");
                Assert.Contains("Icon token removed", agent.Output);
                Assert.False(Summary(agent).HasValues);
            }
        }
    }
}
