/*
 * Tests linking, switching, logging in and out, role changes, contact numbers and unlinking of
 * users on a registered agent. Each test starts its own process through StartRegistered. It checks
 * the answers of the linked-user endpoints together with the cloud folder's devices.json and, in
 * one case, a NotificationHub subscription. User names and passwords go base64-encoded in bodies
 * and path segments. Some endpoints take plain text instead: switchactiveuser, agentmodifyuserrole
 * and updateServiceContactProvider. The last test unregisters the agent to show that cloud-bound
 * calls are then refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brimerel.Agent.Service.Tests
{
    public class LinkedUserTests
    {
        /// <summary>
        /// Route prefix for the linked-user endpoints; actions and path arguments are appended to
        /// it directly.
        /// </summary>
        private const string U = "agent/linkedusers/";

        private static string B(string text) => AgentProcess.Base64(text);

        /// <summary>
        /// The caller owns the returned process and must dispose it; registering first keeps the
        /// linked-user calls from being refused as disconnected.
        /// </summary>
        private static AgentProcess StartRegistered()
        {
            var agent = new AgentProcess();
            agent.Start();
            agent.Register();
            return agent;
        }

        /// <summary>
        /// A wrong password still comes back as parsed JSON with an error field, so callers inspect
        /// the body rather than the status code.
        /// </summary>
        private static JToken Link(AgentProcess agent, string user, string password) =>
            agent.PostJson(U + "addlinkeduser", new { userName = B(user), password = B(password) });

        /// <summary>
        /// Blocks on the response body; used for refusals whose text carries the reason.
        /// </summary>
        private static string Text(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        /// <summary>
        /// Returns devices.json as raw text, so checks on it are plain substring tests.
        /// </summary>
        private static string Devices(AgentProcess agent) => File.ReadAllText(Path.Combine(agent.CloudFolder, "devices.json"));

        [Fact]
        public void LinksTwoUsersRefusesAWrongPasswordAndUnlinkingTheActiveOneLogsItOut()
        {
            using (var agent = StartRegistered())
            {
                // A third account is added to the accounts file so that its credentials are
                // accepted when it is linked at 157.
                var accounts = Path.Combine(agent.CloudFolder, "accounts.json");
                var list = JArray.Parse(File.ReadAllText(accounts));
                list.Add(new JObject { ["UserName"] = "carol@example.com", ["Password"] = "carol-pass", ["PrincipalId"] = "p-carol" });
                File.WriteAllText(accounts, list.ToString());

                Assert.Equal("Enter Valid Username And Password", (string)Link(agent, "user@example.com", "wrong")["error"]);
                Assert.True((bool)Link(agent, "user@example.com", "user-pass")["isSuccess"]);
                Assert.True((bool)Link(agent, "carol@example.com", "carol-pass")["isSuccess"]);
                // Three entries: the account active after registration plus the two linked here.
                Assert.Equal(3, agent.GetJson(U + "listlinkedusers").Count());
                var carol = agent.GetJson(U + "getlinkeduserbyusername/" + B("carol@example.com"));
                // Joins principal id and role so that one assertion checks both; a newly linked
                // user gets the role User.
                Assert.Equal("p-carol|User", carol["principalId"] + "|" + carol["role"]);
                // Linking writes the user's principal id into the device record, and unlinking
                // removes it at 180.
                Assert.Contains("p-carol", Devices(agent));

                // The subscription is set up before the unlink so that the notification sent
                // during the unlink is not missed.
                var hub = new HubConnection(AgentProcess.BaseUrl);
                var proxy = hub.CreateHubProxy("NotificationHub");
                JObject unlinked = null;
                var seen = new ManualResetEventSlim();
                // The handler stores the payload and then signals the event, so the payload is set
                // once the Wait at 176 returns.
                proxy.On<JObject>("OnNotifyRemoteUnlinkUserEventArgs", p => { unlinked = p; seen.Set(); });
                hub.Start(new LongPollingTransport()).Wait();
                proxy.Invoke("StartNotify").Wait();

                // Makes the third account the logged-in active user, so the unlink below removes
                // the active user.
                agent.PostJson(U + "updateLoggedInActiveUser/" + B("carol@example.com"));
                Assert.Equal("True", (string)agent.GetJson(U + "loginstatus"));
                Assert.True((bool)agent.PostJson(U + "unlinkuser", new { userName = B("carol@example.com"), isActive = true })["isSuccess"]);

                // Unlinking the active user logs it out.
                Assert.Equal("False", (string)agent.GetJson(U + "loginstatus"));
                // Waits up to 20 seconds and requires the notification to carry isActive as true.
                Assert.True(seen.Wait(TimeSpan.FromSeconds(20)) && (bool)unlinked["isActive"], "unlink notification");
                hub.Stop();
                // With no user logged in, the full active-user lookup is refused with 400.
                Assert.Equal(HttpStatusCode.BadRequest, agent.Send(HttpMethod.Get, U + "activetfcuserfull").StatusCode);
                Assert.Equal(2, agent.GetJson(U + "listlinkedusers").Count());
                Assert.DoesNotContain("p-carol", Devices(agent));
            }
        }

        [Fact]
        public void SwitchesLogsInAndOutWithOneActiveUser()
        {
            using (var agent = StartRegistered())
            {
                Link(agent, "user@example.com", "user-pass");
                agent.PostJson(U + "switchactiveuser", "user@example.com");
                Assert.Equal("user@example.com", (string)agent.GetJson(U + "activetfcuser")["activeTfcUserName"]);
                Assert.Equal("Uma", (string)agent.GetJson(U + "activeuserdetailsfromtfc")["firstName"]);

                // Logging in by the base64 user name also makes that account active, replacing the
                // user chosen by the switch just before.
                Assert.True((bool)agent.PostJson(U + "updateLoggedInActiveUser/" + B("admin@example.com")));
                Assert.Equal("True", (string)agent.GetJson(U + "loginstatus"));
                Assert.Equal("admin@example.com", (string)agent.GetJson(U + "activetfcuserfull")["userName"]);
                Assert.Equal("Ada", (string)agent.GetJson(U + "activeuserdetailsfromtfc")["firstName"]);
                // After the switch and login, exactly one linked user is flagged active.
                Assert.Single(agent.GetJson(U + "listlinkedusers"), u => (bool)u["isActive"]);

                // A logout leaves loginstatus as the text False rather than a boolean.
                agent.PostJson(U + "logoutuser", false);
                Assert.Equal("False", (string)agent.GetJson(U + "loginstatus"));
            }
        }

        [Fact]
        public void AnAdminChangesARoleAndTheCodesComeFromTheRegistration()
        {
            using (var agent = StartRegistered())
            {
                Link(agent, "user@example.com", "user-pass");
                // The role change takes the user name in plain text, not base64.
                var promote = new { userName = "user@example.com", newRole = "Admin" };
                agent.PostJson(U + "switchactiveuser", "user@example.com");
                // Refused while a non-admin user is active; the error comes back in the JSON body.
                Assert.Contains("Only an admin", (string)agent.PostJson(U + "agentmodifyuserrole", promote)["error"]);

                agent.PostJson(U + "switchactiveuser", "admin@example.com");
                Assert.True((bool)agent.PostJson(U + "agentmodifyuserrole", promote)["isSuccess"]);
                Assert.Equal("Admin", (string)agent.GetJson(U + "getlinkeduserbyusername/" + B("user@example.com"))["role"]);
                // The role change is also written to the device's linked users in devices.json.
                var cloudUsers = JArray.Parse(Devices(agent))[0]["LinkedUsers"];
                Assert.Equal("Admin", (string)cloudUsers.First(u => (string)u["UserName"] == "user@example.com")["Role"]);

                var deviceId = (string)agent.GetJson("agent/register/registrationsummary")["deviceId"];
                // The link is built from the registered device id and the URL-escaped instrument
                // name; only the part up to the code parameter is checked.
                Assert.StartsWith($"brimerel-link://device/{deviceId}?name=Orbitrap%20Lab%201&code=", (string)agent.GetJson(U + "getcodes"));
            }
        }

        [Fact]
        public void ContactNumbersAndOneServiceContactProviderClearingTheNumberRemovesIt()
        {
            using (var agent = StartRegistered())
            {
                Link(agent, "user@example.com", "user-pass");
                // Before any change, the admin account is the service contact.
                Assert.Equal("admin@example.com", (string)agent.GetJson(U + "getservicecontactuser"));

                // The endpoint answers 1 for a stored number.
                Assert.Equal(1, (int)agent.PostJson(U + "updateServiceContactNumber", new { userName = B("user@example.com"), contactNumber = "+1 555 0199" }));
                Assert.Equal("+1 555 0199", (string)agent.GetJson(U + "getUserContactNumber/" + B("user@example.com")));
                // Two users have a number: the new one and one already holding a number, which the
                // admin's contact role at 232 suggests is the admin.
                Assert.Equal(2, agent.GetJson(U + "usersWithContactNumber").Count());
                Assert.Equal(HttpStatusCode.BadRequest, agent.Post(U + "updateServiceContactNumber").StatusCode); // no body

                // Making the user the contact provider moves the flag, so exactly one linked user
                // carries it afterwards.
                Assert.Equal(1, (int)agent.PostJson(U + "updateServiceContactProvider", "user@example.com"));
                Assert.Equal("user@example.com", (string)agent.GetJson(U + "getservicecontactuser"));
                Assert.Single(agent.GetJson(U + "listlinkedusers"), u => (bool)u["isServiceContactNumber"]);
                // Waits up to 5 seconds for the agent's output to report the contact and serial
                // numbers.
                agent.WaitForOutput("signature database: user@example.com +1 555 0199, serial numbers SN12345", TimeSpan.FromSeconds(5));

                // An empty number removes the user's number and also leaves no service contact
                // user.
                agent.PostJson(U + "updateServiceContactNumber", new { userName = B("user@example.com"), contactNumber = "" });
                Assert.Null((string)agent.GetJson(U + "getservicecontactuser"));
                Assert.Single(agent.GetJson(U + "usersWithContactNumber"));
                Assert.True((bool)agent.PostJson(U + "syncservicecontactinfo"));
            }
        }

        [Fact]
        public void RefusesInvalidInputAndEveryCloudCallWhenDisconnected()
        {
            using (var agent = StartRegistered())
            {
                // Validation failures come back as 400 bodies whose text names the missing field.
                Assert.Contains("addlinkeduser: - username is required", Text(agent.Post(U + "addlinkeduser", new { userName = "", password = B("x") })));
                Assert.Contains("password is required", Text(agent.Post(U + "addlinkeduser", new { userName = B("user@example.com") })));
                Assert.Contains("linkedUserName cannot be null", Text(agent.Send(HttpMethod.Get, U + "getlinkeduserbyusername/" + B(" "))));
                Assert.Contains("LocalLinkedUser is null", Text(agent.Post(U + "unlinkuser")));
                // Unlinking the sole admin is refused in the JSON body rather than by status code.
                Assert.Equal("The only admin user cannot be unlinked", (string)agent.PostJson(U + "unlinkuser", new { userName = B("admin@example.com") })["error"]);

                // After unregistering, the agent counts as disconnected from the cloud.
                agent.PostJson("agent/register/unregisterinstrument");
                // All three requests are sent while the array is built, before the loop checks any
                // of them.
                foreach (var refused in new[]
                         {
                             agent.Post(U + "addlinkeduser", new { userName = B("user@example.com"), password = B("user-pass") }),
                             agent.Post(U + "switchactiveuser", "admin@example.com"),
                             agent.Post(U + "unlinkuser", new { userName = B("admin@example.com") })
                         })
                {
                    Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
                    Assert.Contains("Disconnected from cloud", Text(refused));
                }
            }
        }
    }
}
