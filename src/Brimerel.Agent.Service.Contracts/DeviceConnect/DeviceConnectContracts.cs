using System;
using Brimerel.Adapt.BaseModel;
using Brimerel.Agent.Service.Contracts.Models;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Gw;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Model.UserDetails;

namespace Brimerel.Agent.Service.Contracts.DeviceConnect
{
    // Remote commands received over the DeviceConnect channel.
    public interface IRemoteCommandEventListener
    {
        /// <summary>
        /// Raised with a null principalId when the command carried none.
        /// </summary>
        event EventHandler<DisconnectInstrumentEventArgs> OnDisconnectInstrumentEventReceived;
        /// <summary>
        /// Raised only with a non-empty, trimmed name.
        /// </summary>
        event EventHandler<RenameInstrumentEventArgs> OnRenameInstrumentEventReceived;
        /// <summary>
        /// Raised only for commands that carry a PrincipalId.
        /// </summary>
        event EventHandler<LinkUserEventArgs> OnRegisterAdminLinkUserEventReceived;

        // Re-creates the command subscription for the device; disconnected=true stops handling remote commands.
        void RenewClientAndControlRemoteCommands(string deviceId, bool disconnected = false);
    }

    // Device initialisation through the device SDK (certificate and keys for a new device id).
    public interface IRegisterInstrumentManagerInternal
    {
        InitializeInstrumentData InitializeInstrument(string msSerialNumber);
    }

    // Cloud calls of registration that differ per platform (keyed by the instrument platform).
    public interface IRegisterInstrumentManagerWebInternal
    {
        BaseResult<NullResult> UnregisterInstrument(UnregisterInstrumentRequestSM data);
        BaseResult<UpdateInstNameWithDeviceIdSM> RenameDevice(UpdateInstNameWithDeviceIdSM instInfo);
    }

    // Cloud calls of user linking that differ per platform (keyed by the instrument platform).
    public interface ILinkUserManagerWebInternal
    {
        BaseResult<UserRegistrationResultSM> LinkUser(UserRegistrationRequestSM data);
        BaseResult<UnlinkUserResult> UnLinkUser(UnlinkUserRequestSM data);
        BaseResult<AgentModifyUserRoleResponse> ModifyUserRole(AgentModifyUserRoleRequest data);
    }

    // Starts the DeviceConnect (MQTT) client for an environment; deviceId is null before registration.
    public interface IDeviceConnectBootStrap
    {
        void Initialize(string environment, string clientType, string rootFolder, string deviceId);
    }

    public class DisconnectInstrumentEventArgs : EventArgs
    {
        // principal id of the cloud user who disconnected the instrument
        public string principalId { get; set; }
    }

    public class RenameInstResponse
    {
        /// <summary>
        /// Trimmed and non-empty when set by RemoteCommandEventListener.
        /// </summary>
        public string instNewName { get; set; }
    }

    public class RenameInstrumentEventArgs : EventArgs
    {
        public RenameInstResponse RenameInstResponse { get; set; }
    }

    public class LinkUserResponse
    {
        /// <summary>
        /// Falls back to the UserName argument when FriendlyName is empty or whitespace, so it can
        /// still be null.
        /// </summary>
        public string FriendlyName { get; set; }
        /// <summary>
        /// Never null when raised by RemoteCommandEventListener, which drops commands without it.
        /// </summary>
        public string LinkedUserPrincipalId { get; set; }
        // true when the link came from the subscription (command issued while the agent was offline)
        public bool CommandInvokedFromSubscribe { get; set; }
    }

    public class LinkUserEventArgs : EventArgs
    {
        public LinkUserResponse LinkUserResponse { get; set; }
    }
}
