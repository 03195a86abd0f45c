/*
 * Tests the agent's browser sign-in flow and the check for an installed acquisition application. A
 * sign-in starts with a getTokenValue request that stays open until the sign-in ends, so
 * BeginSignIn runs it on a background task. BeginSignIn then waits for the agent to print a new
 * sign-in URL, and Open plays the browser by requesting that URL with credentials. The token
 * returned by the pending request is later used to fetch user details.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Brimerel.Agent.Service.Tests
{
    public class NaaTests
    {
        /// <summary>
        /// Output text that precedes each announced sign-in URL; the URL follows it up to the next
        /// whitespace.
        /// </summary>
        private const string Announced = "Waiting for the user to sign in at ";

        // Starts a sign-in; returns the pending answer and the URL the agent announced.
        private static Task<HttpResponseMessage> BeginSignIn(AgentProcess agent, out string url)
        {
            // Counting announcements first lets the loop below tell a new one from those of
            // earlier sign-ins.
            var count = Regex.Matches(agent.Output, Announced).Count;
            var pending = Task.Run(() => agent.Send(HttpMethod.Get, "agent/general/getTokenValue"));
            var end = DateTime.UtcNow.AddSeconds(20);
            // Polls the output every 200 ms for up to 20 seconds until the count grows.
            while (Regex.Matches(agent.Output, Announced).Count == count && DateTime.UtcNow < end)
            {
                System.Threading.Thread.Sleep(200);
            }
            // Takes the last announced URL, the one that belongs to the sign-in just started.
            url = Regex.Matches(agent.Output, Announced + @"(\S+)").Cast<Match>().Last().Groups[1].Value;
            return pending;
        }

        private static HttpResponseMessage Open(string url, string user, string password)
        {
            using (var browser = new HttpClient())
            {
                // The credentials are appended with an ampersand, which relies on the announced
                // URL already having a query string.
                return browser.GetAsync(url + "&username=" + Uri.EscapeDataString(user) + "&password=" + Uri.EscapeDataString(password)).Result;
            }
        }

        [Fact]
        public void TwoAccountsSignInAndTheirDetailsComeBackByToken()
        {
            using (var agent = new AgentProcess())
            {
                agent.Start();
                string url;
                var pending = BeginSignIn(agent, out url);
                // A wrong password gets 401 but leaves the sign-in pending, so the same URL is
                // used again on the next line.
                Assert.Equal(HttpStatusCode.Unauthorized, Open(url, "user@example.com", "wrong").StatusCode);
                Assert.Contains("Signed in as user@example.com", Open(url, "user@example.com", "user-pass").Content.ReadAsStringAsync().Result);
                // The pending request finishes once the browser sign-in succeeds, and its JSON
                // body is the token string.
                var userToken = (string)AgentProcess.Json(pending.Result);

                pending = BeginSignIn(agent, out url);
                Assert.Equal(HttpStatusCode.OK, Open(url, "admin@example.com", "admin-pass").StatusCode);
                var adminToken = (string)AgentProcess.Json(pending.Result);

                var user = agent.GetJson("agent/general/getUserDetailsFromNAA/" + userToken);
                Assert.Equal("user@example.com", (string)user["userName"]);
                Assert.Equal("Uma", (string)user["firstName"]);
                Assert.Equal("Ada", (string)agent.GetJson("agent/general/getUserDetailsFromNAA/" + adminToken)["firstName"]);
                // An unknown token still returns a JSON body; the failure is reported in isSuccess
                // and error.
                var unknown = agent.GetJson("agent/general/getUserDetailsFromNAA/not-a-token");
                Assert.False((bool)unknown["isSuccess"]);
                Assert.Equal("The token is not valid or has expired.", (string)unknown["error"]);
            }
        }

        [Fact]
        public void StoppingTheListenerEndsAPendingSignIn()
        {
            using (var agent = new AgentProcess())
            {
                agent.Start();
                string url;
                var pending = BeginSignIn(agent, out url);
                Assert.True((bool)agent.GetJson("agent/general/stopHttpListener")["boolvalue"]);
                // Stopping the listener ends the open getTokenValue request within 20 seconds,
                // with a message instead of a token.
                Assert.True(pending.Wait(TimeSpan.FromSeconds(20)));
                Assert.Contains("The sign-in was stopped", pending.Result.Content.ReadAsStringAsync().Result);
            }
        }

        [Fact]
        public void XcaliburCheckFollowsTheRegistry()
        {
            using (var agent = new AgentProcess())
            {
                agent.Start();
                Assert.False((bool)agent.GetJson("agent/general/getIsXcalInstalled"));
                // Writing the version value after Start changes the next answer, so the registry
                // is read again on each call.
                agent.SetRegistryValue(@"SOFTWARE\Wow6432Node\Brimerel Scientific\Installed Version Info\Xcalibur\4.5", "Version", "4.5.445.18");
                Assert.True((bool)agent.GetJson("agent/general/getIsXcalInstalled"));
                Assert.Contains("Xcalibur 4.5.445.18 is installed", agent.Output);
            }
        }
    }
}
