/*
 * Turns remote commands for one device into .NET events. The listener keeps a device id and a
 * disconnected flag under a lock. It hands its own CurrentDeviceId method to a
 * DeviceCommandChannel, so later RenewClientAndControlRemoteCommands calls change the device
 * without creating a new channel. Commands from the channel arrive in OnCommand, which matches the
 * command name without regard to case and raises the rename, disconnect or admin-link event.
 * Unknown commands, commands missing a required argument and channel errors are only logged.
 */
using System;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.DeviceConnect;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Tfc.Device.Sdk;

namespace Brimerel.Agent.DeviceConnect
{
    /// <summary>
    /// Receives the cloud's remote commands for this device over the Device Connect channel and raises them as events:
    /// "Rename" (arg NewName), "Disconnect" (the cloud user's PrincipalId/UserName) and "LinkAdminUser" (the account
    /// linked as admin after a registration). It listens only on the device it was subscribed to (at start, registration
    /// or reconnect).
    /// </summary>
    public class RemoteCommandEventListener : IRemoteCommandEventListener, IDisposable
    {
        private const string EventSource = "DeviceConnect";
        /// <summary>
        /// Handed to the channel together with the device-id delegate: three seconds.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
        private readonly IProgressNotifier _progressNotifier;
        private readonly DeviceCommandChannel _channel;
        /// <summary>
        /// Guards _deviceId and _disconnected as a pair, so CurrentDeviceId never combines a new id
        /// with an old flag.
        /// </summary>
        private readonly object _sync = new object();
        private string _deviceId;
        private bool _disconnected;

        public RemoteCommandEventListener(IProgressNotifier progressNotifier)
        {
            _progressNotifier = progressNotifier;
            // Passes the method rather than a value, so the channel can ask for the current device
            // each time it needs one.
            _channel = new DeviceCommandChannel(CurrentDeviceId, PollInterval);
            _channel.CommandReceived += OnCommand;
            // A channel error only produces a log line; the device id and the flag are left as
            // they are.
            _channel.Error += ex => _progressNotifier.RaiseNotifyLogOnly(EventSource, "Reading remote commands failed: " + ex.Message);
        }

        public event EventHandler<DisconnectInstrumentEventArgs> OnDisconnectInstrumentEventReceived;
        public event EventHandler<RenameInstrumentEventArgs> OnRenameInstrumentEventReceived;
        public event EventHandler<LinkUserEventArgs> OnRegisterAdminLinkUserEventReceived;

        /// <summary>
        /// The id and the flag are replaced together. A null id with disconnected=false is allowed,
        /// and the log then reads "device of the registration".
        /// </summary>
        public void RenewClientAndControlRemoteCommands(string deviceId, bool disconnected = false)
        {
            lock (_sync)
            {
                _deviceId = deviceId;
                _disconnected = disconnected;
            }

            _progressNotifier.RaiseNotifyLogOnly(EventSource, disconnected
                ? "Remote commands stopped"
                : "Remote commands subscribed for device " + (deviceId ?? "of the registration"));
        }

        /// <summary>The device whose commands are read, or null while disconnected / unregistered.</summary>
        public string CurrentDeviceId()
        {
            lock (_sync)
            {
                // The flag wins over a stored id. DeviceConnectClientProvider sets it when there
                // is no registered device, so null is returned even if an old id is still held.
                if (_disconnected)
                {
                    return null;
                }

                return _deviceId;
            }
        }

        private void OnCommand(DeviceCommand command)
        {
            // Gives null for an argument the command does not carry, which the checks below rely
            // on.
            string Arg(string name) => command.Args.TryGetValue(name, out var value) ? value : null;

            _progressNotifier.RaiseNotifyLogOnly(EventSource, $"Remote command '{command.Command}' received for device {command.DeviceId}");
            // A null command name becomes an empty string and falls to the default branch.
            // Lower-casing lets "Rename", "RENAME" and "rename" all match.
            switch ((command.Command ?? string.Empty).ToLowerInvariant())
            {
                case "rename":
                    // NewName is tried first and instNewName second. A blank value stops here.
                    // Otherwise the name is trimmed, so "  Lab 3 " is raised as "Lab 3".
                    var newName = Arg("NewName") ?? Arg("instNewName");
                    if (string.IsNullOrWhiteSpace(newName))
                    {
                        _progressNotifier.RaiseNotifyLogOnly(EventSource, "Rename command without NewName ignored");
                        return;
                    }

                    // With no subscriber the null-conditional call raises nothing, and the command
                    // is lost apart from the log line above.
                    OnRenameInstrumentEventReceived?.Invoke(this, new RenameInstrumentEventArgs { RenameInstResponse = new RenameInstResponse { instNewName = newName.Trim() } });
                    break;
                case "disconnect":
                    // Raised even when PrincipalId is missing; principalId is then null.
                    OnDisconnectInstrumentEventReceived?.Invoke(this, new DisconnectInstrumentEventArgs { principalId = Arg("PrincipalId") });
                    break;
                case "linkadminuser":
                    // An admin link needs PrincipalId. Without it, no event is raised.
                    if (Arg("PrincipalId") == null)
                    {
                        _progressNotifier.RaiseNotifyLogOnly(EventSource, "LinkAdminUser command without a known account ignored");
                        return;
                    }

                    OnRegisterAdminLinkUserEventReceived?.Invoke(this, new LinkUserEventArgs
                    {
                        LinkUserResponse = new LinkUserResponse
                        {
                            FriendlyName = string.IsNullOrWhiteSpace(Arg("FriendlyName")) ? Arg("UserName") : Arg("FriendlyName"),
                            LinkedUserPrincipalId = Arg("PrincipalId"),
                            CommandInvokedFromSubscribe = true
                        }
                    });
                    break;
                default:
                    _progressNotifier.RaiseNotifyLogOnly(EventSource, $"Remote command '{command.Command}' is not handled by this agent");
                    break;
            }
        }

        public void Dispose()
        {
            // Disposes only the channel. Event subscribers and the stored device id remain.
            _channel.Dispose();
        }
    }
}
