// Stand-in for Mono.Android's Android.Net and Android.Provider types used by the app.
using Android.App;
using Android.Content;

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        private readonly string _text;

        private Uri(string text)
        {
            _text = text;
            var colon = text.IndexOf(':');
            if (colon <= 0)
                return;
            Scheme = text[..colon];
            var rest = text[(colon + 1)..];
            if (!rest.StartsWith("//", StringComparison.Ordinal))
                return;
            var authority = rest[2..];
            var end = authority.IndexOfAny(['/', '?', '#']);
            if (end >= 0)
                authority = authority[..end];
            var at = authority.LastIndexOf('@');
            if (at >= 0)
                authority = authority[(at + 1)..];
            var port = authority.LastIndexOf(':');
            if (port >= 0 && !authority.EndsWith(']'))
                authority = authority[..port];
            Host = authority.ToLowerInvariant();
        }

        public string? Scheme { get; }
        public string? Host { get; }

        public static Uri Parse(string uriString) => new(uriString);

        public override string ToString() => _text;
    }

    public sealed class Network : Java.Lang.Object
    {
    }

    public enum TransportType { Cellular = 0, Wifi = 1, Bluetooth = 2, Ethernet = 3, Vpn = 4 }

    public sealed class NetworkCapabilities : Java.Lang.Object
    {
        private readonly TransportType[] _transports;
        internal NetworkCapabilities(params TransportType[] transports) => _transports = transports;
        public bool HasTransport(TransportType transportType) => _transports.Contains(transportType);
    }

    public sealed class ConnectivityManager : Java.Lang.Object
    {
        internal ConnectivityManager() { }

        public Network? ActiveNetwork => DeviceState.NetworkConnected ? new Network() : null;

        public NetworkCapabilities? GetNetworkCapabilities(Network? network)
        {
            if (network is null || !DeviceState.NetworkConnected)
                return null;
            // Any connected network reports Wi-Fi, plus VPN when that is set, whereas Android
            // reports the network's real transports.
            return DeviceState.VpnActive
                ? new NetworkCapabilities(TransportType.Wifi, TransportType.Vpn)
                : new NetworkCapabilities(TransportType.Wifi);
        }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionManageUnknownAppSources = "android.settings.MANAGE_UNKNOWN_APP_SOURCES";

        public static class Secure
        {
            public const string AndroidId = "android_id";

            public static string? GetString(ContentResolver? resolver, string? name)
                => name == AndroidId ? DeviceState.AndroidId : null;
        }
    }
}
