/*
 * Stand-in for Windows' network status API (Windows.Networking.Connectivity). The internet profile
 * exists while an interface other than loopback is up; its level is InternetAccess when such an
 * interface has a gateway, else LocalAccess. NetworkStatusChanged is raised on .NET's address and
 * availability changes.
 */
using System.Linq;
using System.Net.NetworkInformation;

namespace Windows.Networking.Connectivity
{
    public enum NetworkConnectivityLevel
    {
        LocalAccess,
        InternetAccess
    }

    public delegate void NetworkStatusChangedEventHandler(object sender);

    public class ConnectionProfile
    {
        private readonly NetworkConnectivityLevel _level;

        internal ConnectionProfile(NetworkConnectivityLevel level)
        {
            _level = level;
        }

        public NetworkConnectivityLevel GetNetworkConnectivityLevel()
        {
            return _level;
        }
    }

    public static class NetworkInformation
    {
        static NetworkInformation()
        {
            NetworkChange.NetworkAddressChanged += (s, e) => NetworkStatusChanged?.Invoke(null);
            NetworkChange.NetworkAvailabilityChanged += (s, e) => NetworkStatusChanged?.Invoke(null);
        }

        public static event NetworkStatusChangedEventHandler NetworkStatusChanged;

        public static ConnectionProfile GetInternetConnectionProfile()
        {
            var up = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .ToList();
            if (up.Count == 0)
            {
                return null;
            }

            return new ConnectionProfile(up.Any(n => n.GetIPProperties().GatewayAddresses.Count > 0)
                ? NetworkConnectivityLevel.InternetAccess
                : NetworkConnectivityLevel.LocalAccess);
        }
    }
}
