/*
 * Drives the player page's status strip while a product streams through a local caching proxy. It
 * turns proxy progress callbacks into a percent badge, watches both the initial load and the
 * download rate for slowness, and runs a repeating poor-connection badge cycle until conditions
 * recover. Proxy callbacks can arrive off the UI thread, so their visual changes are posted to the
 * main thread, and flags such as _isDisappearing, _downloadProgressUiClosed and
 * _proxyReportedFullyCommitted gate the work on both sides. A single _badgeState decides which
 * badge may appear: a media error blocks the poor-connection badge, and the poor-connection badge
 * hides the saving badge. Proxy errors, the stall watchdog and failed retries all lead to
 * HandleMediaFailureAsync, while completion stops the monitors and finalizes the stored download.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Dispatching;
using Color = Microsoft.Maui.Graphics.Color;
using MediaElementState = CommunityToolkit.Maui.Core.Primitives.MediaElementState;
using MobApp.Services;
using MobApp.Platforms.Android.Services;
using Shared.Products;
using Application = Microsoft.Maui.Controls.Application;
using Microsoft.Maui.ApplicationModel;

namespace MobApp.Views;

public partial class PlayerPage : BannerContentPage
{
    /// <summary>
    /// Builds the progress text on the calling thread, then applies it on the main thread. The
    /// closed and disappearing checks are repeated inside the posted action because either flag can
    /// change between posting and running.
    /// </summary>
    private void UpdateDownloadProgress(long downloaded, long total)
    {
        if (_downloadProgressUiClosed || _isDisappearing)
            return;

        // Raises total to match downloaded so the percent never passes 100. For example, 1,200
        // bytes reported against a total of 1,000 becomes 1,200 of 1,200.
        if (total > 0 && downloaded > total)
            total = downloaded;

        // A total of zero or less means the length is unknown, so the text carries no percent.
        // Otherwise the integer percent is computed as downloaded*100/total; 250,000 of 1,000,000
        // gives 25.
        var progressText = total <= 0
            ? "در حال ذخیره روی حافظه..."
            : $"در حال ذخیره روی حافظه {Math.Clamp(downloaded * 100L / total, 0L, 100L)}٪";

        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // Skips the update while the user is dragging the position slider.
            if (_downloadProgressUiClosed || _isDisappearing || _isUserDragging)
                return;

            var displayAccent = GetEffectiveAccentColor(ResolveDominantColor());
            ApplySavingBadgeColors(displayAccent);
            SavingBadgeLabel.Text = progressText;

            // While the poor-connection or error badge owns the strip, only the text is refreshed.
            // _savingBadgeShown is still set so HidePoorConnectionBadgeAsync can bring the saving
            // badge back afterwards.
            if (_badgeState is PlayerStatusBadgeState.PoorConnection or PlayerStatusBadgeState.MediaError)
            {
                _savingBadgeShown = true;
                return;
            }

            // The first update fades the badge in from 0 over 250 ms. Later updates only reassert
            // the Saving state and visibility, without animating.
            if (!_savingBadgeShown)
            {
                _savingBadgeShown = true;
                SetPlayerStatusBadgeState(PlayerStatusBadgeState.Saving);
                SavingBadge.Opacity = 0;
                SavingBadge.IsVisible = true;
                await SavingBadge.FadeTo(1, 250);
            }
            else
            {
                SetPlayerStatusBadgeState(PlayerStatusBadgeState.Saving);
                SavingBadge.IsVisible = true;
            }
        });
    }

    /// <summary>
    /// Fills the badge with the accent at 18% alpha and draws the text and icon in the full accent.
    /// </summary>
    private void ApplySavingBadgeColors(Color accent)
    {
        var fill = accent.WithAlpha(0.18f);
        SavingBadge.BackgroundColor = fill;
        SavingBadgeLabel.TextColor = accent;
        SavingBadgeIcon.TextColor = accent;
    }

    /// <summary>رنگ‌های نشان اتصال ضعیف</summary>
    private void ApplyPoorConnectionBadgeColors()
    {
        var fill = PoorConnectionAccentColor.WithAlpha(0.18f);
        PoorConnectionBadge.BackgroundColor = fill;
        PoorConnectionBadgeLabel.TextColor = PoorConnectionAccentColor;
        PoorConnectionBadgeIcon.TextColor = PoorConnectionAccentColor;
    }

    /// <summary>
    /// Records this product as purchased in the per-user products cache, including its cover,
    /// register date and dominant color. Returns without writing when the cache service can't be
    /// resolved or there is no positive user id.
    /// </summary>
    private async Task UpsertPlayerProductMetadataAsync()
    {
        var services = Application.Current?.Handler?.MauiContext?.Services;
        var cacheService = services?.GetService<IPurchasedProductsCacheService>();
        if (cacheService == null) return;

        var userId = await _fileStorageService.GetCurrentUserIdAsync();
        if (!userId.HasValue || userId.Value <= 0) return;

        var dto = new ProductsDto
        {
            ProductId = _productId,
            ProductName = _productName,
            ProductImageString = _coverImageUrl ?? string.Empty,
            ProductRegisterDateTime = _productRegisterDateTime,
            DominantColor = DominantColorToHex(_dominantColor),
            IsPurchased = true
        };

        await cacheService.UpsertPurchasedProductAsync(userId.Value, dto);
    }

    /// <summary>
    /// Scales each 0–1 channel to 0–255 and truncates it, dropping alpha. For example, Red 0.5,
    /// Green 0 and Blue 1 give 127, 0 and 255, which format as "#7F00FF".
    /// </summary>
    private static string? DominantColorToHex(Microsoft.Maui.Graphics.Color? color)
    {
        if (color == null) return null;
        byte r = (byte)(color.Red * 255), g = (byte)(color.Green * 255), b = (byte)(color.Blue * 255);
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>
    /// Swaps the position slider for the animated wave, tinted with the current accent. Setting
    /// _initialLoadingActive is what lets the slow monitor and IsCurrentlySlow treat the load as
    /// pending.
    /// </summary>
    private void ShowInitialLoading()
    {
        _initialLoadingActive = true;
        _initialLoadingWaveDrawable.WaveColor = GetEffectiveAccentColor(ResolveDominantColor());
        _initialLoadingWaveDrawable.Phase = 0f;
        PositionSlider.IsVisible = false;
        InitialLoadingWave.Opacity = 1;
        InitialLoadingWave.IsVisible = true;
        StartInitialLoadingWave();
        StartInitialLoadSlowMonitor();
    }

    /// <summary>
    /// Reverses ShowInitialLoading. Opacity goes back to 1 so the wave isn't left invisible after
    /// an animated fade.
    /// </summary>
    private void HideInitialLoadingImmediate()
    {
        _initialLoadingActive = false;
        _initialLoadMarkedSlow = false;
        CancelInitialLoadSlowMonitor();
        StopInitialLoadingWave();
        InitialLoadingWave.IsVisible = false;
        InitialLoadingWave.Opacity = 1;
        PositionSlider.IsVisible = true;
    }

    /// <summary>
    /// The flags are cleared before the 300 ms fade so the slow checks stop treating the load as
    /// active during the animation. The finally block makes sure the wave is hidden even if the
    /// fade throws.
    /// </summary>
    private async void HideInitialLoadingAnimated()
    {
        try
        {
            _initialLoadingActive = false;
            _initialLoadMarkedSlow = false;
            CancelInitialLoadSlowMonitor();
            await InitialLoadingWave.FadeTo(0, 300);
        }
        catch { }
        finally
        {
            HideInitialLoadingImmediate();
        }
    }

    private void StartInitialLoadingWave()
    {
        // This guard keeps a second call from adding another timer, which would advance the phase
        // twice per interval.
        if (_initialLoadingWaveTimer != null)
            return;

        _initialLoadingWaveTimer = Dispatcher.CreateTimer();
        _initialLoadingWaveTimer.Interval = TimeSpan.FromMilliseconds(InitialLoadingWaveIntervalMs);
        _initialLoadingWaveTimer.Tick += OnInitialLoadingWaveTick;
        _initialLoadingWaveTimer.Start();
    }

    private void StopInitialLoadingWave()
    {
        if (_initialLoadingWaveTimer == null)
            return;

        _initialLoadingWaveTimer.Stop();
        // Unsubscribes before dropping the timer so the discarded timer no longer calls into the
        // page.
        _initialLoadingWaveTimer.Tick -= OnInitialLoadingWaveTick;
        _initialLoadingWaveTimer = null;
    }

    private void OnInitialLoadingWaveTick(object? sender, EventArgs e)
    {
        // Wraps the phase back into the 0 to 2π range so the float stays small while the wave
        // repeats seamlessly.
        _initialLoadingWaveDrawable.Phase += InitialLoadingWavePhaseStep;
        if (_initialLoadingWaveDrawable.Phase > MathF.PI * 2f)
            _initialLoadingWaveDrawable.Phase -= MathF.PI * 2f;

        // Redraws only while the wave is visible.
        if (InitialLoadingWave.IsVisible)
            InitialLoadingWave.Invalidate();
    }

    /// <summary>
    /// Returns every poor-connection flag and monitor to its starting state before a new attempt,
    /// and clears the badge state to None.
    /// </summary>
    private void ResetPoorConnectionSessionState()
    {
        StopAllPoorConnectionMonitors();
        SetPlayerStatusBadgeState(PlayerStatusBadgeState.None);
        _initialLoadMarkedSlow = false;
        _downloadMarkedSlow = false;
        _slowDownloadSinceUtc = null;
        _initialLoadingActive = false;
    }

    private void StopAllPoorConnectionMonitors()
    {
        CancelInitialLoadSlowMonitor();
        CancelPoorConnectionCycle();
        ClearDownloadRateMonitor();
    }

    /// <summary>پس از کامل‌شدن دانلود: تایمرها و نشان‌ها حذف می‌شوند.</summary>
    private void StopPoorConnectionMonitorsOnDownloadComplete()
    {
        // Unlike StopAllPoorConnectionMonitors, this leaves the initial-load monitor running. The
        // badge is hidden through a posted action because completion can be reported off the main
        // thread.
        CancelPoorConnectionCycle();
        ClearDownloadRateMonitor();
        _downloadMarkedSlow = false;
        _slowDownloadSinceUtc = null;
        MainThread.BeginInvokeOnMainThread(HidePoorConnectionBadgeImmediate);
    }

    /// <summary>
    /// Cancels any earlier monitor first so only one delay is pending. The monitor then runs
    /// detached.
    /// </summary>
    private void StartInitialLoadSlowMonitor()
    {
        CancelInitialLoadSlowMonitor();
        _initialLoadMarkedSlow = false;
        var cts = new CancellationTokenSource();
        _initialLoadSlowCts = cts;
        _ = RunInitialLoadSlowMonitorAsync(cts.Token);
    }

    /// <summary>
    /// The field is cleared before cancelling, so a second call finds nothing to cancel or dispose.
    /// </summary>
    private void CancelInitialLoadSlowMonitor()
    {
        var cts = _initialLoadSlowCts;
        _initialLoadSlowCts = null;
        if (cts != null)
        {
            try { cts.Cancel(); } catch { }
            cts.Dispose();
        }
    }

    /// <summary>
    /// Waits InitialLoadSlowThresholdMs, then marks the load as slow only if loading is still
    /// active and playback hasn't reached Playing. The continuation runs off the UI thread, so the
    /// final check and notification run on the main thread.
    /// </summary>
    private async Task RunInitialLoadSlowMonitorAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(InitialLoadSlowThresholdMs, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested || _isDisappearing)
                return;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (_isDisappearing || ct.IsCancellationRequested)
                    return;
                if (_initialLoadingActive && AudioPlayer.CurrentState != MediaElementState.Playing)
                {
                    _initialLoadMarkedSlow = true;
                    NotifySlowConditionDetected();
                }
            });
        }
        catch (OperationCanceledException) { }
    }

    private void ClearDownloadRateMonitor()
    {
        lock (_downloadRateSamples)
            _downloadRateSamples.Clear();
        _slowDownloadSinceUtc = null;
        _downloadMarkedSlow = false;
    }

    /// <summary>
    /// Estimates bytes per second over a sliding window of timestamped byte counts. A low rate must
    /// persist for SlowDownloadSustainMs before the slow condition is reported, and it is reported
    /// only once per slow spell. Any fast sample clears the spell.
    /// </summary>
    private void EvaluateDownloadRate(long downloadedBytes)
    {
        if (_proxyReportedFullyCommitted || _isDisappearing)
            return;

        var now = DateTime.UtcNow;
        var shouldNotify = false;

        lock (_downloadRateSamples)
        {
            _downloadRateSamples.Enqueue((now, downloadedBytes));
            // Drops samples older than DownloadRateWindowMs. The current sample stays because its
            // age is zero.
            while (_downloadRateSamples.Count > 0 && (now - _downloadRateSamples.Peek().UtcTime).TotalMilliseconds > DownloadRateWindowMs)
                _downloadRateSamples.Dequeue();

            // At least two samples spanning 0.5 seconds are needed, so callbacks that arrive close
            // together don't produce extreme rates.
            if (_downloadRateSamples.Count < 2)
                return;

            var oldest = _downloadRateSamples.Peek();
            var elapsedSec = (now - oldest.UtcTime).TotalSeconds;
            if (elapsedSec < 0.5)
                return;

            // For example, an oldest sample of 1,000,000 bytes and a current count of 1,200,000
            // bytes two seconds later give 100,000 bytes per second, which is compared with
            // SlowDownloadThresholdBytesPerSecond.
            var byteDelta = downloadedBytes - oldest.Bytes;
            var bytesPerSecond = byteDelta / elapsedSec;
            var isLow = bytesPerSecond < SlowDownloadThresholdBytesPerSecond;

            if (isLow)
            {
                // ??= keeps the time the spell began, so later low samples measure from its start.
                _slowDownloadSinceUtc ??= now;
                if ((now - _slowDownloadSinceUtc.Value).TotalMilliseconds >= SlowDownloadSustainMs && !_downloadMarkedSlow)
                {
                    _downloadMarkedSlow = true;
                    shouldNotify = true;
                }
            }
            else
            {
                _slowDownloadSinceUtc = null;
                _downloadMarkedSlow = false;
            }
        }

        // Notifies after leaving the lock, and on the main thread, where the poor-connection cycle
        // starts.
        if (shouldNotify)
            MainThread.BeginInvokeOnMainThread(NotifySlowConditionDetected);
    }

    /// <summary>
    /// Reports slow from either source: an initial load flagged slow that is still active and not
    /// playing, or a download flagged slow whose proxy hasn't finished.
    /// </summary>
    private bool IsCurrentlySlow()
    {
        if (_initialLoadMarkedSlow && _initialLoadingActive && AudioPlayer.CurrentState != MediaElementState.Playing)
            return true;

        if (!_proxyReportedFullyCommitted && _downloadMarkedSlow)
            return true;

        return false;
    }

    /// <summary>
    /// پس از ایجاد شرط اتصال ضعیف، چرخه تا «تثبیت اتصال» ادامه می‌یابد (کامل شدن دانلود / پخش روان).
    /// </summary>
    private void NotifySlowConditionDetected()
    {
        // Only one cycle runs at a time. A media error suppresses the cycle entirely.
        if (_isDisappearing || _poorConnectionCycleActive)
            return;
        if (_badgeState == PlayerStatusBadgeState.MediaError)
            return;

        _poorConnectionCycleActive = true;
        _ = RunPoorConnectionCycleAsync();
    }

    private void CancelPoorConnectionCycle()
    {
        // Clears the fields before cancelling so the running cycle's finally block sees it no
        // longer owns them.
        var cts = _poorConnectionCycleCts;
        _poorConnectionCycleCts = null;
        _poorConnectionCycleActive = false;
        if (cts != null)
        {
            try { cts.Cancel(); } catch { }
            cts.Dispose();
        }
    }

    /// <summary>
    /// Each round shows the badge for PoorConnectionDisplayMs, checks IsCurrentlySlow, and hides
    /// the badge, restoring the saving badge when one applies. It stops if the condition has
    /// cleared. Otherwise it waits PoorConnectionRecheckDelayMs, checks again, and repeats, so the
    /// badge reappears in rounds until the condition clears or the cycle is cancelled.
    /// </summary>
    private async Task RunPoorConnectionCycleAsync()
    {
        // Cancels a cycle that may still be running before this one takes over the token field.
        var previousLoop = _poorConnectionCycleCts;
        if (previousLoop != null)
        {
            _poorConnectionCycleCts = null;
            try { previousLoop.Cancel(); } catch { }
            previousLoop.Dispose();
        }

        var cts = new CancellationTokenSource();
        _poorConnectionCycleCts = cts;
        _poorConnectionCycleActive = true;

        try
        {
            while (!cts.IsCancellationRequested && !_isDisappearing)
            {
                await MainThread.InvokeOnMainThreadAsync(ShowPoorConnectionBadgeAsync);

                await Task.Delay(PoorConnectionDisplayMs, cts.Token).ConfigureAwait(false);
                if (cts.IsCancellationRequested || _isDisappearing)
                    break;

                var stillSlow = false;
                // Reads the state on the main thread because IsCurrentlySlow queries the player's
                // current state.
                await MainThread.InvokeOnMainThreadAsync(() => stillSlow = IsCurrentlySlow());
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await HidePoorConnectionBadgeAsync(restoreNormal: true);
                });
                if (!stillSlow)
                    break;

                await Task.Delay(PoorConnectionRecheckDelayMs, cts.Token).ConfigureAwait(false);
                if (cts.IsCancellationRequested || _isDisappearing)
                    break;

                stillSlow = false;
                await MainThread.InvokeOnMainThreadAsync(() => stillSlow = IsCurrentlySlow());
                if (!stillSlow)
                    break;
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Clears the fields only while this cycle still owns them, so it doesn't wipe a newer
            // cycle's token.
            if (ReferenceEquals(_poorConnectionCycleCts, cts))
            {
                _poorConnectionCycleCts = null;
                _poorConnectionCycleActive = false;
            }
            cts.Dispose();
        }
    }

    /// <summary>
    /// Leaves a success or media error badge in place. The saving badge fades out first so the two
    /// badges never overlap.
    /// </summary>
    private async Task ShowPoorConnectionBadgeAsync()
    {
        if (_isDisappearing)
            return;

        if (_badgeState is PlayerStatusBadgeState.SavedSuccess or PlayerStatusBadgeState.MediaError)
            return;

        SetPlayerStatusBadgeState(PlayerStatusBadgeState.PoorConnection);
        ApplyPoorConnectionBadgeColors();

        if (SavingBadge.IsVisible && SavingBadge.Opacity > 0)
        {
            try { await SavingBadge.FadeTo(0, 250); }
            catch { }
        }

        SavingBadge.IsVisible = false;

        PoorConnectionBadge.Opacity = 0;
        PoorConnectionBadge.IsVisible = true;
        try { await PoorConnectionBadge.FadeTo(1, 250); }
        catch { }
    }

    /// <summary>
    /// Chooses what follows the poor-connection badge. It restores None when told not to restore,
    /// when the page is leaving, or while the initial load is still pending. It brings the saving
    /// badge back only if that badge was shown earlier and the download is still open.
    /// </summary>
    private async Task HidePoorConnectionBadgeAsync(bool restoreNormal)
    {
        if (PoorConnectionBadge.IsVisible)
        {
            try { await PoorConnectionBadge.FadeTo(0, 250); }
            catch { }
        }

        HidePoorConnectionBadgeImmediate();

        if (!restoreNormal || _isDisappearing)
        {
            SetPlayerStatusBadgeState(PlayerStatusBadgeState.None);
            return;
        }

        if (_initialLoadingActive && AudioPlayer.CurrentState != MediaElementState.Playing)
        {
            SetPlayerStatusBadgeState(PlayerStatusBadgeState.None);
            return;
        }

        var shouldShowSaving = _savingBadgeShown && !_downloadProgressUiClosed && !_proxyReportedFullyCommitted;

        if (shouldShowSaving)
        {
            SetPlayerStatusBadgeState(PlayerStatusBadgeState.Saving);
            SavingBadge.Opacity = 0;
            SavingBadge.IsVisible = true;
            try { await SavingBadge.FadeTo(1, 250); }
            catch { }
        }
        else
        {
            SetPlayerStatusBadgeState(PlayerStatusBadgeState.None);
        }
    }

    private void HidePoorConnectionBadgeImmediate()
    {
        PoorConnectionBadge.IsVisible = false;
        PoorConnectionBadge.Opacity = 1;
    }

    private void HideMediaErrorBadgeImmediate()
    {
        MediaErrorBadge.IsVisible = false;
        MediaErrorBadge.Opacity = 1;
        MediaErrorRetryButton.Scale = 1;
    }

    /// <summary>
    /// Skips the fade when the badge is already close to invisible, but always ends with the badge
    /// hidden and its opacity and scale reset.
    /// </summary>
    private async Task FadeOutMediaErrorBadgeAsync()
    {
        if (!MediaErrorBadge.IsVisible)
            return;
        try
        {
            if (MediaErrorBadge.Opacity > 0.01)
                await MediaErrorBadge.FadeTo(0, ProductDateFadeMs).ConfigureAwait(true);
        }
        catch { }
        HideMediaErrorBadgeImmediate();
    }

    /// <summary>
    /// Stops the monitors, wave, watchdog and proxy first; these calls don't need the UI thread.
    /// The connectivity state is moved to offline when the service already judges the device
    /// effectively offline. The badge reset and error display then run on the main thread.
    /// </summary>
    private async Task HandleMediaFailureAsync()
    {
        StopAllPoorConnectionMonitors();
        StopInitialLoadingWave();
        StopDownloadStallWatchdog();
        StopLocalMediaProxy();
        if (ConnectivityStateService.IsEffectivelyOfflineForUserMessaging())
            ResolveConnectivityState().EnterOfflineFromTransportFailure();
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            if (_isDisappearing)
                return;

            // قبل از ریست نشان‌ها، موقعیت فعلی را در حافظه و دیسک ذخیره می‌کنیم تا پس از تلاش مجدد
            // از همان لحظه ادامه یابد.
            CapturePlaybackPositionForRetry();

            // جلوگیری از تلاش خودکار پیش‌فرض بعد از خطا.
            _autoStartRequested = false;
            _playbackStartRequested = false;

            // برچسب‌های نوار وضعیت و لودینگ
            _initialLoadingActive = false;
            _savingBadgeShown = false;
            // Closing the progress UI makes late proxy progress callbacks and any pending progress
            // updates do nothing.
            _downloadProgressUiClosed = true;
            _isStreamingOnline = false;
            InitialLoadingWave.IsVisible = false;
            InitialLoadingWave.Opacity = 1;
            PositionSlider.IsVisible = true;
            SavingBadge.IsVisible = false;
            SavingBadge.Opacity = 1;
            HidePoorConnectionBadgeImmediate();
            // The MediaError state keeps the poor-connection badge, slow notifications and the
            // stall watchdog from acting until a retry clears it.
            SetPlayerStatusBadgeState(PlayerStatusBadgeState.MediaError);
            MediaErrorBadge.Opacity = 0;
            MediaErrorBadge.IsVisible = true;
            try
            {
                await MediaErrorBadge.FadeTo(1, ProductDateFadeMs).ConfigureAwait(true);
            }
            catch { }
        });
    }

    /// <summary>
    /// قبل از خطا/قطع شبکه، آخرین موقعیت پخش را ذخیره می‌کند تا تلاش بعدی از همان زمان ادامه یابد.
    /// </summary>
    private void CapturePlaybackPositionForRetry()
    {
        // Falls back to the in-session pause position when the player reports zero. For example, a
        // position of 0 with a pause position of 95 seconds saves 95. Nothing is stored when both
        // values are zero.
        try
        {
            var pos = AudioPlayer.Position;
            if (pos <= TimeSpan.Zero && _inSessionPausePosition is { } ip && ip > TimeSpan.Zero)
                pos = ip;

            if (pos <= TimeSpan.Zero)
                return;

            _inSessionPausePosition = pos;

            _pendingRestoreSeconds = pos.TotalSeconds;
            _savedPositionApplied = false;
            _holdNativePausePosition = false;
            _fileStorageService.SavePlaybackPosition(_productId, pos.TotalSeconds);
        }
        catch { }
    }

    private async void OnMediaErrorRetryTapped(object sender, TappedEventArgs e)
    {
        if (_isDisappearing || _badgeState != PlayerStatusBadgeState.MediaError)
            return;
        // Recovery starts here: a second tap during the animations below no longer finds the
        // media error state.
        _badgeState = PlayerStatusBadgeState.None;

        NoteUserInteraction();

        try
        {
            // افکت لمس تلاش مجدد (کوچک شدن آنی + بازگشت)
            await MediaErrorRetryButton.ScaleTo(0.95, 80).ConfigureAwait(true);
            await MediaErrorRetryButton.ScaleTo(1.0, 80).ConfigureAwait(true);
        }
        catch { }

        // Fades out the error badge, then clears the badge state and every poor-connection flag
        // for the new attempt.
        await FadeOutMediaErrorBadgeAsync();
        SetPlayerStatusBadgeState(PlayerStatusBadgeState.None);
        ResetPoorConnectionSessionState();
        // Reopens the progress UI and resets the proxy flags so the new session's callbacks and
        // watchdog behave as they do on first load.
        _downloadProgressUiClosed = false;
        _proxyStartedThisSession = false;
        _proxyReportedFullyCommitted = false;

        // Reruns the page's load sequence on the thread pool. Any exception it throws leads back
        // to the failure handler, so the error badge returns instead of the page staying blank.
        _ = Task.Run(async () =>
        {
            try
            {
                await OnAppearingAsync();
            }
            catch
            {
                try { await HandleMediaFailureAsync(); } catch { }
            }
        });
    }

    /// <summary>
    /// Replaces any previous proxy, wires its three callbacks, starts it for the remote stream, and
    /// returns the local URL for the player to use. The stall watchdog starts only after the proxy
    /// has started.
    /// </summary>
    private async Task<string> StartLocalMediaProxyAsync(string remoteStreamUrl, long knownContentLength)
    {
        StopLocalMediaProxy();
        var encryption = Application.Current!.Handler!.MauiContext!.Services.GetRequiredService<IEncryptionService>();
        _proxyReportedFullyCommitted = false;
        _proxyStartedThisSession = true;
        _downloadProgressUiClosed = false;

        _localMediaProxy = new LocalMediaProxyServer(encryption, $"product_{_productId}");
        // Keeps the last known total when the proxy reports 0. Each update refreshes the watchdog
        // timestamp, the badge text and the rate estimate.
        _localMediaProxy.OnCacheProgressChanged = (downloaded, total) =>
        {
            // پس از کامل‌شدن دانلود به‌روزرسانی را نادیده می‌گیر (پیشرفت نباید پس از تکمیل بازگردد).
            if (_downloadProgressUiClosed || _proxyReportedFullyCommitted)
                return;

            _downloadedBytes = downloaded;
            if (total > 0)
                _totalFileSize = total;

            // ثبت فعالیت دانلود برای watchdog
            NoteDownloadProgressActivity();

            UpdateDownloadProgress(downloaded, _totalFileSize);
            EvaluateDownloadRate(downloaded);
        };
        // The completion flag is set first so in-flight progress and rate checks bail out. The
        // progress callback is then detached before finalization runs.
        _localMediaProxy.OnFullyEncrypted = () =>
        {
            _proxyReportedFullyCommitted = true;
            StopDownloadStallWatchdog();
            if (_localMediaProxy != null)
                _localMediaProxy.OnCacheProgressChanged = null;
            StopPoorConnectionMonitorsOnDownloadComplete();
            _ = FinalizeProxyDownloadAsync();
        };
        // The reason argument is not used. The failure handler runs on the thread pool.
        _localMediaProxy.OnFatalDownloadError = reason =>
        {
            _ = Task.Run(async () =>
            {
                try { await HandleMediaFailureAsync(); }
                catch { }
            });
        };

        await _localMediaProxy.StartAsync(remoteStreamUrl, knownContentLength).ConfigureAwait(false);
        StartDownloadStallWatchdog();
        return _localMediaProxy.LocalMediaUrl;
    }

    /// <summary>
    /// The manifest check and the downloads-changed notification happen even if the page is
    /// leaving. The UI step forces the count to the full size, for example 4,990,000 of 5,000,000
    /// becomes 5,000,000 (100%), then waits NavigationTransitionFallbackMs before showing the
    /// success badge.
    /// </summary>
    private async Task FinalizeProxyDownloadAsync()
    {
        try
        {
            await _fileStorageService.EnsureManifestConsistencyAsync(_productId).ConfigureAwait(false);
            LocalStorageEvents.NotifyDownloadsChanged();

            if (_isDisappearing)
                return;

            if (!_downloadProgressUiClosed)
            {
                _downloadedBytes = _totalFileSize > 0 ? _totalFileSize : _downloadedBytes;
                UpdateDownloadProgress(_downloadedBytes, _totalFileSize);

                await Task.Delay(NavigationTransitionFallbackMs).ConfigureAwait(false);
                if (_isDisappearing)
                    return;

                await ShowSaveSuccessThenRevealDateAsync().ConfigureAwait(false);
            }
        }
        catch { }
    }

    /// <summary>زمان آخرین پیشرفت دانلود را برای watchdog ثبت می‌کند.</summary>
    private void NoteDownloadProgressActivity()
    {
        // Interlocked is used because the proxy callback writes this value while the UI-thread
        // watchdog reads it.
        Interlocked.Exchange(ref _lastDownloadProgressUtcTicks, DateTime.UtcNow.Ticks);
    }
    private void StartDownloadStallWatchdog()
    {
        // Refreshes the timestamp so the first tick doesn't measure from an old session. The timer
        // is created on the main thread, and the null check prevents a duplicate.
        NoteDownloadProgressActivity();
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (_downloadStallWatchdog != null)
                return;

            _downloadStallWatchdog = Dispatcher.CreateTimer();
            _downloadStallWatchdog.Interval = TimeSpan.FromSeconds(2);
            _downloadStallWatchdog.Tick += OnDownloadStallWatchdogTick;
            _downloadStallWatchdog.Start();
        });
    }

    private void StopDownloadStallWatchdog()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (_downloadStallWatchdog == null)
                return;

            _downloadStallWatchdog.Stop();
            _downloadStallWatchdog.Tick -= OnDownloadStallWatchdogTick;
            _downloadStallWatchdog = null;
        });
        // Resets the handling flag right away so a watchdog in a later session can trigger the
        // failure again.
        Interlocked.Exchange(ref _downloadStallHandling, 0);
    }

    /// <summary>
    /// The watchdog stops itself once the download is finished, the page is leaving, or no proxy
    /// ran this session. It fails the media only when the device is effectively offline and no
    /// progress has arrived for at least 2,500 ms; for example, a last progress 3,000 ms ago
    /// triggers it. A zero timestamp counts as DownloadStallAbortMs elapsed.
    /// </summary>
    private void OnDownloadStallWatchdogTick(object? sender, EventArgs e)
    {
        if (_isDisappearing || _proxyReportedFullyCommitted || !_proxyStartedThisSession)
        {
            StopDownloadStallWatchdog();
            return;
        }

        if (_badgeState == PlayerStatusBadgeState.MediaError)
            return;

        // تا وقتی اتصال عملاً آفلاین نشده، watchdog در دانلود مداخله نمی‌کند.
        if (!ConnectivityStateService.IsEffectivelyOfflineForUserMessaging())
            return;

        var lastTicks = Interlocked.Read(ref _lastDownloadProgressUtcTicks);
        var elapsedMs = lastTicks <= 0
            ? DownloadStallAbortMs
            : (DateTime.UtcNow.Ticks - lastTicks) / TimeSpan.TicksPerMillisecond;

        if (elapsedMs < 2_500L)
            return;

        // Exchange lets only the first stalled tick start failure handling until the flag is
        // reset.
        if (Interlocked.Exchange(ref _downloadStallHandling, 1) != 0)
            return;

        _ = Task.Run(async () =>
        {
            try { await HandleMediaFailureAsync(); }
            catch { }
        });
    }

    /// <summary>
    /// Detaches the callbacks before disposing so a closing proxy can't report into the page, and
    /// disposes on the thread pool so the caller isn't blocked.
    /// </summary>
    private void StopLocalMediaProxy()
    {
        StopDownloadStallWatchdog();
        var proxy = _localMediaProxy;
        _localMediaProxy = null;
        if (proxy == null)
            return;

        proxy.OnCacheProgressChanged = null;
        proxy.OnFullyEncrypted = null;
        proxy.OnFatalDownloadError = null;
        _ = Task.Run(() =>
        {
            try
            {
                proxy.Dispose();
            }
            catch { }
        });
    }

    /// <summary>
    /// Returns the free bytes on the data partition as available blocks times block size. For
    /// example, 1,000,000 blocks of 4,096 bytes gives 4,096,000,000.
    /// </summary>
    private long GetAvailableFreeSpace()
    {
        var path = Android.OS.Environment.DataDirectory.AbsolutePath;
        var stat = new Android.OS.StatFs(path);
        return stat.AvailableBlocksLong * stat.BlockSizeLong;
    }
}
