// Stand-in for Chromeleon 7 on the instrument PC: its SII (instrument-control) monitor process that the agent starts,
// the Chromeleon (CM) services and the device-interface REST clients (Chromeleon, gas chromatography). The real
// software cannot run here; the monitor only keeps the SII settings read from the registry, the clients answer from
// the registry devices (see InstrumentSoftware.cs).
using System;
using Agent.InstrumentConfigReporter.InstrumentSoftware;

namespace Agent.InstrumentConfigReporter.InstrumentSoftware
{
    public static class ChromeleonSiiMonitor
    {
        private static readonly object Sync = new object();

        public static bool IsRunning { get; private set; }

        /// <summary>SII for Xcalibur is configured (HKLM ...\XCalibur\Devices\SiiXcalibur).</summary>
        public static bool SiiConfigured { get; private set; }

        public static void Start()
        {
            lock (Sync)
            {
                Reload();
                IsRunning = true;
            }
        }

        public static void Reload()
        {
            SiiConfigured = InstrumentSoftwareRegistry.KeyExists(InstrumentSoftwareRegistry.SiiXcaliburKey);
        }

        /// <summary>Ends the monitor; true when it was running.</summary>
        public static bool Stop()
        {
            lock (Sync)
            {
                var wasRunning = IsRunning;
                IsRunning = false;
                return wasRunning;
            }
        }
    }
}

namespace Brimerel.Agent.InstrumentConfigReporter.ChromeleonManager
{
    public interface ICMServiceClient
    {
        bool IsConnected { get; }
    }

    public class CMServiceClient : ICMServiceClient
    {
        public bool IsConnected => InstrumentSoftwareRegistry.ChromeleonDevices().Count > 0;
    }

    public interface IDIClientFactory
    {
        Uri BaseAddress { get; }
    }

    /// <summary>Factory of the device-interface REST clients at the instrument's base URL (app setting TNGUrl).</summary>
    public class DIClientFactory : IDIClientFactory
    {
        public DIClientFactory(string baseUrl)
        {
            BaseAddress = Uri.TryCreate(baseUrl ?? string.Empty, UriKind.Absolute, out var uri) ? uri : null;
        }

        public Uri BaseAddress { get; }
    }
}

namespace Brimerel.Agent.InstrumentConfigReporter.DIClients.CM
{
    using Brimerel.Agent.InstrumentConfigReporter.ChromeleonManager;

    public interface IChromoleonDIClient
    {
        Uri BaseAddress { get; }
    }

    public class ChromoleonDIClient : IChromoleonDIClient
    {
        public ChromoleonDIClient(IDIClientFactory factory)
        {
            BaseAddress = factory.BaseAddress == null ? null : new Uri(factory.BaseAddress, "cm/");
        }

        public Uri BaseAddress { get; }
    }
}

namespace Brimerel.Agent.InstrumentConfigReporter.DIClients.GC
{
    using Brimerel.Agent.InstrumentConfigReporter.ChromeleonManager;

    public interface IGasChromatographyDIClient
    {
        Uri BaseAddress { get; }
    }

    public class GasChromatographyDIClient : IGasChromatographyDIClient
    {
        public GasChromatographyDIClient(IDIClientFactory factory)
        {
            BaseAddress = factory.BaseAddress == null ? null : new Uri(factory.BaseAddress, "gc/");
        }

        public Uri BaseAddress { get; }
    }
}
