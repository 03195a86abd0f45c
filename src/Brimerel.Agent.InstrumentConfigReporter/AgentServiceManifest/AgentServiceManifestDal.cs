/*
 * Writes a small JSON record of the current registration, agent version, environment and machine
 * name to a file, and removes that file on request. Save and Delete share one lock, so a write and
 * a delete on the same instance do not interleave. Save skips the write when the file already
 * holds the same values apart from its timestamp.
 */
using System;
using System.IO;
using Brimerel.Agent.InstrumentConfigReporter.Dal.Connection;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brimerel.Agent.InstrumentConfigReporter.AgentServiceManifest
{
    /// <summary>
    /// The agent service manifest: a JSON file beside the database (AgentServiceManifest.json) saying which registered
    /// instrument this agent serves and with which agent version and environment. It is rewritten only when that changes,
    /// and deleted on unregister.
    /// </summary>
    public class AgentServiceManifestDal : IAgentServiceManifestDal
    {
        public const string FileName = "AgentServiceManifest.json";
        private const string EventSource = "AgentServiceManifest";
        private readonly IProgressNotifier _progressNotifier;
        private readonly object _lock = new object();

        public AgentServiceManifestDal(IProgressNotifier progressNotifier)
        {
            _progressNotifier = progressNotifier;
        }

        public static string ManifestPath => SQLiteConnFactory.DatabasePath(FileName);

        public void Save()
        {
            // Save requires a registration token and throws without one, rather than writing a
            // partial record.
            var token = ICAgentSettingsInstance.Token;
            if (token == null)
            {
                throw new InvalidOperationException("The agent service manifest needs an instrument registration");
            }

            var manifest = new JObject
            {
                ["DeviceId"] = token.DeviceId,
                ["InstrumentName"] = token.InstrumentName,
                ["AgentVersion"] = AgentAssemblyVersion.CurrentAppVersion(),
                ["TfcEnvironment"] = AgentServiceConfiguration.TfcEnvironment.ToString(),
                ["MachineName"] = Environment.MachineName
            };

            lock (_lock)
            {
                var path = ManifestPath;
                if (File.Exists(path))
                {
                    var previous = JObject.Parse(File.ReadAllText(path));
                    // The stored timestamp is dropped before comparing because the fresh record
                    // has none yet; otherwise every save would look like a change.
                    previous.Remove("SavedUtc");
                    if (JToken.DeepEquals(previous, manifest))
                    {
                        // An unchanged record returns here without rewriting the file or sending a
                        // notification.
                        return;
                    }
                }

                manifest["SavedUtc"] = DateTime.UtcNow;
                File.WriteAllText(path, manifest.ToString(Formatting.Indented));
            }

            // The notification is sent after the lock is released, so a slow notifier does not
            // hold up Delete.
            _progressNotifier?.RaiseNotifyLogOnly(EventSource, $"Agent service manifest saved for device {token.DeviceId}");
        }

        public void Delete()
        {
            // The existence check and the delete both happen under the lock, so they cannot race a
            // concurrent Save on this instance.
            lock (_lock)
            {
                if (File.Exists(ManifestPath))
                {
                    File.Delete(ManifestPath);
                    _progressNotifier?.RaiseNotifyLogOnly(EventSource, "Agent service manifest deleted");
                }
            }
        }
    }
}
