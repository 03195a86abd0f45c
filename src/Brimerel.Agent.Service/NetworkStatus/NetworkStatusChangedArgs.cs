/*
 * Immutable event data carrying the availability value that DetectNetworkStatusChange computed
 * when it signalled a change.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Brimerel.Agent.Service.NetworkStatus
{
    [ExcludeFromCodeCoverage]
    public class NetworkStatusChangedArgs : EventArgs
    {
        public bool IsNetworkAvailable { get; }

        public NetworkStatusChangedArgs(bool isNetworkAvailable)
        {
            IsNetworkAvailable = isNetworkAvailable;
        }
    }
}
