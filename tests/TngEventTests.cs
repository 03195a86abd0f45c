/*
 * Sends instrument events to a running agent over the plain and secure event routes, then checks
 * what arrives at the cloud event sink, what the console shows and what Signature.db holds. Each
 * test owns its own AgentProcess. CloudEvents asks for at least a given number of events of one
 * kind, and Signature builds a signature body whose Secret is derived from its id. The retry test
 * stops the agent, moves row timestamps back directly in SQLite, and restarts so the timed retry
 * and cleanup jobs act on the aged rows.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brimerel.Agent.Service.Tests
{
    public class TngEventTests
    {
        /// <summary>
        /// Route prefixes; the event name such as SessionComplete or Signature is appended to form
        /// the full path.
        /// </summary>
        private const string Plain = "agent/inst/tng/events/";
        private const string Secure = "agent/secure/inst/tng/events/";

        /// <summary>
        /// The predicate only sets a minimum, so a caller that then uses Single or compares a whole
        /// sequence also fails when extra events of that kind show up.
        /// </summary>
        private static JToken[] CloudEvents(AgentProcess agent, string kind, int count) => agent.CloudEvents(kind, events => events.Length >= count);

        /// <summary>
        /// For id sig-1 the body is Data {SignatureId sig-1, Meaning Approved} with Secret s-sig-1,
        /// which the cloud check reads back as sig-1:s-sig-1.
        /// </summary>
        private static object Signature(string id) => new { Data = new { SignatureId = id, Meaning = "Approved" }, Secret = "s-" + id };

        [Fact]
        public void CalibrationAndBootUpSessionsReachTheLogbookOnceEach()
        {
            using (var agent = new AgentProcess())
            {
                agent.Start();
                // Three webhook entries are expected once started; the same file is expected to be
                // empty after the stop at the end.
                Assert.Equal(3, JArray.Parse(File.ReadAllText(Path.Combine(agent.Folder, "TngInstrument", "webhooks.json"))).Count);
                agent.Register();
                agent.PostJson("agent/general/changealmanacstatus", true);

                var calibration = new
                {
                    Id = "cal-1", SessionType = "MassCalibration", TimeStart = "2024-05-01T10:00:00Z", TimeEnd = "2024-05-01T10:20:00Z",
                    Results = new[]
                    {
                        new { Name = "Positive mass calibration", Type = "Mass", Result = "Passed", Polarity = "Positive", IsCheckOnly = false },
                        new { Name = "Negative mass check", Type = "Mass", Result = "Failed", Polarity = "Negative", IsCheckOnly = true }
                    }
                };
                // The same calibration session is posted twice; the Single call on calibration
                // events below expects only one to reach the cloud.
                Assert.True((bool)agent.PostJson(Plain + "SessionComplete", calibration));
                Assert.True((bool)agent.PostJson(Plain + "SessionComplete", calibration));
                Assert.True((bool)agent.PostJson(Secure + "SessionComplete", new { Id = "boot-1", SessionType = "Instrument Boot Up", SoftwareVersion = "3.1", TimeStart = "2024-05-01T09:00:00Z", TimeEnd = "2024-05-01T09:05:00Z" }));
                Assert.True((bool)agent.PostJson(Plain + "ServiceBundleCompleted", new { Id = "sb-7" }));

                // Single fails if the boot session produced more than one system event.
                var boot = CloudEvents(agent, "InstrumentEvent.System", 1).Single()["Data"];
                Assert.Equal("boot-1", (string)boot["DetailPowerCycleEvent"]["Id"]);
                var cal = CloudEvents(agent, "InstrumentEvent.Calibration", 1).Single()["Data"]["DetailCalibration"];
                Assert.Equal("cal-1", (string)cal["Id"]);
                Assert.Equal(2, (int)cal["Category"]); // CalibrationCategory.MassCalibration
                // No InstModule field is posted, so this value is supplied by the agent.
                Assert.Equal("Orbitrap Exploris 480", (string)cal["InstModule"]);
                // Results keep the order of the posted array: the passed calibration first, then
                // the failed check.
                Assert.Equal(new[] { "Passed", "Failed" }, cal["Results"].Select(r => (string)r["Result"]));
                // ServiceBundleCompleted is verified only through the console output, not through
                // a cloud event.
                Assert.Contains("TNG event ServiceBundleCompleted", agent.Output);

                agent.Stop();
                Assert.Equal(0, JArray.Parse(File.ReadAllText(Path.Combine(agent.Folder, "TngInstrument", "webhooks.json"))).Count);
            }
        }

        [Fact]
        public void SignaturesOverBothRoutesAreStoredAndSentAndASecureBodyWithoutDataIsRefused()
        {
            using (var agent = new AgentProcess())
            {
                agent.Start();
                agent.Register();
                Assert.True((bool)agent.PostJson(Plain + "Signature", Signature("sig-1")));
                // The secure route also accepts Data as a JSON string; its SignatureId still
                // appears in the sent packet.
                Assert.True((bool)agent.PostJson(Secure + "Signature", new { Data = "{\"SignatureId\":\"sig-2\"}", Secret = "s-2" }));
                // Post is used instead of PostJson so the refused response's status code and body
                // can be inspected.
                var refused = agent.Post(Secure + "Signature", new { Secret = "s-3" });
                Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
                Assert.Contains("Signature exception", refused.Content.ReadAsStringAsync().Result);

                // Both routes' signatures are expected in posting order, each with the Secret it
                // was posted with.
                Assert.Equal(new[] { "sig-1:s-sig-1", "sig-2:s-2" }, CloudEvents(agent, "Signature", 2)
                    .Select(e => $"{e["Data"]["SignaturePacket"]["SignatureId"]}:{e["Data"]["Secret"]}"));
                Assert.Contains("Signature 2 sent to the cloud", agent.Output);
            }
        }

        [Fact]
        public void UnsentSignaturesOfTheLastThreeDaysAreRetriedAndRecordsOlderThanThirtyDaysDeleted()
        {
            using (var agent = new AgentProcess())
            {
                agent.Start();
                agent.PostJson(Plain + "Signature", Signature("recent")); // not sent: the instrument is not registered yet
                agent.PostJson(Plain + "Signature", Signature("stale"));
                agent.Register();
                // Posted after registration, so this one is sent at once and later aged past the
                // deletion limit.
                agent.PostJson(Plain + "Signature", Signature("old"));
                agent.Stop();
                Assert.Contains("stored, not sent yet: Instrument is not registered", agent.Output);

                using (var db = new SQLiteConnection($"Data Source={Path.Combine(agent.Folder, "AgentData", "Signature.db")}"))
                {
                    db.Open();
                    // The LIKE filters match the ids inside the stored packets; stale moves to 4
                    // days back, just outside the three-day retry window, and old to 31 days, past
                    // the 30-day cleanup age.
                    new SQLiteCommand("UPDATE SignatureRecord SET CreatedUtc = datetime('now', '-4 days') WHERE Packet LIKE '%stale%';" +
                                      "UPDATE SignatureRecord SET CreatedUtc = datetime('now', '-31 days') WHERE Packet LIKE '%old%'", db).ExecuteNonQuery();
                }

                agent.Start(); // the hourly retry and the weekly cleanup also run once a minute after the start
                agent.WaitForOutput("Deleted 1 signature record(s) older than 30 days", TimeSpan.FromSeconds(120));
                Assert.Contains("Signature retry: 1 of 1 unsent signature(s) sent", agent.Output);
                // old was sent in the first run and recent by the retry; stale, outside the
                // window, never reaches the cloud.
                Assert.Equal(new[] { "old", "recent" }, CloudEvents(agent, "Signature", 2).Select(e => (string)e["Data"]["SignaturePacket"]["SignatureId"]));
            }
        }
    }
}
