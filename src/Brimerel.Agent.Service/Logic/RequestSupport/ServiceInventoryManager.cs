/*
 * Validates a list of instrument configurations and, when it passes, saves it as the complete
 * stored set. Check rejects an empty list, an "MS" entry without a serial number, a serial number
 * outside the allowed pattern, and a serial number used twice. Other entries may have no serial
 * number at all. ValidateSerialNumber returns the first reason found without touching the
 * database. Otherwise it trims the serial numbers, replaces every stored configuration with the
 * list, and raises a change event when the call came from the user interface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Util;

namespace Brimerel.Agent.Service.Logic.RequestSupport
{
    /// <summary>
    /// Checks the serial numbers of the configured instruments before they are used for support requests,
    /// and stores the checked configurations.
    /// </summary>
    public class ServiceInventoryManager : IServiceInventoryManager
    {
        /// <summary>
        /// A letter or digit, then 2 to 39 more characters that may also be "-", "_", "." or "/",
        /// for 3 to 40 in all. "AB" fails as too short, "A-1" passes, and "-A1" fails on its first
        /// character.
        /// </summary>
        private static readonly Regex SerialNumberFormat = new Regex(@"^[A-Za-z0-9][A-Za-z0-9\-_./]{2,39}$");
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IProgressNotifier _progressNotifier;

        public ServiceInventoryManager(ILocalAgentDb localAgentDb, IProgressNotifier progressNotifier)
        {
            _localAgentDb = localAgentDb;
            _progressNotifier = progressNotifier;
        }

        public (List<LocalInstrumentConfiguration> instConfigs, string validationMessage) ValidateSerialNumber(
            List<LocalInstrumentConfiguration> instConfigs, bool isTriggeredFromUi)
        {
            var message = Check(instConfigs);
            if (message != null)
            {
                _progressNotifier.RaiseNotifyLogOnly("RequestSupport", "Serial number validation failed: " + message);
                return (instConfigs, message);
            }

            // Trimming happens only after a successful check, so a rejected list comes back as
            // received. The stored values match the trimmed ones Check tested.
            foreach (var config in instConfigs)
            {
                config.SerialNumber = config.SerialNumber?.Trim();
            }
            // Stored configurations missing from this list are removed.
            _localAgentDb.LocalInstrumentConfigurationDal.DeleteAllAndInsert(instConfigs);
            if (isTriggeredFromUi)
            {
                // Saves triggered from elsewhere raise no change event.
                ProgressNotifier.Instance.RaiseNotifyInstConfigChangedEvent(instConfigs);
            }
            return (instConfigs, null);
        }

        /// <summary>Null when the list is fine, else the reason.</summary>
        public static string Check(List<LocalInstrumentConfiguration> instConfigs)
        {
            if (instConfigs == null || instConfigs.Count == 0)
            {
                return "No instrument configuration received";
            }
            foreach (var config in instConfigs)
            {
                // A null entry is treated like one without a serial number and skipped.
                var serial = config?.SerialNumber?.Trim();
                if (string.IsNullOrEmpty(serial))
                {
                    // The type comparison is exact and case-sensitive, so only "MS" requires a
                    // serial number.
                    if (config != null && "MS".Equals(config.InstrumentType))
                    {
                        return "Serial number is required for the mass spectrometer";
                    }
                    continue;
                }
                if (!SerialNumberFormat.IsMatch(serial))
                {
                    return $"Serial number '{serial}' is not valid: use 3 to 40 letters, digits, '-', '_', '.' or '/'";
                }
            }
            // Duplicates are found after trimming and ignoring case, so "ab1" and " AB1 " clash.
            // The reported key is the first clashing entry's trimmed value.
            var duplicate = instConfigs.Where(c => !string.IsNullOrWhiteSpace(c?.SerialNumber))
                .GroupBy(c => c.SerialNumber.Trim(), StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1);
            return duplicate == null ? null : $"Serial number '{duplicate.Key}' is used for more than one instrument";
        }
    }
}
