// Stand-in for the Device Connect MQTT channel of the device SDK (Brimerel.Tfc.Device.Sdk): the subscription on
// which the cloud sends remote commands to a device. The real channel is an MQTT connection; this one polls the
// stand-in cloud's remotecommands.json on a timer (commands queued by the stand-in cloud or written there by a user:
// [{"DeviceId": "<id or empty>", "Command": "Rename"|"Disconnect"|"LinkAdminUser", "Args": {"NewName": "...",
// "UserName": "..."}}]) and hands each command for its device to the subscriber, with the account filled in.
using System;
using System.Collections.Generic;
using System.Threading;
using Brimerel.AgentApiClient;

namespace Brimerel.Tfc.Device.Sdk
{
    public class DeviceCommand
    {
        public string Id { get; set; }
        public string DeviceId { get; set; }
        public string Command { get; set; }
        /// <summary>Command arguments; a named account also gets "PrincipalId" and "FriendlyName".</summary>
        public Dictionary<string, string> Args { get; set; }
    }

    public sealed class DeviceCommandChannel : IDisposable
    {
        private readonly Func<string> _deviceId;
        private readonly Timer _timer;
        private int _polling;

        /// <param name="deviceId">The device whose subscription is read (null: not subscribed).</param>
        public DeviceCommandChannel(Func<string> deviceId, TimeSpan interval)
        {
            _deviceId = deviceId;
            _timer = new Timer(_ => Poll(), null, interval, interval);
        }

        public event Action<DeviceCommand> CommandReceived;

        public event Action<Exception> Error;

        /// <summary>Reads the pending commands now (the timer also does it).</summary>
        public void Poll()
        {
            if (Interlocked.Exchange(ref _polling, 1) == 1)
            {
                return;
            }

            try
            {
                var deviceId = _deviceId();
                if (string.IsNullOrEmpty(deviceId))
                {
                    return;
                }

                foreach (var item in StandInCloud.TakeRemoteCommands(deviceId))
                {
                    var args = new Dictionary<string, string>(item.Args ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
                    string name;
                    var account = StandInCloud.FindAccount(args.TryGetValue("PrincipalId", out name) ? name : args.TryGetValue("UserName", out name) ? name : null);
                    if (account != null)
                    {
                        args["UserName"] = account.UserName;
                        args["PrincipalId"] = account.PrincipalId;
                        args["FriendlyName"] = $"{account.FirstName} {account.LastName}".Trim();
                    }

                    CommandReceived?.Invoke(new DeviceCommand { Id = item.Id, DeviceId = deviceId, Command = item.Command, Args = args });
                }
            }
            catch (Exception ex)
            {
                Error?.Invoke(ex);
            }
            finally
            {
                Interlocked.Exchange(ref _polling, 0);
            }
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
