using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brimerel.Agent.Service.Tests
{
    public class BackgroundTests
    {
        /// <summary>
        /// Every key the tests seed sits under this branch of HKLM; SetRegistryValue lowercases the
        /// path into the agent's Mono registry folder.
        /// </summary>
        private const string Software = @"SOFTWARE\Wow6432Node\";

        /// <summary>
        /// The done test is always true, so this returns after the first successful read of
        /// events.json and does not wait for further events to arrive.
        /// </summary>
        private static JToken[] CloudEvents(AgentProcess agent, string kind) => agent.CloudEvents(kind, events => true);

        [Fact]
        public void SoftwareChangesAreKeptUntilTheCloudTakesThemThenSentOnceAsAreStartAndStopRecords()
        {
            using (var agent = new AgentProcess())
            {
                agent.SetRegistryValue(Software + @"Brimerel Scientific\Installed Version Info\TraceFinder\5.1", "Install Date", "20261201");
                agent.SetRegistryValue(Software + @"Brimerel\mzVault", "Version", "2.3");
                agent.SetRegistryValue(Software + @"Brimerel\Chromeleon", "Version", "6.8"); // an older Chromeleon, no "7" subkey
                Directory.CreateDirectory(Path.Combine(agent.Folder, "registry/LocalMachine/software/wow6432node/brimerel/Chromeleon")); // listed as Windows names it
                agent.Start();
                agent.Register(); // with Almanac off, the cloud takes no events
                // There are three changes, one for each key seeded before start; the extra
                // mixed-case folder does not add a fourth.
                agent.WaitForOutput("Previously installed software detected. Number of changes detected: 3", TimeSpan.FromSeconds(30));
                agent.SetRegistryValue(Software + @"BrimerelFisher\TraceFinder", "InstallDir", @"C:\TraceFinder"); // no version to compare with 4.1
                Directory.CreateDirectory(Path.Combine(agent.Folder, "registry/LocalMachine/software/wow6432node/brimerelfisher/TraceFinder"));
                agent.SetRegistryValue(Software + @"Brimerel\mzVault", "Version", "2.4"); // seen by the registry watcher
                agent.SetRegistryValue(Software + @"Brimerel Scientific\Installed Version Info\Freestyle\1.8", "Install Date", "20261205");
                // There are two changes: the version bump from 2.3 to 2.4 and the new Installed
                // Version Info entry. The key with only InstallDir has no version value and is not
                // counted, so the total is 2 and not 3.
                agent.WaitForOutput("New installed software detected. Number of changes detected: 2", TimeSpan.FromSeconds(120));
                agent.WaitForOutput("buffered event(s) kept for later: Almanac Disabled", TimeSpan.FromSeconds(30));
                // The body is the bare JSON value true, which switches event sending on.
                agent.PostJson("agent/general/changealmanacstatus", true);
                agent.Stop(); // the shutdown record sends what was kept
                // Index 0 must be the start-up report and index 1 the later change, which shows
                // that the kept events are sent in order and each only once.
                var software = CloudEvents(agent, "InstrumentEvent.SoftwareAndMetadata").Select(e => e["Data"]["DetailSoftwareChangeEvent"]).ToArray();
                Assert.Equal(2, software.Length);
                Assert.True((bool)software[0]["FirstTimeDetectingSoftware"]);
                Assert.Equal(new[] { "chromeleon 6.8", "mzvault 2.3", "tracefinder 5.1" }, software[0]["SoftwareChangeDetails"].Select(d => (string)d["SoftwareDisplay"]).OrderBy(d => d));
                Assert.Equal(new[] { "freestyle 1.8", "mzvault 2.4" }, software[1]["SoftwareChangeDetails"].Select(d => (string)d["SoftwareDisplay"]).OrderBy(d => d));

                // The second run adds one start record and one stop record, which makes two of
                // each across both runs.
                agent.Start();
                agent.Stop();
                var activities = CloudEvents(agent, "InstrumentEvent.Agent").Select(e => (int)e["Data"]["DetailAgentActivity"]["ActivityType"]).ToArray();
                Assert.Equal(2, activities.Count(a => a == 1)); // shutdown, each stop
                Assert.Equal(2, activities.Count(a => a == 3)); // recorded at each start (PostStartupInitAsync)
            }
        }

        [Fact]
        public void TheDailyCleanupRemovesCompletedUploadsOlderThan90Days()
        {
            using (var agent = new AgentProcess())
            {
                agent.Start();
                agent.Register();
                Upload(agent, "old.csv");
                agent.Stop();

                // 91 days later, just before the daily job at midnight (the clock faked by libfaketime)
                var faketime = Directory.GetDirectories("/usr/lib", "*-linux-gnu").Select(d => Path.Combine(d, "faketime", "libfaketime.so.1")).First(File.Exists);
                agent.Environment["LD_PRELOAD"] = faketime;
                agent.Environment["TZ"] = "UTC";
                // The day is 91 days ahead, so old.csv is past the 90-day limit while new.csv is
                // not. The time 23:59:10 leaves 50 s before midnight, which is inside the 90 s
                // wait below.
                agent.Environment["FAKETIME"] = "@" + DateTime.UtcNow.Date.AddDays(91).ToString("yyyy-MM-dd") + " 23:59:10";
                agent.Start();
                Upload(agent, "new.csv");
                agent.WaitForOutput("Removed 1 completed upload request(s) and 0 service bundle history row(s) older than 90 days", TimeSpan.FromSeconds(90));
            }
        }

        /// <summary>
        /// Writes a small CSV into the agent folder, queues it as a single file, and blocks until
        /// the log says the queue is empty.
        /// </summary>
        private static void Upload(AgentProcess agent, string name)
        {
            var file = Path.Combine(agent.Folder, name);
            File.WriteAllText(file, "a,b\n1,2\n");
            agent.PostJson("agent/datamanager/queuefilesforupload", new { SourceFolderOrFile = file, FileUpload = true });
            agent.WaitForOutput("Upload queue is empty", TimeSpan.FromSeconds(60));
        }
    }
}
