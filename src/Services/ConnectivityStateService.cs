using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Networking;

namespace MobApp.Services;

/// <summary>
/// Whether the app works offline. IsOffline is true when the OS reports no network, or when the
/// session has been put offline (a start without the server, or a transport failure) and not yet
/// cleared by a successful call or a retry.
/// </summary>
public class ConnectivityStateService : INotifyPropertyChanged
{
    private bool _networkOffline;
    private bool _offlineSession;
    private bool _isOffline;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsOffline
    {
        get => _isOffline;
        private set
        {
            if (_isOffline == value)
                return;

            _isOffline = value;
            OnPropertyChanged();
        }
    }

    /// <summary>Takes the OS network state once at start-up, before any change event.</summary>
    public void ApplyColdStartNetworkSnapshot()
    {
        _networkOffline = IsLocalTransportUnavailable();
        Recompute();
    }

    public void HandleAppResume()
    {
        UpdateFromNetworkAccess(Connectivity.Current.NetworkAccess);
    }

    public void UpdateFromNetworkAccess(NetworkAccess access)
    {
        var wasNetworkOffline = _networkOffline;

        if (IsNetworkOnline(access))
            _networkOffline = false;
        else if (IsConfirmedNoNetwork(access) || !HasActiveNetworkInterface())
            _networkOffline = true;

        // The network really came back: the offline session gives way, and the next failed call
        // puts it back.
        if (wasNetworkOffline && !_networkOffline)
            _offlineSession = false;

        Recompute();
    }

    public void SetOfflineSession(bool offline)
    {
        _offlineSession = offline;
        Recompute();
    }

    public void EnterOfflineFromTransportFailure()
    {
        SetOfflineSession(true);
    }

    public static bool IsNetworkOnline(NetworkAccess access) => access == NetworkAccess.Internet;

    public static bool IsConfirmedNoNetwork(NetworkAccess access) => access == NetworkAccess.None;

    public static bool HasActiveNetworkInterface()
    {
        var connectivity = Connectivity.Current;
        return connectivity.ConnectionProfiles.Any(p => p != ConnectionProfile.Unknown)
            || connectivity.NetworkAccess is NetworkAccess.Internet or NetworkAccess.ConstrainedInternet or NetworkAccess.Local;
    }

    /// <summary>The device has no network at all, so no request can leave it.</summary>
    public static bool IsLocalTransportUnavailable() =>
        IsConfirmedNoNetwork(Connectivity.Current.NetworkAccess) || !HasActiveNetworkInterface();

    public static bool OsDoesNotClaimInternet() => !IsNetworkOnline(Connectivity.Current.NetworkAccess);

    /// <summary>
    /// True when messages should speak of a missing connection rather than a server failure.
    /// </summary>
    public static bool IsEffectivelyOfflineForUserMessaging()
    {
        if (IsLocalTransportUnavailable() || OsDoesNotClaimInternet())
            return true;

        return App.Services?.GetService<ConnectivityStateService>()?.IsOffline == true;
    }

    private void Recompute()
    {
        IsOffline = _networkOffline || _offlineSession;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        var args = new PropertyChangedEventArgs(propertyName);
        if (MainThread.IsMainThread)
            PropertyChanged?.Invoke(this, args);
        else
            MainThread.BeginInvokeOnMainThread(() => PropertyChanged?.Invoke(this, args));
    }
}
