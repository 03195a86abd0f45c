using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.Service.Util
{
    /// <summary>System-wide facts the agent reports to the cloud.</summary>
    public class GlobalSystemInfo : IGlobalSystemInfo
    {
        public GlobalSystemInfo()
        {
            // Captured once at construction. Later configuration changes are not seen unless the
            // property is set.
            TfcEnvironment = AgentServiceConfiguration.TfcEnvironment;
        }

        public TfcEnvironmentType TfcEnvironment { get; set; }

        /// <summary>Whether the instrument accepts remote acquisition commands (app setting "RemoteAcquisitionCommandsEnabled", default false).</summary>
        public bool RemoteAcquisitionCommandsEnabled
        {
            get
            {
                bool enabled;
                // Read on every access. A missing or unparseable value means false. bool.TryParse
                // accepts "true" in any letter case.
                return bool.TryParse(ConfigurationManager.AppSettings["RemoteAcquisitionCommandsEnabled"], out enabled) && enabled;
            }
        }
    }

    public static class MeasureUtil
    {
        /// <summary>Runs <paramref name="action"/> and reports its duration in milliseconds. Exceptions of the action propagate.</summary>
        public static void Measure(Action action, Action<long> onElapsedMilliseconds)
        {
            var stopwatch = Stopwatch.StartNew();
            // If the action throws, the stopwatch is not stopped and the callback is not invoked.
            action();
            stopwatch.Stop();
            // The callback is optional.
            onElapsedMilliseconds?.Invoke(stopwatch.ElapsedMilliseconds);
        }
    }

    public static class FormatHelper
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB" };

        /// <summary>
        /// A byte count for people, e.g. "12.34 MB" (1024-based). For a transfer rate
        /// (<paramref name="perSecond"/>, the caller appends "/s") one decimal is shown.
        /// </summary>
        public static string FormatDataSize(long bytes, bool perSecond)
        {
            // Taking Abs of the double rather than the long avoids overflow for long.MinValue.
            double value = Math.Abs((double)bytes);
            int unit = 0;
            // Scaling stops at PB, so larger values stay in PB above 1024. For example, 1536 gives
            // "1.50 KB", or "1.5 KB" per second, and 1023 gives "1023 B".
            while (value >= 1024 && unit < Units.Length - 1)
            {
                value /= 1024;
                unit++;
            }

            if (bytes < 0)
            {
                value = -value;
            }

            // Plain bytes are whole numbers, so no decimals are shown.
            var format = unit == 0 ? "0" : (perSecond ? "0.0" : "0.00");
            return value.ToString(format, CultureInfo.InvariantCulture) + " " + Units[unit];
        }
    }

    /// <summary>Log sink for the SignalR hub side of the agent.</summary>
    public interface ISignalRLogger
    {
        void Error(string msg, Exception ex);

        void Warn(string msg);

        void Info(string msg);

        void AgentConnectionChange(ConnectionStatus status);
    }
}
