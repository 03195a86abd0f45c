/*
 * Central publish point for agent status: components call the Raise methods, and each subscriber
 * to the matching event runs synchronously on the caller's thread. The text-message methods
 * (plain, verbose, log-only, error, warning) all end in NotifyEvent with a ProgressNotifyColor.
 * The other methods forward typed payloads such as connection status, upload progress, user
 * linking or service bundle state to their own events. Each Raise method checks for subscribers
 * first, so raising with nobody listening does nothing, and verbose messages are also filtered by
 * flags in ICAgentSettingsInstance.InstSettings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.Service.Util
{
    public class ProgressNotifier  : IProgressNotifier
    {
        /// <summary>
        /// The static initializer creates this shared instance; the setter is private, so outside
        /// code can only read it.
        /// </summary>
        public static ProgressNotifier Instance { get; private set; } = new ProgressNotifier();

        /// <summary>
        /// Single channel for text messages; its (NotifyItem, ProgressNotifyColor) shape matches
        /// AgentConsoleLogger.LogProgressToConsole.
        /// </summary>
        public event Action<NotifyItem, ProgressNotifyColor> NotifyEvent;
        public event Action<ServiceInfo> NotifyNewVersionEvent;
        public event Action<List<LocalInstrumentConfiguration>> NotifyInstConfigChangedEvent;
        public event Action<AgentUpgradeStatus> NotifyUpgradeProgressEvent;
        public event Action<ConnectionType, ConnectionStatus> NotifyConnectionStatusEvent;
        public event Action<IsAcquisitionServiceConnected> NotifyAcquisitionStatusEvent;
        public event Action<UploadProgressItem> NotifyUploadProgressEvent;
        public event Action<LinkAdminUserEvent> NotifyAdminLinkUserOnRegister;
        public event Action<LinkUserRemoteEvent> NotifyLinkUserEvent;
        /// <summary>
        /// Arguments arrive by position in the order used by RaiseNotifyServiceBundleStatus, so
        /// subscribers must read them in that same order.
        /// </summary>
        public event Action<ServiceBundleState, ShareWithServiceType, string, string, string, List<string>, FileUploadProgressData, bool, string> NotifyServiceBundleStatus;
        public event Action<bool> NotifyUnlinkUserEvent;
        public event Action<string, string, string> NotifyModifyUserRoleEvent;
        public event Action NotifyShowRestartUploadButtonEvent;
        public event Action NotifyUnlinkUser;
        public event Action NotifyUnRegister;
        public event Action<string> NotifyRemoteRenameInstrumentEvent;
        public event Action NotifyServerForceDisconnectEvent;
        public event Action<string, string, string> NotifyNaaAuthorizedEvent;
        public event Action<string> NotifyNaaAuthorizationEvent;
        public event Action<LinkAdminUserEvent> NotifyAdminLinkUserOnRegisterEvent;
        /// <summary>
        /// The NotifyItem is built only when someone is subscribed; the color defaults to Info and
        /// the exception is optional.
        /// </summary>
        public void RaiseNotify(string eventSource, string message, ProgressNotifyColor notifyColor = ProgressNotifyColor.Info, Exception ex = null)
        {
            if (NotifyEvent != null)
            {
                var notifyItem = new NotifyItem() { Message = message, EventSource = eventSource, Exception = ex };
                NotifyEvent(notifyItem, notifyColor);
            }
        }

        public void RaiseNotifyVerbose(string eventSource, string message)
        {
            if (NotifyEvent != null)
            {
                var instSettings = ICAgentSettingsInstance.InstSettings;
                // Without instrument settings no verbose flag can be read, so the message is
                // dropped.
                if (instSettings == null)
                {
                    return;
                }

                // Only these four exact source names can pass, each gated by its own settings
                // flag; any other source, including other names that start with Verbose, is
                // silently dropped.
                bool enableMessage =
                    (eventSource == "VerboseAcquisition" && instSettings.VerboseAcquisition) ||
                    (eventSource == "VerboseSendData" && instSettings.VerboseSendData) ||
                    (eventSource == "VerboseRealtimeChro" && instSettings.VerboseRealtimeChro) ||
                    (eventSource == "VerboseRunTimeEstimate" && instSettings.VerboseRunTimeEstimate);

                if (enableMessage)
                {
                    // Replace with null removes every occurrence of Verbose, so "VerboseSendData"
                    // is published as "SendData".
                    eventSource = eventSource.Replace("Verbose", null);

                    var notifyItem = new NotifyItem() { Message = message, EventSource = eventSource };
                    NotifyEvent(notifyItem, ProgressNotifyColor.Verbose);
                }
            }
        }
        public void RaiseNotifyLogOnly(string eventSource, string message)
        {
            // A null source falls back to Agent, and the LogOnly color travels through the same
            // NotifyEvent as every other text message.
            RaiseNotify(eventSource ?? "Agent", message, ProgressNotifyColor.LogOnly);
        }


        /// <summary>
        /// CallerMemberName lets the compiler fill caller with the calling method's name when that
        /// argument is left out.
        /// </summary>
        public void RaiseNotifyError(string eventSource, Exception ex, string msg = null, [CallerMemberName] string caller = null)
        {
            if (NotifyEvent != null)
            {
                if (msg == null)
                {
                    // When no message is given, the caller's method name becomes the message.
                    msg = caller;
                }

                if (ex != null)
                {
                    string errorMsg = string.Empty;

                    // Text from "Error Details:" onward is cut off, so "Timeout. Error Details:
                    // ..." becomes "Timeout. "; a message that starts with that marker leaves
                    // nothing to add.
                    var errorDetailsIndex = ex.Message.IndexOf("Error Details:");
                    errorMsg = errorDetailsIndex != -1
                        ? ex.Message.Remove(errorDetailsIndex)
                        : ex.Message;

                    if (!string.IsNullOrEmpty(errorMsg))
                    {
                        // For example, msg "Upload" and errorMsg "Timeout. " give
                        // "Upload,error:'Timeout. '".
                        msg = msg + ",error:'" + errorMsg + "'";
                    }
                }

                // The full exception is still attached, so a subscriber can show the details that
                // were cut from the message.
                var notifyItem = new NotifyItem() { Message = msg, EventSource = eventSource, Exception = ex };
                NotifyEvent(notifyItem, ProgressNotifyColor.Error);
            }
        }

        public void RaiseNotifyWarning(string eventSource, string message)
        {
            if (NotifyEvent != null)
            {
                var notifyItem = new NotifyItem() { Message = message, EventSource = eventSource };
                NotifyEvent(notifyItem, ProgressNotifyColor.Warning);
            }
        }

        public void RaiseNotifyConnectionStatusEvent(ConnectionType connectionType, bool connected)
        {
            // Maps the flag to Connected or Disconnected; any other ConnectionStatus value can
            // only come through the other overload.
            RaiseNotifyConnectionStatusEvent(connectionType, connected ? ConnectionStatus.Connected : ConnectionStatus.Disconnected);
        }

        public void RaiseNotifyConnectionStatusEvent(ConnectionType connectionType, ConnectionStatus status)
        {
            if (NotifyConnectionStatusEvent != null)
            {
                NotifyConnectionStatusEvent(connectionType, status);
            }
        }

        public void RaiseNotifyAcquisitionStatusEvent(IsAcquisitionServiceConnected status)
        {
            if (NotifyAcquisitionStatusEvent != null)
            {
                NotifyAcquisitionStatusEvent(status);
            }
        }
        public void RaiseNotifyUploadProgress(UploadProgressItem progress)
        {
            if (NotifyUploadProgressEvent != null)
            {
                NotifyUploadProgressEvent(progress);
            }
        }

        public void RaiseNotifyAdminLinkUserOnRegister(LinkAdminUserEvent linkAdminUserEvent)
        {
            if (NotifyAdminLinkUserOnRegister != null)
            {
                NotifyAdminLinkUserOnRegister(linkAdminUserEvent);
            }
        }

        public void RaiseNotifyLinkUser(LinkUserRemoteEvent linkUserRemoteEvent)
        {
            if (NotifyLinkUserEvent != null)
            {
                NotifyLinkUserEvent(linkUserRemoteEvent);
            }
        }
        public void RaiseNotifyUnlinkUser(bool isActive)
        {
            if (NotifyUnlinkUserEvent != null)
            {
                NotifyUnlinkUserEvent(isActive);
            }
        }


        public void RaiseNotifyNewVersion(ServiceInfo serviceInfo)
        {
            if (NotifyNewVersionEvent != null)
            {
                NotifyNewVersionEvent(serviceInfo);
            }
        }

        /// <summary>
        /// The list reference is handed to subscribers without copying, so later changes by the
        /// caller are visible to them.
        /// </summary>
        public void RaiseNotifyInstConfigChangedEvent(List<LocalInstrumentConfiguration> instConfig)
        {
            if (NotifyInstConfigChangedEvent != null)
            {
                NotifyInstConfigChangedEvent(instConfig);
            }
        }

        public void RaiseNotifyUpgradeProgressEvent(AgentUpgradeStatus agentUpgradeStatus)
        {
            if (NotifyUpgradeProgressEvent != null)
            {
                NotifyUpgradeProgressEvent(agentUpgradeStatus);
            }
        }

        public void RaiseNotifyShowRestartUploadButtonEvent()
        {
            if (NotifyShowRestartUploadButtonEvent != null)
            {
                NotifyShowRestartUploadButtonEvent();
            }
        }

        /// <summary>
        /// Raises the parameterless NotifyUnlinkUser, which is separate from NotifyUnlinkUserEvent;
        /// RaiseNotifyUnlinkUser raises that one with an isActive flag.
        /// </summary>
        public void RaiseNotifyCloudUnlinkUser()
        {
            NotifyUnlinkUser?.Invoke();
        }

        public void RaiseNotifyCloudUnRegister()
        {
            NotifyUnRegister?.Invoke();
        }

        public void RaiseNotifyRemoteRenameInstrument(string instrumentName)
        {
            if (NotifyRemoteRenameInstrumentEvent != null)
            {
                NotifyRemoteRenameInstrumentEvent(instrumentName);
            }
        }

        public void RaiseNotifyModifyUserRole(string userName, string oldRole, string newRole)
        {
            if (NotifyModifyUserRoleEvent != null)
            {
                // Subscribers receive userName, oldRole and newRole in this order.
                NotifyModifyUserRoleEvent(userName, oldRole, newRole);
            }
        }

        public void RaiseNotifyServiceBundleStatus(ServiceBundleState serviceBundleStatus, ShareWithServiceType type, 
            string serviceBundleName, string serviceBundleFullPath, string error,
            List<string> warnings, FileUploadProgressData fileUploadProgressData, bool isUploaded, string historyDateString)
        {
            if (NotifyServiceBundleStatus != null)
            {
                NotifyServiceBundleStatus(serviceBundleStatus, type, serviceBundleName, serviceBundleFullPath, error, warnings, fileUploadProgressData, isUploaded, historyDateString);
            }
        }

        
        /// <summary>
        /// This function is to notify 
        /// server disconnect ICS portal
        /// </summary>
        public void RaiseNotifyServerForceDisconnect()
        {
            // With no subscribers the null-conditional invoke does nothing.
            NotifyServerForceDisconnectEvent?.Invoke();
        }

        public void RaiseNotifyNaaAuthorizedEvent(string userEmailId, string firstName, string lastName)
        {
            // Forwards the authorized user's email id, first name and last name in that order.
            NotifyNaaAuthorizedEvent?.Invoke(userEmailId, firstName, lastName);
        }
        
        public void RaiseNotifyNaaAuthorizationEvent(string url)
        {
            NotifyNaaAuthorizationEvent?.Invoke(url);
        }
    }
}
