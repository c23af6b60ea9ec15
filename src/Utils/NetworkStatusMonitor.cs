/*
 * Keeps a NetworkAvailable flag that is true only while the current internet connection profile
 * reports full internet access. The flag is set once at construction and then refreshed by a
 * handler on the platform's NetworkStatusChanged event.
 */
using Evritra.VantageService.Utilities;
using Windows.Networking.Connectivity;


namespace GenericTelemetryAddin.Utils
{
    public class NetworkStatusMonitor : INetworkStatusMonitor
    {
        public NetworkStatusMonitor()
        {
            StartMonitorNetwork();
        }

        public bool NetworkAvailable { get; private set; }

        private void StartMonitorNetwork()
        {
            NetworkAvailable = CheckNetworkAvailable();
            LogUtil.Logger.Info($"Internet Accessible init: {NetworkAvailable}");

            NetworkInformation.NetworkStatusChanged += (s) =>
            {
                NetworkAvailable = CheckNetworkAvailable();
                LogUtil.Logger.Info($"Internet Accessible Changed: {NetworkAvailable}");
            };
        }

        private bool CheckNetworkAvailable()
        {
            var profile = NetworkInformation.GetInternetConnectionProfile();
            // With no internet profile, the null-conditional yields null, which never equals
            // InternetAccess, so the result is false; local-only and constrained levels also give
            // false.
            return profile?.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess;
        }
    }
}
