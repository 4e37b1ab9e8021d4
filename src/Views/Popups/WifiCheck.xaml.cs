using CommunityToolkit.Maui.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Graphics;
using SkiaSharp;
using SkiaSharp.Extended;
using MobApp.Services;

namespace MobApp.Views.Popups;

public partial class WifiCheck : Popup
{
    public WifiCheck()
    {
        InitializeComponent();

        CanBeDismissedByTappingOutsideOfPopup = true;
    }

    private async void OnCloseClicked(object? sender, EventArgs e)
    {
        await CloseAndMaybeRetryAsync(isRetry: true);
    }

    /// <summary>
    /// بستن پاپ‌آپ؛ اگر شبکه واقعاً در دسترس باشد حالت افلاین جلسه برداشته می‌شود.
    /// </summary>
    private async Task CloseAndMaybeRetryAsync(bool isRetry)
    {
        // همیشه شبکهٔ واقعی را چک کن؛ اگر به‌خاطر حالت افلاین دستی بوده، فقط همین‌جا برگرد به حالت آنلاین.
        var preCheck = Connectivity.Current.NetworkAccess;
        // Read the real network state before closing, so the decision does not depend on anything
        // the close triggers.
        var online = ConnectivityStateService.IsNetworkOnline(preCheck);

        // بستن مطمئن
        try { await CloseAsync(); } catch { /* ignore */ }

        // The offline session is cleared only when the network is really reachable. Otherwise the
        // popup just closes and the session stays offline.
        if (online)
        {
            App.Services?.GetService<ConnectivityStateService>()?.SetOfflineSession(false);
            NetworkEvents.AbandonNoInternetPopupAttempt();
            return;
        }

        _ = isRetry;
    }
}
