/*
 * Tracks whether a usable network connection exists and tells subscribers when that answer
 * changes. InitializeNetworkHandler takes an initial reading and subscribes to the private
 * AvailabilityChanged event, whose add accessor hooks the system NetworkChange events when the
 * first handler arrives. Each system address or availability event re-probes the interfaces under
 * a lock and invokes Handler only when the result differs from the stored flag. IsNetworkAvailable
 * returns that stored flag without probing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using Brimerel.Agent.Service.Util;

namespace Brimerel.Agent.Service.NetworkStatus
{
    [ExcludeFromCodeCoverage]
    public static class DetectNetworkStatusChange
    {
        internal const string NetworkStatusUpdater = "NetworkStatus";
        /// <summary>
        /// Cached result of the last probe; written during initialization, by
        /// SignalAvailabilityChange and by NetworkStausChanged, and read without locking.
        /// </summary>
        private static bool _isNetworkAvailable;
        private static readonly object SignalLock = new object();

        /// <summary>
        /// Public delegate field behind the event; code can also add handlers to it directly, as
        /// NetworkStatusChangedLogic does, which bypasses the accessor and so never hooks the
        /// system events by itself.
        /// </summary>
        public static NetworkStatusChangedHandler Handler;

        //
        // Returns true if any network connection seems to be available
        //
        public static bool IsNetworkAvailable()
        {
            return _isNetworkAvailable;
        }

        //
        // Generic handler for network status
        //
        private static event NetworkStatusChangedHandler AvailabilityChanged
        {
            // Synchronized on a static accessor locks on the type, so two concurrent adds cannot
            // both see Handler as null and hook the system events twice.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                if (Handler == null)
                {
                    NetworkChange.NetworkAvailabilityChanged += DoNetworkAvailabilityChanged;
                    NetworkChange.NetworkAddressChanged += DoNetworkAddressChanged;
                }

                Handler += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                Handler -= value;
                if (Handler == null)
                {
                    NetworkChange.NetworkAvailabilityChanged -= DoNetworkAvailabilityChanged;
                    NetworkChange.NetworkAddressChanged -= DoNetworkAddressChanged;
                }
            }
        }

        //
        // Initialize flag and sets up network handler
        //
        public static void InitializeNetworkHandler()
        {
            try
            {
                // Read before subscribing, so IsNetworkAvailable has a value even if no change
                // event ever arrives.
                _isNetworkAvailable = IsNetworkConnected();

                AvailabilityChanged += NetworkStausChanged;
            }
            catch (Exception e)
            {
                ProgressNotifier.Instance.RaiseNotifyError(NetworkStatusUpdater, e, "Error while initialize change in network status", nameof(InitializeNetworkHandler));
            }
        }

        //
        // Network status change handler. Sets network availability flag
        //
        private static void NetworkStausChanged(object sender, NetworkStatusChangedArgs e)
        {
            // Invoked through Handler after SignalAvailabilityChange has already stored the new
            // value, so this probes the interfaces a second time.
            _isNetworkAvailable = IsNetworkConnected();
        }

        //
        // Makes extra sure we really do have network connectivity
        //
        private static bool IsNetworkConnected()
        {
            try
            {
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        // An interface counts only if it is up, is neither tunnel nor loopback,
                        // and has IPv4 bytes both received and sent; for example, an up adapter
                        // with 500 bytes received and 0 sent is not enough.
                        if (ni.OperationalStatus == OperationalStatus.Up)
                        {
                            // These cause network not connected on netMotion
                            if (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel ||
                                ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                                continue;

                            var stats = ni.GetIPv4Statistics();

                            if (stats.BytesReceived > 0 && stats.BytesSent > 0)
                                return true;
                        }
                    }
                }

                return false;
            }
            catch (Exception e)
            {
                // A probe failure is reported and treated as no network.
                ProgressNotifier.Instance.RaiseNotifyError(NetworkStatusUpdater, e, "Error while getting information on network status", nameof(IsNetworkConnected));
                return false;
            }
        }

        private static void DoNetworkAddressChanged(object sender, EventArgs e)
        {
            SignalAvailabilityChange(sender);
        }

        private static void DoNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            SignalAvailabilityChange(sender);
        }

        private static void SignalAvailabilityChange(object sender)
        {
            // System network events can arrive on different threads; the lock makes probe, compare
            // and store one step, and subscribers run while it is held, so a second event waits
            // until they finish.
            lock (SignalLock)
            {
                var isAvailable = IsNetworkConnected();
                if (isAvailable == _isNetworkAvailable)
                    return;

                _isNetworkAvailable = isAvailable;

                Handler?.Invoke(sender, new NetworkStatusChangedArgs(_isNetworkAvailable));
            }
        }
    }
}
