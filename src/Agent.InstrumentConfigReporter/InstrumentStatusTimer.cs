/*
 * Periodic and on-demand cloud report. Initialize (re)starts a timer whose first tick comes one
 * Period after the call; TriggerNow queues a report on the thread pool; Stop and Dispose end the
 * timer under the same lock. Report sends the dashboard state and then the configured instruments
 * read from SQLite, and lets only one run at a time.
 */
using System;
using System.Threading;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Model.Util;

namespace Agent.InstrumentConfigReporter
{
    /// <summary>
    /// Reports the instrument to the cloud every 15 minutes once initialised, and on demand: its state on the
    /// dashboard and the configured instruments. Reports only while the instrument is registered.
    /// </summary>
    public class InstrumentStatusTimer : IInstrumentStatusTimer
    {
        public static readonly TimeSpan Period = TimeSpan.FromMinutes(15);
        private const string EventSource = "InstrumentStatusTimer";
        // lazy: the cloud client needs the connection manager, which needs this timer
        private readonly Lazy<IUpdateInstrumentConfiguredToCloud> _updateInstrumentConfiguredToCloud;
        private readonly Lazy<IDeviceConnectInstrumentState> _instrumentState;
        private readonly IProgressNotifier _progressNotifier;
        private readonly object _sync = new object();
        private Timer _timer;
        /// <summary>
        /// 1 while a report runs, 0 otherwise; changed only through Interlocked so that a timer
        /// tick and TriggerNow cannot report at once.
        /// </summary>
        private int _reporting;

        public InstrumentStatusTimer(Lazy<IUpdateInstrumentConfiguredToCloud> updateInstrumentConfiguredToCloud,
            Lazy<IDeviceConnectInstrumentState> instrumentState, IProgressNotifier progressNotifier)
        {
            _updateInstrumentConfiguredToCloud = updateInstrumentConfiguredToCloud;
            _instrumentState = instrumentState;
            _progressNotifier = progressNotifier;
        }

        public bool IsRunning
        {
            get
            {
                lock (_sync)
                {
                    return _timer != null;
                }
            }
        }

        public void Initialize()
        {
            lock (_sync)
            {
                // Disposing the old timer first means a second Initialize leaves one timer,
                // restarted from now.
                _timer?.Dispose();
                _timer = new Timer(_ => Report(), null, Period, Period);
            }
        }

        public void TriggerNow()
        {
            // Report's result is ignored; this returns before the report runs.
            ThreadPool.QueueUserWorkItem(_ => Report());
        }

        public void Stop()
        {
            lock (_sync)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>Sends the state and the configured instruments now; false when there was nothing to do.</summary>
        public bool Report()
        {
            // A call that finds a report running returns false at once, so it is dropped rather
            // than queued. The token check comes first, so an unregistered agent never takes the
            // flag.
            if (!ICAgentSettingsInstance.HasToken() || Interlocked.Exchange(ref _reporting, 1) == 1)
            {
                return false;
            }

            try
            {
                _instrumentState.Value.UpdateDCInstrumentStateToDashboard(null, false);
                var update = _updateInstrumentConfiguredToCloud.Value;
                update.SendToGwApi(update.GetLatestDataFromSQLite());
                return true;
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyError(EventSource, ex, "Instrument status report failed", nameof(Report));
                return false;
            }
            finally
            {
                // Cleared in finally so that a failed report does not block all later ones.
                Interlocked.Exchange(ref _reporting, 0);
            }
        }
    }
}
