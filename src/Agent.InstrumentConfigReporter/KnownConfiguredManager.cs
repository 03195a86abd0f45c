/*
 * Works out which instruments are configured by combining SQLite rows with the devices the current
 * instrument system reports. ReportedDevices maps the system's devices to rows. SameInstrument is
 * the name match used here and by the reporter's merge. GetConfiguredInstruments returns stored
 * rows followed by unmatched reported ones, and GetWellKnownConfiguredMassSpec splits the first
 * mass spectrometer's serial into reported and manual parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agent.InstrumentConfigReporter.InstrumentSoftware;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;

namespace Agent.InstrumentConfigReporter
{
    /// <summary>
    /// The configured instruments: the rows stored in SQLite (saved by the user or by an earlier report) plus the
    /// devices the instrument software reports now that are not stored yet.
    /// </summary>
    public class KnownConfiguredManager : IKnownConfiguredManager
    {
        public const string MassSpecType = "MS";
        private readonly ILocalAgentDb _localAgentDb;

        public KnownConfiguredManager(ILocalAgentDb localAgentDb)
        {
            _localAgentDb = localAgentDb;
        }

        /// <summary>The devices the current instrument system reports (serial number editable when none is reported).</summary>
        public static List<LocalInstrumentConfiguration> ReportedDevices()
        {
            var devices = InstrumentConfigSystem.InstrumentSystemType == InstrumentSystemDiType.Foundation
                ? InstrumentSoftwareRegistry.XcaliburDevices()
                : InstrumentSoftwareRegistry.ChromeleonDevices();
            // A blank or whitespace serial becomes null and marks the row editable, so the user
            // can type one in.
            return devices.Select(d => new LocalInstrumentConfiguration
            {
                InstrumentName = d.Model,
                InstrumentType = d.Type,
                SerialNumber = string.IsNullOrWhiteSpace(d.SerialNumber) ? null : d.SerialNumber,
                IsEditable = string.IsNullOrWhiteSpace(d.SerialNumber)
            }).ToList();
        }

        public static bool SameInstrument(LocalInstrumentConfiguration a, LocalInstrumentConfiguration b)
        {
            return string.Equals(a.InstrumentName?.Trim(), b.InstrumentName?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public List<LocalInstrumentConfiguration> GetConfiguredInstruments()
        {
            // A database that is not open yet gives no stored rows, so only reported devices come
            // back.
            var stored = _localAgentDb.LocalInstrumentConfigurationDal?.Get() ?? new List<LocalInstrumentConfiguration>();
            return stored.Concat(ReportedDevices().Where(r => !stored.Any(s => SameInstrument(s, r)))).ToList();
        }

        public WellKnownConfiguredMassSpec GetWellKnownConfiguredMassSpec()
        {
            // Takes the first row, stored ones first, whose trimmed type is MS in any case.
            var massSpec = GetConfiguredInstruments().FirstOrDefault(c => string.Equals(c.InstrumentType?.Trim(), MassSpecType, StringComparison.OrdinalIgnoreCase));
            if (massSpec == null)
            {
                return null;
            }

            var reported = ReportedDevices().FirstOrDefault(r => SameInstrument(r, massSpec));
            // Example: a stored editable MS row with a typed serial, matched by a reported device
            // with no serial, gives a null auto serial and the typed serial as manual; if the
            // device reports a serial, that becomes the auto value.
            return new WellKnownConfiguredMassSpec
            {
                InstrumentNameDisplay = massSpec.InstrumentName,
                MSSerialAutoReported = reported?.SerialNumber ?? (massSpec.IsEditable ? null : massSpec.SerialNumber),
                MSSerialManual = massSpec.IsEditable ? massSpec.SerialNumber : null
            };
        }
    }
}
