/*
 * Tests the agent's general endpoints against a running agent process. They cover instrument-wide
 * settings, per-user settings that follow the active linked user, the Almanac flag as seen both
 * through the API and in the cloud folder's devices.json, service status and version info, client
 * info and instrument configuration. Each test owns one AgentProcess in a using block and drives
 * it only through HTTP JSON calls, registry values and files. Persistence is checked by calling
 * Stop and then Start on the same instance.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brimerel.Agent.Service.Tests
{
    public class GeneralTests
    {
        /// <summary>
        /// Route prefix for every general endpoint; action names are appended directly, so the
        /// trailing slash is required.
        /// </summary>
        private const string General = "agent/general/";

        /// <summary>
        /// Reads the first device entry of devices.json in the agent's cloud folder and casts its
        /// AlmanacEnabled field; the tests call it only after Register.
        /// </summary>
        private static bool CloudAlmanacEnabled(AgentProcess agent) =>
            (bool)JArray.Parse(File.ReadAllText(Path.Combine(agent.CloudFolder, "devices.json")))[0]["AlmanacEnabled"];

        /// <summary>
        /// The user name is posted as a bare JSON string in plain text, unlike addlinkeduser, whose
        /// fields are base64-encoded.
        /// </summary>
        private static void SwitchUser(AgentProcess agent, string userName) => agent.PostJson("agent/linkedusers/switchactiveuser", userName);

        [Fact]
        public void UserSettingsFollowTheActiveUserAndAllSettingsSurviveARestart()
        {
            using (var agent = new AgentProcess())
            {
                agent.Start();
                agent.Register();
                // RealTimeChroIsEnabled is posted as true, but with Almanac disabled it reads back
                // false on the next line.
                agent.PostJson(General + "instsettings", new { IsAlmanacEnabled = false, RealTimeChroIsEnabled = true, AutoUpgradeIsEnabled = true, RestrictRequestSupportToAdmin = true });
                Assert.False((bool)agent.GetJson(General + "instsettings")["realTimeChroIsEnabled"]);
                Assert.False(CloudAlmanacEnabled(agent));

                // Saved while the account active after Register is current; the switch back at 34
                // shows that this account is the admin.
                agent.PostJson(General + "usersettings", new { CloudBaseFolderName = "AdminFolder" });
                agent.PostJson("agent/linkedusers/addlinkeduser", new { UserName = AgentProcess.Base64("user@example.com"), Password = AgentProcess.Base64("user-pass") });
                SwitchUser(agent, "user@example.com");
                // The newly linked user gets the default folder name rather than the value just
                // saved, so user settings are kept per user.
                Assert.Equal("IC_Uploads", (string)agent.GetJson(General + "usersettings")["cloudBaseFolderName"]);
                agent.PostJson(General + "usersettings/lastsourcefolder", new { LastSourceFolder = @"D:\Runs", FileUpload = true });
                SwitchUser(agent, "admin@example.com");
                var admin = agent.GetJson(General + "usersettings");
                Assert.Equal("AdminFolder", (string)admin["cloudBaseFolderName"]);
                // The last source folder was saved only while the other user was active, so the
                // admin has none.
                Assert.Null((string)admin["lastSourceFolder"]);
                // The user is made active again before the restart, so the settings read at 42
                // also show that the active-user choice survives a restart.
                SwitchUser(agent, "user@example.com");

                agent.Stop();
                agent.Start();
                var user = agent.GetJson(General + "usersettings");
                Assert.Equal(@"D:\Runs", (string)user["lastSourceFolder"]);
                Assert.True((bool)user["fileUpload"]);
                var inst = agent.GetJson(General + "instsettings");
                Assert.True((bool)inst["restrictRequestSupportToAdmin"]);
                Assert.False((bool)inst["isAlmanacEnabled"]);
                // almanacState agrees with the isAlmanacEnabled flag saved in the instrument
                // settings before the restart.
                Assert.False((bool)agent.GetJson(General + "almanacState"));
            }
        }

        [Fact]
        public void AlmanacStateIsRefusedWhileUnregisteredAndRecordedInTheCloudOnceRegistered()
        {
            using (var agent = new AgentProcess())
            {
                agent.Start();
                // Sent before Register: the agent has no token and answers 400 instead of changing
                // the state.
                var refused = agent.Post(General + "changealmanacstatus", false);
                Assert.Equal(400, (int)refused.StatusCode);
                Assert.Contains("HasToken() not exists", refused.Content.ReadAsStringAsync().Result);

                agent.Register();
                // The endpoint returns the updated instrument settings, so the new flag can be
                // read straight from the answer.
                Assert.False((bool)agent.PostJson(General + "changealmanacstatus", false)["isAlmanacEnabled"]);
                Assert.False(CloudAlmanacEnabled(agent));
                Assert.False((bool)agent.GetJson(General + "almanacState"));
                agent.PostJson(General + "changealmanacstatus", true);
                Assert.True(CloudAlmanacEnabled(agent));
                Assert.True((bool)agent.GetJson(General + "almanacState"));
            }
        }

        [Fact]
        public void StatusShowsAcquiringAsBusyAndServiceInfoClientInfoAndInstrumentConfigWork()
        {
            using (var agent = new AgentProcess())
            {
                // The acquisition service reports a queued sequence (Mono keeps the registry in files).
                const string acquisition = @"SOFTWARE\Wow6432Node\Finnigan\XCalibur\Acquisition";
                // Both values are written before Start, so the agent sees a connected acquisition
                // service with one queued sequence from the first status call.
                agent.SetRegistryValue(acquisition, "Connected", "1", "int");
                agent.SetRegistryValue(acquisition, "Queue", "Seq1", "string-array");
                var releases = Path.Combine(agent.CloudFolder, "apps", "lsms", "instagent", "releases.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(releases));
                File.WriteAllText(releases, ""); // no release published yet when the agent starts
                agent.Start();
                var status = agent.GetJson(General + "agentservicestatus");
                // With the acquisition values above, the status reports isBusy as 2.
                Assert.Equal(2, (int)status["isBusy"]);
                Assert.True((bool)status["isCloudConnectAllowed"]);

                // The gateway version comes from the releases file and is read again on each
                // getServiceInfo call.
                File.WriteAllText(releases, "3.2.0.0\n");
                Assert.Equal("3.2.0.0", (string)agent.GetJson(General + "getServiceInfo")["gatewayApiVersion"]);
                File.WriteAllText(releases, "");
                var info = agent.GetJson(General + "getServiceInfo");
                // Emptying the file again does not clear the version already read.
                Assert.Equal("3.2.0.0", (string)info["gatewayApiVersion"]); // the last version the gateway gave
                Assert.Equal((string)status["agentServiceVersion"], (string)info["agentServiceVersion"]);

                // Unregistered: the settings are saved, Almanac off forces real-time chromatograms off, then the refusal.
                Assert.Equal(400, (int)agent.Post(General + "instsettings", new { IsAlmanacEnabled = false, RealTimeChroIsEnabled = true, AutoUpgradeIsEnabled = false }).StatusCode);
                var inst = agent.GetJson(General + "instsettings");
                Assert.False((bool)inst["autoUpgradeIsEnabled"]);
                Assert.False((bool)inst["realTimeChroIsEnabled"]);
                // Once a tray UI client reports in, autoUpgradeIsEnabled reads true again,
                // although false was saved just before.
                Assert.True(agent.Post(General + "sendClientInfo", new { IsTrayUI = true }).IsSuccessStatusCode);
                Assert.True((bool)agent.GetJson(General + "instsettings")["autoUpgradeIsEnabled"]);

                agent.PostJson(General + "saveInstrumentConfig", new[] { new { InstrumentName = "Q Exactive", InstrumentType = "MS", SerialNumber = "SN777" } });
                // The configuration saved through the general endpoint is served back by the run
                // manager's instrument list.
                Assert.Equal("SN777", (string)agent.GetJson("agent/runmanager/getconfiguredinstruments")[0]["serialNumber"]);
            }
        }
    }
}
