using System;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Signatures;
using Newtonsoft.Json;

namespace Brimerel.Agent.Service.Logic
{
    /// <summary>Sends electronic-signature packets of this instrument to the cloud.</summary>
    public class SignatureManager : ISignatureManager
    {
        /// <summary>
        /// Shared by SignatureProcessingManager and LocalSignatureRetryLogic, so every signature
        /// log line carries the same source.
        /// </summary>
        public const string EventSource = "Signature";
        private readonly IGwClientFactory _gwClientFactory;
        private readonly ICloudConnectionManager _cloudConnectionManager;

        public SignatureManager(IGwClientFactory gwClientFactory, ICloudConnectionManager cloudConnectionManager)
        {
            _gwClientFactory = gwClientFactory;
            _cloudConnectionManager = cloudConnectionManager;
        }

        /// <summary>Null when the cloud accepted the packet, else the reason it was not sent.</summary>
        public string SendSignature(SignaturePacketWrapper packet, string deviceId)
        {
            return Send(_gwClientFactory, _cloudConnectionManager, packet, deviceId);
        }

        /// <summary>
        /// Static so the first send and the retry job apply the same checks. They run in order:
        /// packet, then registration, then connection, and the first one that fails gives the
        /// returned reason. Null means only that the cloud reported success.
        /// </summary>
        public static string Send(IGwClientFactory gwClientFactory, ICloudConnectionManager cloudConnectionManager, SignaturePacketWrapper packet, string deviceId)
        {
            if (packet == null)
            {
                return "No signature packet";
            }
            // An empty device id counts as unregistered even when a token exists, and no cloud
            // call is made.
            if (string.IsNullOrEmpty(deviceId) || !ICAgentSettingsInstance.HasToken())
            {
                return "Instrument is not registered";
            }
            if (!cloudConnectionManager.IsConnectAllowed)
            {
                return "Cloud disconnected";
            }
            var result = gwClientFactory.SendSignaturePacket(packet, deviceId);
            // ?? falls through only on null. An empty ErrorDetail is returned as "" and still
            // counts as a failure for callers testing against null. A result that failed with both
            // texts null gets the fixed text.
            return result != null && result.IsSuccess ? null : (result?.ErrorDetail ?? result?.Error ?? "No answer from the cloud");
        }
    }

    /// <summary>
    /// A signature from the instrument: stored in the signature database first, then sent to the cloud and
    /// marked sent; when it cannot be sent it stays unsent for LocalSignatureRetryLogic.
    /// </summary>
    public class SignatureProcessingManager : ISignatureProcessingManager
    {
        private readonly IGwClientFactory _gwClientFactory;
        private readonly ICloudConnectionManager _cloudConnectionManager;
        private readonly IProgressNotifier _progressNotifier;
        private readonly ISignatureDb _signatureDb;

        public SignatureProcessingManager(IGwClientFactory gwClientFactory, ICloudConnectionManager cloudConnectionManager, IProgressNotifier progressNotifier,
            ISignatureDb signatureDb)
        {
            _signatureDb = signatureDb;
            _gwClientFactory = gwClientFactory;
            _cloudConnectionManager = cloudConnectionManager;
            _progressNotifier = progressNotifier;
        }

        /// <summary>True when the signature reached the cloud.</summary>
        public bool ProcessSignature(SignaturePacketWrapper packet)
        {
            // Null before registration. The packet is still stored, Send then returns "Instrument
            // is not registered", and the retry job fills in the device id later.
            var deviceId = ICAgentSettingsInstance.Token?.DeviceId;
            // Stored before sending, so a failed or interrupted send still leaves a record for the
            // retry job.
            var id = _signatureDb.InsertSignature(deviceId, JsonConvert.SerializeObject(packet));
            var error = SignatureManager.Send(_gwClientFactory, _cloudConnectionManager, packet, deviceId);
            if (error != null)
            {
                // Keeps the reason with the record. The retry job resends it as long as it is
                // newer than RetryWindow.
                _signatureDb.MarkFailed(id, error);
                _progressNotifier.RaiseNotifyLogOnly(SignatureManager.EventSource, $"Signature {id} stored, not sent yet: {error}");
                return false;
            }
            _signatureDb.MarkSent(id);
            _progressNotifier.RaiseNotifyLogOnly(SignatureManager.EventSource, $"Signature {id} sent to the cloud");
            return true;
        }
    }

    /// <summary>Hangfire jobs: resend unsent signatures of the last days (hourly), delete old records (weekly).</summary>
    public class LocalSignatureRetryLogic : ILocalSignatureRetryLogic
    {
        /// <summary>
        /// Retry covers only the last 3 days. Older unsent records are no longer resent but stay
        /// until KeepRecords removes them. For example, a record that failed 4 days ago is not
        /// resent and is deleted once 30 days old.
        /// </summary>
        public static readonly TimeSpan RetryWindow = TimeSpan.FromDays(3);
        public static readonly TimeSpan KeepRecords = TimeSpan.FromDays(30);
        private readonly IGwClientFactory _gwClientFactory;
        private readonly ICloudConnectionManager _cloudConnectionManager;
        private readonly IProgressNotifier _progressNotifier;
        private readonly ISignatureDb _signatureDb;

        public LocalSignatureRetryLogic(IGwClientFactory gwClientFactory, ICloudConnectionManager cloudConnectionManager, IProgressNotifier progressNotifier,
            ISignatureDb signatureDb)
        {
            _signatureDb = signatureDb;
            _gwClientFactory = gwClientFactory;
            _cloudConnectionManager = cloudConnectionManager;
            _progressNotifier = progressNotifier;
        }

        public void RetrySendingSignature()
        {
            try
            {
                // Cutoff is now minus 3 days in UTC. At 12:00 UTC on day 10, only records after
                // 12:00 on day 7 are retried.
                var unsent = _signatureDb.GetUnsentSignatures(DateTime.UtcNow - RetryWindow);
                var sent = 0;
                foreach (var record in unsent)
                {
                    SignaturePacketWrapper packet;
                    try
                    {
                        packet = JsonConvert.DeserializeObject<SignaturePacketWrapper>(record.Packet);
                    }
                    catch (JsonException ex)
                    {
                        // One unreadable record is marked and skipped so it does not stop the rest
                        // of the run.
                        _signatureDb.MarkFailed(record.Id, "Unreadable packet: " + ex.Message);
                        continue;
                    }
                    // Records stored before registration have no device id, so they are sent with
                    // the current token's id.
                    var error = SignatureManager.Send(_gwClientFactory, _cloudConnectionManager, packet, record.DeviceId ?? ICAgentSettingsInstance.Token?.DeviceId);
                    if (error != null)
                    {
                        _signatureDb.MarkFailed(record.Id, error);
                        // Other errors may belong to this packet alone, so the loop goes on. A
                        // missing connection or token would fail every remaining record the same
                        // way.
                        if (!_cloudConnectionManager.IsConnectAllowed || !ICAgentSettingsInstance.HasToken())
                        {
                            break; // nothing else can go either; next run tries again
                        }
                        continue;
                    }
                    _signatureDb.MarkSent(record.Id);
                    sent++;
                }
                // The total includes records skipped as unreadable or failed, and it is still
                // logged after a break.
                _progressNotifier.RaiseNotifyLogOnly(SignatureManager.EventSource, $"Signature retry: {sent} of {unsent.Count} unsent signature(s) sent");
            }
            catch (Exception ex)
            {
                // The exception is only logged, so Hangfire sees the job as completed and
                // schedules no retry of its own. The next scheduled run tries again.
                _progressNotifier.RaiseNotifyError(SignatureManager.EventSource, ex, "Signature retry failed", nameof(RetrySendingSignature));
            }
        }

        public void CleanupOldSignatureRecords()
        {
            try
            {
                var deleted = _signatureDb.DeleteOlderThan(DateTime.UtcNow - KeepRecords);
                // TotalDays prints 30 for the current KeepRecords.
                _progressNotifier.RaiseNotifyLogOnly(SignatureManager.EventSource, $"Deleted {deleted} signature record(s) older than {KeepRecords.TotalDays} days");
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyError(SignatureManager.EventSource, ex, "Signature cleanup failed", nameof(CleanupOldSignatureRecords));
            }
        }
    }
}
