/*
 * Checks what the agent's run manager routes report about the instrument system and the configured
 * instruments. Devices are written into the agent's registry folder before it starts. Device
 * writes Model, Type and SerialNumber values under a subkey named after the device. Each test
 * stops the agent before changing the registry and starts it again so the new values are read.
 * Runmanager returns a route's JSON in compact form so that single values can be compared as text.
 * The last test registers, saves a configuration and then checks the device entry that reaches
 * devices.json in the cloud folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brimerel.Agent.Service.Tests
{
    public class RunManagerTests
    {
        /// <summary>
        /// Two LocalMachine registry paths; a device is a subkey under either one.
        /// </summary>
        private const string Xcalibur = @"SOFTWARE\Wow6432Node\Finnigan\XCalibur\CurrentConfig";
        private const string Chromeleon = @"SOFTWARE\Wow6432Node\Dionex\Chromeleon\7\Devices";

        /// <summary>Writes a device into the agent's Mono registry.</summary>
        private static void Device(AgentProcess agent, string key, string name, string model, string type, string serial = null)
        {
            agent.SetRegistryValue(key + "\\" + name, "Model", model);
            agent.SetRegistryValue(key + "\\" + name, "Type", type);
            // A missing serial is stored as an empty string, which the second test shows ends up
            // as a null auto-reported serial.
            agent.SetRegistryValue(key + "\\" + name, "SerialNumber", serial ?? "");
        }

        /// <summary>
        /// Formatting.None keeps the text compact, so a JSON string compares together with its
        /// quotes and an empty array compares as [].
        /// </summary>
        private static string Runmanager(AgentProcess agent, string route) => agent.GetJson("agent/runmanager/" + route).ToString(Newtonsoft.Json.Formatting.None);

        /// <summary>
        /// Checks three start-ups in a row. With no devices the agent reports the second key's
        /// system and no connection. With devices under the first key it reports the other system
        /// and a connection. After that tree is deleted, devices under the second key are found
        /// instead.
        /// </summary>
        [Fact]
        public void DetectsTheSystemFromTheRegistryWithoutSoftwareThenXcaliburThenChromeleon()
        {
            using (var agent = new AgentProcess())
            {
                agent.Start();
                Assert.Equal("\"Chromeleon\"", Runmanager(agent, "instrumentsystemtype"));
                Assert.Equal("false", Runmanager(agent, "acquisitionserviceconnected"));
                Assert.Equal("[]", Runmanager(agent, "getconfiguredinstruments"));
                // The known-instruments route answers 400 while nothing is configured.
                Assert.Equal(HttpStatusCode.BadRequest, agent.Send(System.Net.Http.HttpMethod.Get, "agent/runmanager/knownconfiguredinstruments").StatusCode);
                agent.Stop();

                // The agent is stopped at this point, so these keys are read on the next start.
                Device(agent, Xcalibur, "Orbitrap Exploris 480", "Orbitrap Exploris 480", "MS", "FSN40001");
                Device(agent, Xcalibur, "Vanquish Pump", "Vanquish Pump", "LC", "VP778");
                agent.Start();
                Assert.Equal("\"Foundation\"", Runmanager(agent, "instrumentsystemtype"));
                Assert.Equal("true", Runmanager(agent, "acquisitionserviceconnected"));
                Assert.Equal(new[] { "Orbitrap Exploris 480", "Vanquish Pump" }, agent.GetJson("agent/runmanager/getconfiguredinstruments").Select(i => (string)i["instrumentName"]));
                var known = agent.GetJson("agent/runmanager/knownconfiguredinstruments");
                // A serial reported by the software is also the effective serial.
                Assert.Equal("FSN40001", (string)known["autoReportedSerialNumber"]);
                Assert.Equal("FSN40001", (string)known["effectiveSerialNumber"]);
                Assert.Equal("Orbitrap Exploris 480", (string)known["firstMassSpecDisplayName"]);
                agent.Stop();

                // Removing the first key's folder leaves only the second key's devices for the
                // next start.
                Directory.Delete(Path.Combine(agent.Folder, "registry", "LocalMachine", "software", "wow6432node", "finnigan"), true);
                Device(agent, Chromeleon, "MS", "ISQ EM", "MS", "ISQ-555");
                agent.Start();
                Assert.Equal("\"Chromeleon\"", Runmanager(agent, "instrumentsystemtype"));
                Assert.Equal("true", Runmanager(agent, "acquisitionserviceconnected"));
            }
        }

        /// <summary>
        /// Checks that a saved entry replaces the registry data for the instrument it names, while
        /// other registry devices stay listed as not editable.
        /// </summary>
        [Fact]
        public void SavedInstrumentsAreReadBackAndAManualSerialIsEffectiveWhenTheSoftwareReportsNone()
        {
            using (var agent = new AgentProcess())
            {
                Device(agent, Chromeleon, "MS", "ISQ EM", "MS");
                Device(agent, Chromeleon, "Pump", "Vanquish Pump", "LC", "VP778");
                agent.Start();
                // Only the mass spectrometer is saved; the pump still appears with its registry
                // serial.
                agent.PostJson("agent/general/saveInstrumentConfig", new[] { new { InstrumentName = "ISQ EM", InstrumentType = "MS", SerialNumber = "MAN-1", IsEditable = true } });

                var configured = agent.GetJson("agent/runmanager/getconfiguredinstruments");
                Assert.Equal(new[] { "ISQ EM:MAN-1:True", "Vanquish Pump:VP778:False" }, configured.Select(i => $"{i["instrumentName"]}:{i["serialNumber"]}:{i["isEditable"]}"));
                var known = agent.GetJson("agent/runmanager/knownconfiguredinstruments");
                // The registry gives this device no serial, so the auto-reported serial is null
                // and the manual MAN-1 becomes the effective one.
                Assert.Equal(JTokenType.Null, known["autoReportedSerialNumber"].Type);
                Assert.Equal("MAN-1", (string)known["effectiveSerialNumber"]);
                Assert.Equal("ISQ EM", (string)known["firstMassSpecDisplayName"]);
            }
        }

        /// <summary>
        /// Checks that triggering the status timer sends the saved instruments and an Online state
        /// into the cloud's device entry, and that the trigger is refused once unregistered.
        /// </summary>
        [Fact]
        public void StatusReportSendsTheConfiguredInstrumentsToTheCloudAndIsRefusedWhileDisconnected()
        {
            using (var agent = new AgentProcess())
            {
                Device(agent, Xcalibur, "Orbitrap Exploris 480", "Orbitrap Exploris 480", "MS", "SN12345");
                agent.Start();
                agent.Register();
                agent.PostJson("agent/general/changealmanacstatus", true);
                agent.PostJson("agent/general/saveInstrumentConfig", new[]
                {
                    new { InstrumentName = "Orbitrap Exploris 480", InstrumentType = "MS", SerialNumber = "SN12345", IsEditable = false },
                    new { InstrumentName = "Column Oven", InstrumentType = "LC", SerialNumber = "CO-9", IsEditable = true }
                });
                // The answer only confirms the trigger; the upload itself is checked by polling
                // the cloud file.
                Assert.True((bool)agent.PostJson("agent/runmanager/triggerinstrumentstatustimer")["boolvalue"]);

                JToken device = null;
                // Polls up to 50 times at 200 ms, about 10 seconds, until the entry lists the
                // second serial. An IOException while the file is being written just means another
                // try.
                for (var i = 0; i < 50 && !(device?["ConfiguredInstruments"]?.ToString().Contains("CO-9") ?? false); i++)
                {
                    Thread.Sleep(200);
                    try { device = JArray.Parse(File.ReadAllText(Path.Combine(agent.CloudFolder, "devices.json")))[0]; } catch (IOException) { }
                }
                // The instruments keep the order in which they were saved.
                Assert.Equal(new[] { "Orbitrap Exploris 480:SN12345", "Column Oven:CO-9" },
                    device["ConfiguredInstruments"]["ConfiguredInstruments"].Select(i => $"{i["InstrumentName"]}:{i["SerialNumber"]}"));
                Assert.Equal("Online", (string)device["InstrumentState"]["InstrumentStatus"]);

                Assert.True((bool)agent.PostJson("agent/register/unregisterinstrument")["isSuccess"]);
                // Post is used instead of PostJson, because the refusal body is matched as text.
                var refused = agent.Post("agent/runmanager/triggerinstrumentstatustimer");
                Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
                Assert.Contains("Disconnected from cloud", refused.Content.ReadAsStringAsync().Result);
            }
        }
    }
}
