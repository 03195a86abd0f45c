/*
 * Keeps the SQLite list of configured instruments in step with what the instrument software
 * reports, and pushes it out. ReportConfiguredInstrumentsAsync runs Report on the thread pool and
 * logs any exception. Report reads the stored rows, merges the reported devices into them under a
 * lock, and rewrites the table only when the merge changed something. It then notifies the UI of a
 * change. When there was a change or a forced report, and a token exists, it sends the latest
 * SQLite data to the gateway.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;

namespace Agent.InstrumentConfigReporter
{
    /// <summary>
    /// Stores the devices the instrument software reports in SQLite (new ones added, reported serial numbers
    /// refreshed, rows saved by the user kept), tells the UI when that changed, and sends them to the cloud.
    /// </summary>
    public class InstrumentConfigurationReporter : IInstrumentConfigurationReporter
    {
        private const string EventSource = "InstrumentConfiguration";
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IUpdateInstrumentConfiguredToCloud _updateInstrumentConfiguredToCloud;
        private readonly IProgressNotifier _progressNotifier;
        private readonly object _sync = new object();

        public InstrumentConfigurationReporter(ILocalAgentDb localAgentDb, IUpdateInstrumentConfiguredToCloud updateInstrumentConfiguredToCloud, IProgressNotifier progressNotifier)
        {
            _localAgentDb = localAgentDb;
            _updateInstrumentConfiguredToCloud = updateInstrumentConfiguredToCloud;
            _progressNotifier = progressNotifier;
        }

        public Task ReportConfiguredInstrumentsAsync(bool forceReport = true)
        {
            // The returned task does not fault: exceptions become error notifications.
            return Task.Run(() =>
            {
                try
                {
                    Report(forceReport);
                }
                catch (Exception ex)
                {
                    _progressNotifier.RaiseNotifyError(EventSource, ex, "Reporting the configured instruments failed", nameof(ReportConfiguredInstrumentsAsync));
                }
            });
        }

        /// <summary>Merges the reported devices into the stored ones; true when the stored list changed.</summary>
        public static bool Merge(List<LocalInstrumentConfiguration> stored, IEnumerable<LocalInstrumentConfiguration> reported)
        {
            // Change is detected by comparing JSON of the list before and after, so an added row
            // or any changed field counts. E.g. a stored row whose serial already equals the
            // reported one, with IsEditable already false and the same type, gives identical JSON
            // and false.
            var before = JsonConvert.SerializeObject(stored);
            foreach (var device in reported)
            {
                // Matching is by trimmed, case-insensitive name, so the first stored row with that
                // name takes the update; a reported device with no stored match is appended as
                // reported, blank serial included.
                var row = stored.FirstOrDefault(s => KnownConfiguredManager.SameInstrument(s, device));
                if (row == null)
                {
                    stored.Add(device);
                }
                else if (!string.IsNullOrWhiteSpace(device.SerialNumber))
                {
                    // the instrument reports its serial number: it wins over one typed in
                    row.SerialNumber = device.SerialNumber;
                    row.IsEditable = false;
                    row.InstrumentType = device.InstrumentType ?? row.InstrumentType;
                }
            }

            return before != JsonConvert.SerializeObject(stored);
        }

        private void Report(bool forceReport)
        {
            var dal = _localAgentDb.LocalInstrumentConfigurationDal;
            if (dal == null)
            {
                return; // database not open yet
            }

            bool changed;
            List<LocalInstrumentConfiguration> stored;
            // The lock covers read, merge and rewrite, so two concurrent reports cannot both read
            // the old rows and overwrite each other's merge.
            lock (_sync)
            {
                stored = dal.Get();
                changed = Merge(stored, KnownConfiguredManager.ReportedDevices());
                if (changed)
                {
                    dal.DeleteAllAndInsert(stored);
                }
            }

            if (changed)
            {
                _progressNotifier.RaiseNotifyLogOnly(EventSource, $"Configured instruments changed: {stored.Count} instrument(s)");
                _progressNotifier.RaiseNotifyInstConfigChangedEvent(stored);
            }

            // Sends what GetLatestDataFromSQLite returns, not the merged list held in memory.
            if ((changed || forceReport) && ICAgentSettingsInstance.HasToken())
            {
                _updateInstrumentConfiguredToCloud.SendToGwApi(_updateInstrumentConfiguredToCloud.GetLatestDataFromSQLite());
            }
        }
    }
}
