/*
 * Payload classes for notifications to the SignalR clients, each a bag of properties with no
 * behaviour. Several have no members and act as bare signals, where the type alone is the message.
 * A few take their main value through a constructor and have no parameterless constructor.
 */
using System.Collections.Generic;
using Brimerel.Agent.Service.Model.General;

namespace Brimerel.Agent.Service.Model.Util
{
    // Payloads that NotificationMediator pushes to the SignalR clients. It picks the client method by the
    // class name, so the names must stay as they are.

    public class NotifyUploadProgressEventArgs
    {
        public UploadProgressItem UploadProgressItem { get; set; }
    }

    public class NotifyRemoteLinkUserEventArgs
    {
        public string UserName { get; set; }

        public bool CommandInvokedFromSubscribe { get; set; }
    }

    public class NotifyServiceBundleStatusEventArgs
    {
        public string ServiceBundleStatus { get; set; }

        public string Type { get; set; }

        public string ServiceBundleName { get; set; }

        public string ServiceBundleFullPath { get; set; }

        public string Error { get; set; }

        public List<string> Warnings { get; set; }

        public FileUploadProgressData FileUploadProgressData { get; set; }

        public bool IsUploaded { get; set; }

        public string HistoryDate { get; set; }
    }

    /// <summary>
    /// No members: receiving this type is the whole signal. The same holds for the other empty
    /// classes here.
    /// </summary>
    public class NotifyShowRestartUploadButtonEventArgs
    {
    }

    public class NotifyUnlinkUserEventArgs
    {
    }

    public class NotifyRemoteUnlinkUserEventArgs
    {
        public bool IsActive { get; set; }
    }

    public class NotifyNewVersionEventArgs
    {
        /// <summary>
        /// There is no parameterless constructor, so the ServiceInfo has to be supplied when the
        /// object is created; the public setter still allows replacing it.
        /// </summary>
        public NotifyNewVersionEventArgs(ServiceInfo serviceInfo)
        {
            ServiceInfo = serviceInfo;
        }

        public ServiceInfo ServiceInfo { get; set; }
    }

    public class NotifyInstConfigChangedArgs
    {
        public NotifyInstConfigChangedArgs(List<LocalInstrumentConfiguration> instConfig)
        {
            InstConfig = instConfig;
        }

        public List<LocalInstrumentConfiguration> InstConfig { get; set; }
    }

    public class NotifyUpgradeProgressEventArgs
    {
        public NotifyUpgradeProgressEventArgs(AgentUpgradeStatus status)
        {
            Status = status;
        }

        public AgentUpgradeStatus Status { get; set; }
    }

    public class NotifyUnRegisterArgs
    {
    }

    public class NotifyConnectionStatusEventArgs
    {
        public ConnectionType ConnectionType { get; set; }

        public ConnectionStatus ConnectionStatus { get; set; }
    }

    /// <summary>
    /// The generic progress payload: one NotifyItem (message, source, optional exception) plus the
    /// colour it is shown with.
    /// </summary>
    public class NotifyEventArgs
    {
        public NotifyItem NotifyItem { get; set; }

        public ProgressNotifyColor Color { get; set; }
    }

    public class NotifyAcquisitionStatusEventArgs
    {
        public IsAcquisitionServiceConnected Status { get; set; }
    }

    public class NotifyUserRoleChangeEventArgs
    {
        public string UserName { get; set; }

        public string NewRole { get; set; }

        public string OldRole { get; set; }
    }

    public class NotifyRenameInstrumentEventArgs
    {
        public string InstrumentName { get; set; }
    }

    public class NotifyServerForceDisconnectArgs
    {
    }

    public class NotifyNaaAuthorizedArgs
    {
        public string UserEmailId { get; set; }

        /// <summary>
        /// firstName, lastName and authorizationUrl are in lower camel case, unlike the other
        /// members. Renaming them changes the member names these payloads expose.
        /// </summary>
        public string firstName { get; set; }

        public string lastName { get; set; }
    }

    public class NotifyNaaAuthorizationArgs
    {
        public string authorizationUrl { get; set; }
    }

    public class NotifyAdminUserLinkEventArgs
    {
        public string UserName { get; set; }

        public bool CommandInvokedFromSubscribe { get; set; }

        public string ErrorMessage { get; set; }
    }
}
