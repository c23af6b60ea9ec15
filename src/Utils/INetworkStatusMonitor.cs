/*
 * Exposes whether the network is available as a single read-only flag.
 */
using System.Net.NetworkInformation;

namespace GenericTelemetryAddin.Utils
{
    public interface INetworkStatusMonitor
    {
        bool NetworkAvailable {get;}

    }
}
