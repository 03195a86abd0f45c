/*
 * Relays notifications from ProgressNotifier to browser clients through SignalR without making the
 * raising thread wait on the network. Each subscribed handler wraps its payload in a dedicated
 * args object and drops it into a shared, static, bounded queue. A single background task started
 * by StartConsume drains that queue in order and calls a client method on every client connected
 * to NotificationHub, choosing the method by the args type's name. Initialize attaches the
 * handlers. Items queued before StartConsume wait in the queue, and when it is full the oldest
 * item is evicted to make room.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Agent.Service.Util;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.Service.SignalRHub
{
    internal class NotificationMediator
    {
        /// <summary>
        /// Bounded to MaxEventArgs items, so TryAdd returns false at once instead of blocking when
        /// the queue is full. Using the constant before its declaration compiles because const
        /// values are resolved at compile time. The default backing store is a ConcurrentQueue, so
        /// items are consumed first in, first out.
        /// </summary>
        private static BlockingCollection<object> _eventCollection = new BlockingCollection<object>(MaxEventArgs);

        /// <summary>
        /// With 100 items pending, the 101st causes the oldest one to be discarded in AddEventArgs
        /// rather than growing the queue.
        /// </summary>
        private const int MaxEventArgs = 100;

        /// <summary>
        /// Set only after the consumer task has been scheduled, so later StartConsume calls return
        /// without starting a second drain loop.
        /// </summary>
        private static bool _startedConsume;

        /// <summary>
        /// Every handler does no more than build an args object and enqueue it, so
        /// ProgressNotifier's callers never wait for the SignalR send that happens later on the
        /// consumer task.
        /// </summary>
        public static void Initialize()
        {
            ProgressNotifier.Instance.NotifyAcquisitionStatusEvent += ProgressNotifierNotifyAcquisitionStatusEvent;
            ProgressNotifier.Instance.NotifyEvent += ProgressNotifierNotifyEvent;
            ProgressNotifier.Instance.NotifyConnectionStatusEvent += ProgressNotifierNotifyConnectionStatusEvent;
            ProgressNotifier.Instance.NotifyShowRestartUploadButtonEvent += ProgressNotifierNotifyShowRestartUploadButtonEvent;
            ProgressNotifier.Instance.NotifyUploadProgressEvent += ProgressNotifierNotifyUploadProgressEvent;
            ProgressNotifier.Instance.NotifyLinkUserEvent += ProgressNotifierNotifyLinkUserEvent;
            ProgressNotifier.Instance.NotifyUnlinkUserEvent += ProgressNotifierNotifyUnlinkUserEvent;
            // NotifyUnlinkUser carries no payload and is distinct from NotifyUnlinkUserEvent
            // above, which carries IsActive. They produce different args types and reach different
            // client methods.
            ProgressNotifier.Instance.NotifyUnlinkUser += ProgressNotifierNotifyUnlinkUser;
            ProgressNotifier.Instance.NotifyUnRegister += ProgressNotifierNotifyUnRegister;
            ProgressNotifier.Instance.NotifyRemoteRenameInstrumentEvent += ProgressNotifierNotifyRenameInstrument;
            ProgressNotifier.Instance.NotifyModifyUserRoleEvent += ProgressNotifierNotifyUserRoleChangeEvent;
            ProgressNotifier.Instance.NotifyServiceBundleStatus += ProgressNotifierNotifyServiceBundleStatus;
            ProgressNotifier.Instance.NotifyNewVersionEvent += ProgressNotifierNotifyNewVersion;
            ProgressNotifier.Instance.NotifyInstConfigChangedEvent += ProgressNotifierNotifyInstConfigChanged;
            ProgressNotifier.Instance.NotifyUpgradeProgressEvent += ProgressNotifierNotifyUpgradeProgressEvent;
            ProgressNotifier.Instance.NotifyServerForceDisconnectEvent += ProgressNotifierNotifyServerForceDisconnectEvent;
            ProgressNotifier.Instance.NotifyNaaAuthorizedEvent += ProgressNotifierNotifyNaaAuthorizedEvent;
            ProgressNotifier.Instance.NotifyNaaAuthorizationEvent += ProgressNotifierNotifyNaaAuthorizationEvent;
            ProgressNotifier.Instance.NotifyAdminLinkUserOnRegister += ProgressNotifierNotifyAdminLinkUserOnRegisterEvent;
        }

        /// <summary>
        /// Safe to call before or after events start arriving, since anything raised earlier is
        /// already held in the queue, up to its capacity.
        /// </summary>
        public static void StartConsume()
        {
            if (!_startedConsume)
            {
                // The loop blocks inside GetConsumingEnumerable while the queue is empty. It would
                // end only after CompleteAdding, which this class never calls, so it holds a
                // thread-pool thread for the life of the process.
                Task.Factory.StartNew(() =>
                {
                    foreach (var args in _eventCollection.GetConsumingEnumerable())
                    {
                        ComsumeEventArgs(args);
                    }
                });
                _startedConsume = true;
            }
        }

        private static void ProgressNotifierNotifyUploadProgressEvent(UploadProgressItem uploadProgressItem)
        {
            AddEventArgs(new NotifyUploadProgressEventArgs() { UploadProgressItem = uploadProgressItem });
        }        

        private static void ProgressNotifierNotifyLinkUserEvent(LinkUserRemoteEvent linkUserRemoteEvent)
        {
            // Only UserName and CommandInvokedFromSubscribe are copied, so clients receive just
            // these two fields rather than the whole LinkUserRemoteEvent.
            AddEventArgs(new NotifyRemoteLinkUserEventArgs() { UserName = linkUserRemoteEvent.UserName, CommandInvokedFromSubscribe = linkUserRemoteEvent.CommandInvokedFromSubscribe });
        }

        private static void ProgressNotifierNotifyServiceBundleStatus(
            ServiceBundleState serviceBundleStatus, ShareWithServiceType type,
            string serviceBundleName, string serviceBundleFullPath, string error,
            List<string> warnings, FileUploadProgressData fileUploadProgressData, bool isUploaded,string historyDate)
        {
            // The two enum arguments are sent as their names through ToString, while the other
            // values are passed through unchanged, including the warnings list reference.
            AddEventArgs(new NotifyServiceBundleStatusEventArgs()
            {
                ServiceBundleStatus = serviceBundleStatus.ToString(),
                Type = type.ToString(),
                ServiceBundleName = serviceBundleName,
                ServiceBundleFullPath = serviceBundleFullPath,
                Error = error,
                Warnings = warnings,
                FileUploadProgressData = fileUploadProgressData,
                IsUploaded = isUploaded,
                HistoryDate = historyDate
            });
        }

        private static void ProgressNotifierNotifyShowRestartUploadButtonEvent()
        {
            AddEventArgs(new NotifyShowRestartUploadButtonEventArgs());
        }

        private static void ProgressNotifierNotifyUnlinkUser()
        {
            AddEventArgs(new NotifyUnlinkUserEventArgs());
        }

        private static void ProgressNotifierNotifyUnlinkUserEvent(bool isActive)
        {
            AddEventArgs(new NotifyRemoteUnlinkUserEventArgs() { IsActive = isActive });
        }

        private static void ProgressNotifierNotifyNewVersion(ServiceInfo serviceInfo)
        {
            AddEventArgs(new NotifyNewVersionEventArgs(serviceInfo));
        }

        private static void ProgressNotifierNotifyInstConfigChanged(List<Model.General.LocalInstrumentConfiguration> instConfig)
        {
            AddEventArgs(new NotifyInstConfigChangedArgs(instConfig));
        }

        private static void ProgressNotifierNotifyUpgradeProgressEvent(AgentUpgradeStatus agentUpgradeStatus)
        {
            AddEventArgs(new NotifyUpgradeProgressEventArgs(agentUpgradeStatus));
        }

        private static void ProgressNotifierNotifyUnRegister()
        {
            AddEventArgs(new NotifyUnRegisterArgs());
        }

        private static void ProgressNotifierNotifyConnectionStatusEvent(ConnectionType connectionType, ConnectionStatus connectionStatus)
        {
            AddEventArgs(new NotifyConnectionStatusEventArgs() { ConnectionType = connectionType, ConnectionStatus = connectionStatus });
        }

        private static void ProgressNotifierNotifyEvent(NotifyItem notifyItem, ProgressNotifyColor color)
        {
            // Items raised with the none color are filtered out here and never reach the queue or
            // any client.
            if (color == ProgressNotifyColor.none)
            {
                return;
            }
            AddEventArgs(new NotifyEventArgs() { NotifyItem = notifyItem, Color = color });
        }

        private static void ProgressNotifierNotifyAcquisitionStatusEvent(IsAcquisitionServiceConnected status)
        {
            AddEventArgs(new NotifyAcquisitionStatusEventArgs() { Status = status });
        }

        private static void ProgressNotifierNotifyUserRoleChangeEvent(string userName, string oldRole, string newRole)
        {
            AddEventArgs(new NotifyUserRoleChangeEventArgs() { UserName = userName, NewRole = newRole, OldRole = oldRole });
        }

        private static void ProgressNotifierNotifyRenameInstrument(string instrumentName)
        {
            AddEventArgs(new NotifyRenameInstrumentEventArgs() { InstrumentName = instrumentName });
        }

        private static void ProgressNotifierNotifyServerForceDisconnectEvent()
        {
            AddEventArgs(new NotifyServerForceDisconnectArgs());
        }

        private static void ProgressNotifierNotifyNaaAuthorizedEvent(string userEmailId, string firstName, string lastName)
        {
            // The args property names are assigned exactly as declared on NotifyNaaAuthorizedArgs,
            // lowercase first and last name included, so renaming them changes what clients
            // receive.
            AddEventArgs(new NotifyNaaAuthorizedArgs() { UserEmailId = userEmailId, firstName = firstName, lastName = lastName });
        }

        private static void ProgressNotifierNotifyNaaAuthorizationEvent(string url)
        {
            AddEventArgs(new NotifyNaaAuthorizationArgs() { authorizationUrl = url });
        }

        private static void ProgressNotifierNotifyAdminLinkUserOnRegisterEvent(LinkAdminUserEvent linkAdminUserEvent)
        {
            // Copies UserName, CommandInvokedFromSubscribe and ErrorMessage from the admin link
            // event into the outgoing args.
            AddEventArgs(new NotifyAdminUserLinkEventArgs() { UserName = linkAdminUserEvent.UserName, CommandInvokedFromSubscribe = linkAdminUserEvent.CommandInvokedFromSubscribe, ErrorMessage = linkAdminUserEvent.ErrorMessage });
        }

        /// <summary>
        /// Enforces a drop-oldest policy. If the queue already holds 100 items, TryAdd fails,
        /// TryTake removes the head, and Add places the new args at the tail. The queue stays at
        /// 100 items, but the oldest notification is lost. If TryTake finds nothing, the new args
        /// is not queued at all.
        /// </summary>
        private static void AddEventArgs(object args)
        {
            // Receives the evicted item, which is simply discarded.
            object unused;
            if (!_eventCollection.TryAdd(args))
            {
                if (_eventCollection.TryTake(out unused))
                {
                    // Add, unlike TryAdd, blocks if another producer refills the freed slot first,
                    // until the consumer makes room.
                    _eventCollection.Add(args);
                }
            }
        }

        /// <summary>
        /// Runs only on the consumer task, one item at a time, so clients see notifications in the
        /// order they were queued. The hub context is fetched for each item.
        /// </summary>
        private static void ComsumeEventArgs(object args)
        {
            var notificationHub = GlobalHost.ConnectionManager.GetHubContext<NotificationHub>();

            // When no hub context is available the item has already been taken from the queue, so
            // it is dropped rather than retried.
            if (notificationHub == null)
            {
                return;
            }

            // Matches on the simple runtime type name, not the full name, so a derived type or a
            // type whose name is not listed below falls through and is silently ignored.
            // Clients.All is dynamic, so each method name is resolved only at runtime and must
            // match the name registered by the client-side hub proxy. A misspelling still
            // compiles.
            switch (args.GetType().Name)
            {
                case nameof(NotifyConnectionStatusEventArgs):
                    notificationHub.Clients.All.OnNotifyConnectionStatusEvent(args);
                    break;
                case nameof(NotifyEventArgs):
                    notificationHub.Clients.All.OnNotifyEvent(args);
                    break;
                case nameof(NotifyShowRestartUploadButtonEventArgs):
                    notificationHub.Clients.All.OnNotifyShowRestartUploadButtonEvent(args);
                    break;
                case nameof(NotifyAcquisitionStatusEventArgs):
                    notificationHub.Clients.All.OnNotifyAcquisitionStatusEvent(args);
                    break;
                case nameof(NotifyUploadProgressEventArgs):
                    notificationHub.Clients.All.OnNotifyUploadProgressEvent(args);
                    break;
                case nameof(NotifyRemoteLinkUserEventArgs):
                    // Several client method names do not simply mirror the args type name. This
                    // one adds no On prefix change, but others below differ more, so check the
                    // client before renaming either side.
                    notificationHub.Clients.All.OnNotifyRemoteLinkUserEventArgs(args);
                    break;
                case nameof(NotifyServiceBundleStatusEventArgs):
                    notificationHub.Clients.All.OnNotifyServiceBundleStatusEventArgs(args);
                    break;
                case nameof(NotifyRemoteUnlinkUserEventArgs):
                    notificationHub.Clients.All.OnNotifyRemoteUnlinkUserEventArgs(args);
                    break;
                case nameof(NotifyNewVersionEventArgs):
                    notificationHub.Clients.All.OnNotifyNewVersionEventArgs(args);
                    break;
                case nameof(NotifyInstConfigChangedArgs):
                    notificationHub.Clients.All.OnNotifyInstConfigChangedArgs(args);
                    break;
                case nameof(NotifyUnlinkUserEventArgs):
                    // The client method name differs from the args type name, Events instead of
                    // Event. Client and server must be changed together.
                    notificationHub.Clients.All.OnNotifyUnlinkUserEventsArgs(args);
                    break;
                case nameof(NotifyUnRegisterArgs):
                    notificationHub.Clients.All.OnNotifyUnRegisterArgs(args);
                    break;
                case nameof(NotifyRenameInstrumentEventArgs):
                    // Sent under a Remote name even though the args type has none.
                    notificationHub.Clients.All.OnNotifyRemoteRenameInstrumentEventArgs(args);
                    break;
                case nameof(NotifyUserRoleChangeEventArgs):
                    notificationHub.Clients.All.OnNotifyUserRoleChangeEventArgs(args);
                    break;
                case nameof(NotifyUpgradeProgressEventArgs):
                    notificationHub.Clients.All.OnNotifyUpgradeProgressEventArgs(args);
                    break;
                case nameof(NotifyServerForceDisconnectArgs):
                    // The client method name here drops the Args suffix used by most other cases.
                    notificationHub.Clients.All.OnNotifyServerForceDisconnect(args);
                    break;
                case nameof(NotifyNaaAuthorizedArgs):
                    notificationHub.Clients.All.OnNotifyNaaAuthorizedArgs(args);
                    break;
                case nameof(NotifyNaaAuthorizationArgs):
                    notificationHub.Clients.All.OnNotifyNaaAuthorizationArgs(args);
                    break;
                // A new notification needs three matching pieces: a subscription in Initialize, a
                // handler that enqueues an args object, and a case here. Without the case, its
                // items are queued and then dropped.
                case nameof(NotifyAdminUserLinkEventArgs):
                    notificationHub.Clients.All.OnNotifyAdminUserLinkEventArgs(args);
                    break;
            }
        }
    }
}
