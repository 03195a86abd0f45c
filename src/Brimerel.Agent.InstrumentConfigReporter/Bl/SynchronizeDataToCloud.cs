/*
 * Drains the local buffer of instrument events to the cloud gateway batch by batch, and deletes
 * rows only after the gateway accepts them. A pair of integer flags coordinates callers: each
 * request marks that work is wanted, and only the caller that claims the running flag does the
 * sending. That caller keeps looping while new requests arrive. Callers can run the work on their
 * own thread or hand it to the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.ICSCommon.Model.Inst;
using Newtonsoft.Json;

namespace Brimerel.Agent.InstrumentConfigReporter.Bl
{
    /// <summary>
    /// Sends the buffered instrument events to the cloud in batches, oldest first. A batch is deleted only after the cloud
    /// accepted it, so nothing is lost while the cloud is unreachable; the next run (event, hourly job) sends it again.
    /// Only one run at a time: a request during a run makes that run go round once more.
    /// </summary>
    public class SynchronizeDataToCloud : ISynchronizeDataToCloud
    {
        public const int BatchSize = 50;
        private const string EventSource = "SynchronizeDataToCloud";

        private readonly IGwClientFactory _gwClientFactory;
        private readonly ILocalBufferedMessageDal _bufferedMessageDal;
        private readonly IProgressNotifier _progressNotifier;
        /// <summary>
        /// _running is 1 while a caller owns the send loop, and _requestedAgain is 1 while a
        /// request has not yet been served.
        /// </summary>
        private int _running;
        private int _requestedAgain;

        public SynchronizeDataToCloud(IGwClientFactory gwClientFactory, ILocalBufferedMessageDal bufferedMessageDal, IProgressNotifier progressNotifier)
        {
            _gwClientFactory = gwClientFactory;
            _bufferedMessageDal = bufferedMessageDal;
            _progressNotifier = progressNotifier;
        }

        public void TrySynchronize(bool immediately)
        {
            if (immediately)
            {
                Run();
            }
            else
            {
                Task.Run(() => Run());
            }
        }

        private void Run()
        {
            // The request is recorded before trying to claim the loop, so a caller that loses the
            // claim leaves its request for the current owner to pick up.
            Interlocked.Exchange(ref _requestedAgain, 1);
            while (Interlocked.CompareExchange(ref _running, 1, 0) == 0)
            {
                try
                {
                    // Each pass clears the request flag before sending. If a request arrives
                    // during SendAll, the flag is 1 again and another pass runs. A failed send
                    // stops the passes, so an unreachable cloud is not retried in a tight loop.
                    while (Interlocked.Exchange(ref _requestedAgain, 0) == 1)
                    {
                        if (!SendAll())
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _progressNotifier?.RaiseNotifyError(EventSource, ex, "Sending buffered events failed", nameof(TrySynchronize));
                }
                finally
                {
                    Interlocked.Exchange(ref _running, 0);
                }

                // a request that came in while this run was finishing is served by looping once more
                if (Volatile.Read(ref _requestedAgain) == 0)
                {
                    break;
                }
            }
        }

        /// <returns>false when the cloud refused or could not be reached (rows stay buffered).</returns>
        private bool SendAll()
        {
            while (true)
            {
                // Rows are fetched again after each batch, and because sent and unreadable rows
                // are deleted, each fetch returns new rows. For example, 120 rows are sent as
                // batches of 50, 50 and 20, and the empty fetch that follows returns true.
                var rows = _bufferedMessageDal.GetMessages(BatchSize);
                if (rows.Count == 0)
                {
                    return true;
                }

                var events = new List<AddInstrumentEvent>();
                var ids = new List<int>();
                var unreadable = new List<int>();
                foreach (var row in rows)
                {
                    AddInstrumentEvent e = null;
                    try
                    {
                        e = JsonConvert.DeserializeObject<AddInstrumentEvent>(row.Message);
                    }
                    catch (JsonException ex)
                    {
                        _progressNotifier?.RaiseNotifyLogOnly(EventSource, $"Dropping unreadable buffered event {row.Id}: {ex.Message}");
                    }

                    if (e == null)
                    {
                        // Rows that fail to parse, or that parse to null, are deleted so that
                        // later fetches do not return them again.
                        unreadable.Add(row.Id);
                        continue;
                    }

                    events.Add(e);
                    ids.Add(row.Id);
                }

                if (unreadable.Count > 0)
                {
                    _bufferedMessageDal.DeleteMessages(unreadable);
                }

                if (events.Count == 0)
                {
                    // A batch made up only of unreadable rows sends nothing and moves straight to
                    // the next fetch.
                    continue;
                }

                var result = _gwClientFactory.AddInstEvents(events, (source, message) => _progressNotifier?.RaiseNotifyLogOnly(source, message));
                if (result == null || !result.IsSuccess)
                {
                    _progressNotifier?.RaiseNotifyLogOnly(EventSource,
                        $"{events.Count} buffered event(s) kept for later: {result?.Error ?? "no answer from the cloud"}");
                    // On a refusal or no answer, the whole batch stays buffered for a later run.
                    return false;
                }

                _bufferedMessageDal.DeleteMessages(ids);
                _progressNotifier?.RaiseNotifyLogOnly(EventSource, $"Sent {events.Count} buffered event(s) to the cloud");
            }
        }
    }
}
