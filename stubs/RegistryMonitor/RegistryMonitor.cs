// Stand-in for RegistryUtils.RegistryMonitor, an outside library (RegNotifyChangeKeyValue) that is not served here.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace RegistryUtils
{
    /// <summary>
    /// Watches a registry key with its whole subtree and raises <see cref="RegChanged"/> when its subkeys or values
    /// change (as RegNotifyChangeKeyValue with watchSubtree would). There is no change notification outside
    /// Windows: Mono keeps the registry in files, a folder per key with its values in values.xml, so the key's folder
    /// is read every <see cref="PollInterval"/> and compared with the previous reading. No registry key is opened:
    /// Mono shares one handle per key path, and closing a copy would close the keys that other code has open.
    /// A key that does not exist yet is watched for its creation.
    /// </summary>
    public class RegistryMonitor : IDisposable
    {
        private const int MaxDepth = 8;
        private readonly RegistryHive _hive;
        private readonly string _subKey;
        private readonly object _gate = new object();
        private Timer _timer;
        private string _snapshot;

        public RegistryMonitor(RegistryHive hive, string subKey)
        {
            _hive = hive;
            _subKey = subKey ?? throw new ArgumentNullException(nameof(subKey));
        }

        public event EventHandler RegChanged;

        /// <summary>Key: subkeys added or removed; Value: values added, changed or removed (the rest is not observable here).</summary>
        public RegChangeNotifyFilter RegChangeNotifyFilter { get; set; } = RegChangeNotifyFilter.Key | RegChangeNotifyFilter.Attribute
            | RegChangeNotifyFilter.Value | RegChangeNotifyFilter.Security;

        public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(5);

        public bool IsMonitoring => _timer != null;

        public void Start()
        {
            lock (_gate)
            {
                if (_timer != null)
                {
                    return;
                }
                _snapshot = TrySnapshot();
                _timer = new Timer(_ => Poll(), null, PollInterval, PollInterval);
            }
        }

        public void Stop()
        {
            lock (_gate)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void Poll()
        {
            var snapshot = TrySnapshot();
            lock (_gate)
            {
                if (_timer == null || snapshot == null || snapshot == _snapshot)
                {
                    return;
                }
                _snapshot = snapshot;
            }
            try
            {
                RegChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // A failing handler must not end the process from a timer thread.
                System.Diagnostics.Trace.TraceError("RegistryMonitor {0}: RegChanged handler failed: {1}", _subKey, ex);
            }
        }

        private string TrySnapshot()
        {
            try
            {
                var folder = new DirectoryInfo(Path.Combine(HiveFolder(_hive), _subKey.Replace('\\', '/').ToLowerInvariant()));
                var text = new StringBuilder();
                if (folder.Exists)
                {
                    Append(folder, text, 0);
                }
                return folder.Exists ? text.ToString() : "(missing)";
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void Append(DirectoryInfo folder, StringBuilder text, int depth)
        {
            var values = Path.Combine(folder.FullName, "values.xml");
            if (RegChangeNotifyFilter.HasFlag(RegChangeNotifyFilter.Value) && File.Exists(values))
            {
                text.Append(File.ReadAllText(values)).Append('\n');
            }
            foreach (var child in folder.GetDirectories().OrderBy(d => d.Name, StringComparer.Ordinal))
            {
                if (RegChangeNotifyFilter.HasFlag(RegChangeNotifyFilter.Key))
                {
                    text.Append('[').Append(child.Name).Append("]\n");
                }
                if (depth < MaxDepth)
                {
                    Append(child, text, depth + 1);
                }
                text.Append("[..]\n");
            }
        }

        /// <summary>Mono's folder of a hive: CurrentUser in ~/.mono/registry, the others in MONO_REGISTRY_PATH, else beside machine.config.</summary>
        private static string HiveFolder(RegistryHive hive)
        {
            if (hive == RegistryHive.CurrentUser)
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".mono", "registry", "CurrentUser");
            }
            var store = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
            return Path.Combine(string.IsNullOrEmpty(store)
                ? Path.Combine(Path.GetDirectoryName(System.Runtime.InteropServices.RuntimeEnvironment.SystemConfigurationFile), "..", "registry")
                : store, hive.ToString());
        }
    }
}
