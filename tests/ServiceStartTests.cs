/*
 * Runs one agent process through start, a status query, a swagger lookup, a clean stop and a
 * second start on the same folder. It asserts on console output, JSON fields, the exit code and
 * the local database file left behind.
 */
using System.IO;
using Xunit;

namespace Brimerel.Agent.Service.Tests
{
    public class ServiceStartTests
    {
        [Fact]
        public void StartsServesStatusAndStopsThenStartsAgainOnTheSameData()
        {
            using (var agent = new AgentProcess())
            {
                agent.Start();
                Assert.Contains("Start-up complete", agent.Output);

                var status = agent.GetJson("agent/general/agentservicestatus");
                Assert.Equal("3.2.0", (string)status["agentServiceVersion"]);
                Assert.Equal(0, (int)status["isBusy"]);

                var swagger = agent.GetJson("swagger/docs/v1");
                Assert.NotNull(swagger["paths"]["/agent/general/agentservicestatus"]);

                agent.Stop();
                Assert.Equal(0, agent.ExitCode);
                Assert.Contains("Record Shutdown", agent.Output);
                Assert.True(File.Exists(Path.Combine(agent.Folder, "AgentData", "ICAgentLocal.db")));

                // The folder, including AgentData, is kept from the first run, so the second
                // start's output is checked for the message about what it finds there.
                agent.Start();
                Assert.Contains("Agent Service is installed after recent upgrade", agent.Output);
            }
        }
    }
}
