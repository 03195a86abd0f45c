using System;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace RegistryUtils
{
    /// <summary>
    /// Watches a registry key with its whole subtree and raises <see cref="RegChanged"/> when its subkeys or values
    /// change (as RegNotifyChangeKeyValue with watchSubtree would). There is no change notification outside
    /// Windows (Mono keeps the registry in files), so the subtree is read every <see cref="PollInterval"/> and
    /// compared with the previous reading. A key that does not exist yet is watched for its creation.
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
                using (var key = BaseKey(_hive).OpenSubKey(_subKey))
                {
                    var text = new StringBuilder();
                    if (key != null)
                    {
                        Append(key, text, 0);
                    }
                    return key == null ? "(missing)" : text.ToString();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void Append(RegistryKey key, StringBuilder text, int depth)
        {
            if (RegChangeNotifyFilter.HasFlag(RegChangeNotifyFilter.Value))
            {
                foreach (var name in key.GetValueNames().OrderBy(n => n, StringComparer.Ordinal))
                {
                    var value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    var shown = value is byte[] bytes ? BitConverter.ToString(bytes)
                        : value is string[] strings ? string.Join("\u0001", strings) : Convert.ToString(value);
                    text.Append(name).Append('=').Append(shown).Append('\n');
                }
            }
            foreach (var name in key.GetSubKeyNames().OrderBy(n => n, StringComparer.Ordinal))
            {
                if (RegChangeNotifyFilter.HasFlag(RegChangeNotifyFilter.Key))
                {
                    text.Append('[').Append(name).Append("]\n");
                }
                if (depth < MaxDepth)
                {
                    using (var child = key.OpenSubKey(name))
                    {
                        if (child != null)
                        {
                            Append(child, text, depth + 1);
                        }
                    }
                }
                text.Append("[..]\n");
            }
        }

        private static RegistryKey BaseKey(RegistryHive hive)
        {
            switch (hive)
            {
                case RegistryHive.ClassesRoot: return Registry.ClassesRoot;
                case RegistryHive.CurrentUser: return Registry.CurrentUser;
                case RegistryHive.Users: return Registry.Users;
                case RegistryHive.CurrentConfig: return Registry.CurrentConfig;
                case RegistryHive.PerformanceData: return Registry.PerformanceData;
                default: return Registry.LocalMachine;
            }
        }
    }
}
