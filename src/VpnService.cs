/*
 * Reports whether the active network routes through a VPN. Returns false when the manager, network
 * or capabilities cannot be read.
 */
using Android.Content;
using Android.Net;

namespace MobApp
{
    public static class VpnService
    {
        public static bool IsVpnActive()
        {
            var connectivityManager = (ConnectivityManager?)Microsoft.Maui.ApplicationModel.Platform.AppContext.GetSystemService(Context.ConnectivityService);
            var network = connectivityManager?.ActiveNetwork;
            var capabilities = connectivityManager?.GetNetworkCapabilities(network);
            if (capabilities is null)
                return false;

            return capabilities.HasTransport(TransportType.Vpn);
        }
    }
}
