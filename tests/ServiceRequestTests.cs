/*
 * Checks the service request routes of a registered agent: opening support tickets, looking up
 * contact details, validating serial numbers and serving symptom codes. Request builds a ticket
 * body for one serial, with a contact phone and today's UTC date. Error posts a body that must be
 * refused and returns the message field of its JSON reply. Tickets and symptom codes are checked
 * through tickets.json and symptomcodes.json in the cloud folder. Two tests restart the agent to
 * see what start-up does with stored data.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brimerel.Agent.Service.Tests
{
    public class ServiceRequestTests
    {
        /// <summary>
        /// The phone has a default, so only a call that passes one explicitly can leave it out;
        /// IncidentDate is today at midnight UTC.
        /// </summary>
        private static object Request(string serial, string phone = "+1 555 0100") => new
        {
            InstrumentSerialNumber = serial, MaterialId = "EXAMPLE-MATERIAL", ContactEmail = "admin@example.com", ContactPhone = phone, IncidentDate = DateTime.UtcNow.Date
        };

        private static string Error(AgentProcess agent, string path, object body)
        {
            var response = agent.Post(path, body);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            return (string)JToken.Parse(response.Content.ReadAsStringAsync().Result)["message"];
        }

        /// <summary>
        /// Checks that one ticket opens per serial number, that a repeat is refused even with other
        /// case and spaces, and that a missing phone or serial is refused.
        /// </summary>
        [Fact]
        public void OpensOneTicketPerSerialNumberAndRefusesARepeatOrMissingPhone()
        {
            using (var agent = new AgentProcess())
            {
                agent.Start();
                agent.Register();
                foreach (var serial in new[] { "SN12345", "SN67890" })
                {
                    Assert.True((bool)agent.PostJson("agent/servicerequest/validaterequestsupport", Request(serial))["boolvalue"]);
                    // Validation passes before each request, so the refusals below come only from
                    // the tickets opened here.
                    Assert.True((bool)agent.PostJson("agent/servicerequest/requestsupport", Request(serial))["boolvalue"]);
                }
                Func<JArray> tickets = () => JArray.Parse(File.ReadAllText(Path.Combine(agent.CloudFolder, "tickets.json")));
                Assert.Equal(new[] { "SN12345", "SN67890" }, tickets().Select(t => (string)t["InstrumentSerialNumber"]));
                // Waits until the output names the service bundle made for the second serial.
                agent.WaitForOutput("Service bundle ServiceBundle_SN67890", TimeSpan.FromSeconds(30));

                // ' sn12345 ' is matched to the first serial despite its spaces and case, and the
                // refusal names the ticket already open.
                Assert.Contains("ticket # TCK-000001 opened on", Error(agent, "agent/servicerequest/validaterequestsupport", Request(" sn12345 ")));
                // For a repeated serial this route answers false rather than a 400.
                Assert.False((bool)agent.PostJson("agent/servicerequest/requestsupport", Request("SN12345"))["boolvalue"]);
                Assert.Equal("Contact Phone is required", Error(agent, "agent/servicerequest/validaterequestsupport", Request("SN555", "")));
                Assert.Equal("Serial Number is required", Error(agent, "agent/servicerequest/validaterequestsupport", Request(null)));
                // None of the refused requests added a ticket.
                Assert.Equal(2, tickets().Count);
            }
        }

        /// <summary>
        /// Checks that a known account's first name and phone are returned, and that an unknown
        /// account gets a 400.
        /// </summary>
        [Fact]
        public void ReadsContactDetailsOfAKnownEmailOnly()
        {
            using (var agent = new AgentProcess())
            {
                agent.Start();
                agent.Register();
                var user = agent.GetJson("agent/servicerequest/userdetailsbyname/" + AgentProcess.Base64("user@example.com"));
                Assert.Equal("Uma", (string)user["firstName"]);
                Assert.Equal("+1 555 0101", (string)user["contactNumber"]);
                // The raw client is used so that the status code of the refusal can be read.
                var unknown = agent.Http.GetAsync("agent/servicerequest/userdetailsbyname/" + AgentProcess.Base64("nobody@example.com")).Result;
                Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
            }
        }

        /// <summary>
        /// Checks that the route trims serials and logs them. It must refuse an empty mass
        /// spectrometer serial, a serial with invalid characters and a serial repeated in another
        /// case. Start-up applies the same check to the saved configuration.
        /// </summary>
        [Fact]
        public void ValidatesSerialNumbersThroughTheRouteAndAtStart()
        {
            using (var agent = new AgentProcess())
            {
                agent.Start();
                agent.Register();
                var ok = agent.PostJson("agent/servicerequest/validateserialnumber", new[]
                {
                    new { InstrumentName = "Orbitrap Exploris 480", InstrumentType = "MS", SerialNumber = " SN12345 ", IsEditable = true },
                    new { InstrumentName = "Vanquish Pump", InstrumentType = "LC", SerialNumber = "8301234", IsEditable = false }
                });
                // The spaces around the serial are gone from the returned list.
                Assert.Equal("SN12345", (string)ok[0]["serialNumber"]);
                agent.WaitForOutput("serial numbers SN12345,8301234", TimeSpan.FromSeconds(10));

                // Each call pairs the instrument under test with a second one whose serial is
                // SN-2, so 'sn-2' tests the repeat check across case.
                Func<string, string, string> check = (type, serial) => Error(agent, "agent/servicerequest/validateserialnumber",
                    new[] { new { InstrumentName = "X", InstrumentType = type, SerialNumber = serial }, new { InstrumentName = "Y", InstrumentType = "LC", SerialNumber = "SN-2" } });
                Assert.Contains("required for the mass spectrometer", check("MS", ""));
                Assert.Contains("'S N!' is not valid", check("MS", "S N!"));
                Assert.Contains("is used for more than one instrument", check("LC", "sn-2"));

                // The start runs the same check on the stored configuration.
                agent.PostJson("agent/general/saveInstrumentConfig", new[] { new { InstrumentName = "X", InstrumentType = "MS", SerialNumber = "SN#1" } });
                agent.Stop();
                agent.Start();
                // The check's failure appears in the output after the restart.
                Assert.Contains("Serial number validation failed: Serial number 'SN#1' is not valid", agent.Output);
            }
        }

        /// <summary>
        /// Checks that symptom codes are served per material id and that an unknown id is refused.
        /// Codes added to the cloud file while the agent is stopped must be served after the next
        /// start.
        /// </summary>
        [Fact]
        public void ServesSymptomCodesFromTheLocalStoreRefreshedAtStart()
        {
            using (var agent = new AgentProcess())
            {
                agent.Start();
                agent.Register();
                var file = Path.Combine(agent.CloudFolder, "symptomcodes.json");
                var codes = JArray.Parse(File.ReadAllText(file));
                // Adds a second material to the cloud file, giving the two material ids that the
                // refresh message later counts.
                codes.Add(JObject.FromObject(new { MaterialId = "VANQUISH-1", SymptomCodes = new[] { new { Code = "V10", Description = "Pump ripple" } } }));
                File.WriteAllText(file, codes.ToString());

                // Three codes are expected for the first material before the restart adds a
                // fourth.
                Assert.Equal(3, agent.GetJson("agent/symptomcode/getsymptomcodesbymaterialid/EXAMPLE-MATERIAL")["symptomCodes"].Count());
                Assert.Equal("V10", (string)agent.GetJson("agent/symptomcode/getsymptomcodesbymaterialid/VANQUISH-1")["symptomCodes"][0]["code"]);
                Assert.Equal(HttpStatusCode.BadRequest, agent.Http.GetAsync("agent/symptomcode/getsymptomcodesbymaterialid/UNKNOWN-1").Result.StatusCode);

                // With the agent stopped, a fourth code is appended to the first material; after
                // the restart it must appear at index 3.
                agent.Stop();
                ((JArray)codes[0]["SymptomCodes"]).Add(JObject.FromObject(new { Code = "S400", Description = "Spray unstable" }));
                File.WriteAllText(file, codes.ToString());
                agent.Start();
                // The message counts the materials refreshed out of those known: here 2 of 2.
                agent.WaitForOutput("Refreshed symptom codes of 2 of 2 material id(s)", TimeSpan.FromSeconds(30));
                Assert.Equal("S400", (string)agent.GetJson("agent/symptomcode/getsymptomcodesbymaterialid/EXAMPLE-MATERIAL")["symptomCodes"][3]["code"]);
            }
        }
    }
}
