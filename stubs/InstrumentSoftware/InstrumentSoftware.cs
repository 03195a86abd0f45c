// Stand-in for the instrument control software on the instrument PC: Thermo Xcalibur/Foundation (its configured
// devices and acquisition service) and Chromeleon 7 (its devices and SII). The real programs cannot run here; this
// stand-in reads what they would report from the registry (Mono keeps HKLM in files, see the README):
//   HKLM\SOFTWARE\Wow6432Node\Finnigan\XCalibur\CurrentConfig\<device>     Xcalibur devices
//   HKLM\SOFTWARE\Wow6432Node\Dionex\Chromeleon\7\Devices\<device>         Chromeleon devices
//     values: Model, SerialNumber, Type ("MS" for a mass spectrometer; default "MS" when the name says so), FirmwareVersion
//   HKLM\SOFTWARE\Wow6432Node\Finnigan\XCalibur\Acquisition                the acquisition service
//     values: Connected (dword, default 1 when devices are configured), Status, CurrentSample, CurrentMethod,
//             Queue (multi-string: queued sequences)
//   HKLM\SOFTWARE\Wow6432Node\Finnigan\XCalibur\Devices\SiiXcalibur        Chromeleon SII for Xcalibur
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Agent.InstrumentConfigReporter.InstrumentSoftware
{
    public class InstrumentDevice
    {
        public string Name { get; set; }
        public string Model { get; set; }
        public string SerialNumber { get; set; }
        public string Type { get; set; }
        public string FirmwareVersion { get; set; }
        /// <summary>"Xcalibur" or "Chromeleon".</summary>
        public string System { get; set; }
    }

    public static class InstrumentSoftwareRegistry
    {
        public const string XcaliburConfigKey = @"SOFTWARE\Wow6432Node\Finnigan\XCalibur\CurrentConfig";
        public const string SiiXcaliburKey = @"SOFTWARE\Wow6432Node\Finnigan\XCalibur\Devices\SiiXcalibur";
        public const string ChromeleonKey = @"SOFTWARE\Wow6432Node\Dionex\Chromeleon\7";
        public const string AcquisitionKey = @"SOFTWARE\Wow6432Node\Finnigan\XCalibur\Acquisition";

        public static bool KeyExists(string key)
        {
            using (var k = Registry.LocalMachine.OpenSubKey(key))
            {
                return k != null;
            }
        }

        public static bool IsXcaliburInstalled => KeyExists(XcaliburConfigKey) || KeyExists(SiiXcaliburKey);

        public static bool IsChromeleonInstalled => KeyExists(ChromeleonKey);

        public static List<InstrumentDevice> XcaliburDevices() => ReadDevices(XcaliburConfigKey, "Xcalibur");

        public static List<InstrumentDevice> ChromeleonDevices() => ReadDevices(ChromeleonKey + @"\Devices", "Chromeleon");

        public static object Value(string key, string name)
        {
            using (var k = Registry.LocalMachine.OpenSubKey(key))
            {
                return k?.GetValue(name);
            }
        }

        private static List<InstrumentDevice> ReadDevices(string key, string system)
        {
            var devices = new List<InstrumentDevice>();
            using (var main = Registry.LocalMachine.OpenSubKey(key))
            {
                if (main == null)
                {
                    return devices;
                }

                foreach (var name in main.GetSubKeyNames().OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                {
                    using (var device = main.OpenSubKey(name))
                    {
                        var model = device?.GetValue("Model") as string;
                        var type = device?.GetValue("Type") as string;
                        devices.Add(new InstrumentDevice
                        {
                            Name = name,
                            Model = string.IsNullOrWhiteSpace(model) ? name : model,
                            SerialNumber = (device?.GetValue("SerialNumber") as string)?.Trim(),
                            Type = string.IsNullOrWhiteSpace(type) ? GuessType(name + " " + model) : type.Trim(),
                            FirmwareVersion = device?.GetValue("FirmwareVersion") as string,
                            System = system
                        });
                    }
                }
            }

            return devices;
        }

        private static string GuessType(string text)
        {
            var t = text.ToLowerInvariant();
            return new[] { "mass spec", " ms", "orbitrap", "exploris", "q exactive", "tsq", "ltq", "exactive", "astral" }.Any(t.Contains) ? "MS" : "Other";
        }
    }
}

namespace Agent.InstrumentConfigReporter.Acquisition
{
    using Agent.InstrumentConfigReporter.InstrumentSoftware;

    /// <summary>Client of the Foundation acquisition service (stand-in: state read from the registry).</summary>
    public class AcquisitionServiceClient
    {
        private static readonly AcquisitionServiceClient Instance = new AcquisitionServiceClient();

        public static AcquisitionServiceClient GetInstance() => Instance;

        /// <summary>The service answers when Xcalibur/Foundation has devices configured (or the Connected value says so).</summary>
        public bool IsConnected
        {
            get
            {
                var connected = InstrumentSoftwareRegistry.Value(InstrumentSoftwareRegistry.AcquisitionKey, "Connected");
                return connected != null ? Convert.ToInt32(connected) != 0 : InstrumentSoftwareRegistry.XcaliburDevices().Count > 0;
            }
        }

        public string[] GetSequenceQueue()
        {
            if (!IsConnected)
            {
                throw new InvalidOperationException("The acquisition service is not connected");
            }

            return InstrumentSoftwareRegistry.Value(InstrumentSoftwareRegistry.AcquisitionKey, "Queue") as string[] ?? new string[0];
        }

        /// <summary>"Acquiring" when sequences are queued, else the Status value or "Idle"; "Offline" when not connected.</summary>
        public string GetStatus()
        {
            if (!IsConnected)
            {
                return "Offline";
            }

            return GetSequenceQueue().Length > 0 ? "Acquiring" : (InstrumentSoftwareRegistry.Value(InstrumentSoftwareRegistry.AcquisitionKey, "Status") as string ?? "Idle");
        }

        public string CurrentSample => InstrumentSoftwareRegistry.Value(InstrumentSoftwareRegistry.AcquisitionKey, "CurrentSample") as string;

        public string CurrentMethod => InstrumentSoftwareRegistry.Value(InstrumentSoftwareRegistry.AcquisitionKey, "CurrentMethod") as string;
    }

    /// <summary>Real-time chromatogram monitor of the running acquisition (stand-in: keeps its settings and reader).</summary>
    public class RealTimeChroMonitor
    {
        public static RealTimeChroMonitor Instance { get; } = new RealTimeChroMonitor();

        public bool IsTraceFinder4_1Installed { get; set; }

        public bool IsXCalibur4_0OrOlderVersionInstalled { get; set; }

        /// <summary>Where the chromatogram data comes from ("Xcalibur", "Chromeleon"; null: none).</summary>
        public string DataReader { get; set; }
    }
}
