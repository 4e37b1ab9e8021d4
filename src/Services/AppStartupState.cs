namespace MobApp.Services;

/// <summary>
/// Process-wide start-up flags: whether the cold start has finished, the short grace period after
/// a start or resume while the network comes up, and the screens under which the global
/// no-internet popup is held back (payment redirect, player).
/// </summary>
public static class AppStartupState
{
    private static readonly TimeSpan NetworkGracePeriod = TimeSpan.FromSeconds(3);

    private static volatile bool _isAppReady;
    private static volatile bool _paymentInProgress;
    private static volatile bool _playerPageActive;
    private static long _graceStartedUtcTicks = DateTime.UtcNow.Ticks;

    public static bool IsAppReady => _isAppReady;

    /// <summary>True until the first page after the loading page has been chosen.</summary>
    public static bool IsColdStart => !_isAppReady;

    public static bool IsWithinNetworkGracePeriod =>
        DateTime.UtcNow - new DateTime(Interlocked.Read(ref _graceStartedUtcTicks), DateTimeKind.Utc) < NetworkGracePeriod;

    public static bool SuppressGlobalNoInternetPopup => _paymentInProgress || _playerPageActive;

    public static void MarkAppReady() => _isAppReady = true;

    /// <summary>Starts a new grace period: the network comes back together with the activity.</summary>
    public static void MarkResumed() => Interlocked.Exchange(ref _graceStartedUtcTicks, DateTime.UtcNow.Ticks);

    public static void SetPaymentInProgress(bool inProgress) => _paymentInProgress = inProgress;

    public static void SetPlayerPageActive(bool active) => _playerPageActive = active;
}
