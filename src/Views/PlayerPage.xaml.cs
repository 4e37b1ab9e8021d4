using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using CommunityToolkit.Maui.Core.Primitives;
using CommunityToolkit.Maui.Views;
using MobApp.Services;
using MobApp.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;

#if ANDROID
using Android.Content;
using Android.Media;
using Android.App;
using Android.Runtime;
using AndroidApp = Android.App.Application;
using MobApp.Platforms.Android.Services;
#endif

namespace MobApp.Views;

public partial class PlayerPage : BannerContentPage
{
    private PlayerStatusBadgeState _badgeState;
    private const uint ProductDateFadeMs = 280;
    private int _productDateFadeGen;
    private CancellationTokenSource? _initialLoadSlowCts;
    private CancellationTokenSource? _poorConnectionCycleCts;
    private bool _poorConnectionCycleActive;
    private bool _initialLoadMarkedSlow;
    private bool _downloadMarkedSlow;
    private DateTime? _slowDownloadSinceUtc;
    private readonly Queue<(DateTime UtcTime, long Bytes)> _downloadRateSamples = new();

    private void SetPlayerStatusBadgeState(PlayerStatusBadgeState state)
    {
        bool isNone = state == PlayerStatusBadgeState.None;
        bool visible = LblProductDate != null && LblProductDate.IsVisible && LblProductDate.Opacity > 0.01;
        _badgeState = state;

        if (LblProductDate == null)
            return;

        if (isNone && !visible)
        {
            _ = FadeInProductDateAsync();
            return;
        }

        if (!isNone && visible)
        {
            _ = FadeOutProductDateAsync();
            return;
        }

        if (isNone)
        {
            // A fade-out still running would hide the date again once it finishes.
            LblProductDate.CancelAnimations();
            Interlocked.Increment(ref _productDateFadeGen);
            LblProductDate.IsVisible = true;
            LblProductDate.Opacity = 1;
        }
        else
        {
            LblProductDate.IsVisible = false;
            LblProductDate.Opacity = 0;
        }
    }

    private async Task FadeOutProductDateAsync()
    {
        if (LblProductDate == null)
            return;

        var gen = Interlocked.Increment(ref _productDateFadeGen);
        if (!LblProductDate.IsVisible || LblProductDate.Opacity < 0.01)
        {
            LblProductDate.IsVisible = false;
            LblProductDate.Opacity = 0;
            return;
        }

        try
        {
            await LblProductDate.FadeTo(0, ProductDateFadeMs);
        }
        catch
        {
        }

        if (gen != _productDateFadeGen)
            return;

        LblProductDate.IsVisible = false;
        LblProductDate.Opacity = 0;
    }

    private async Task FadeInProductDateAsync()
    {
        if (LblProductDate == null)
            return;

        var gen = Interlocked.Increment(ref _productDateFadeGen);
        LblProductDate.Opacity = 0;
        LblProductDate.IsVisible = true;

        try
        {
            await LblProductDate.FadeTo(1, ProductDateFadeMs);
        }
        catch
        {
            if (gen == _productDateFadeGen && !_isDisappearing)
                LblProductDate.Opacity = 1;
            return;
        }

        if (gen != _productDateFadeGen)
            return;

        if (_badgeState != PlayerStatusBadgeState.None)
        {
            LblProductDate.IsVisible = false;
            LblProductDate.Opacity = 0;
        }
    }

    #region Fields & Constructor

    private readonly IFileStorageService _fileStorageService;
    private readonly IMediaNotificationService? _notificationService;
    private readonly IAudioFocusService? _audioFocusService;
    private readonly PlaybackStateService? _playbackStateService;
    private Func<MediaElementState?>? _playbackStateProvider;
    private bool _wasAutoPausedByFocusLoss;
    private readonly int _productId;
    private readonly string? _coverImageUrl;
    private readonly string? _productName;
    private readonly DateTime _productRegisterDateTime;
    private readonly GregorianToJalaliConverter _jalaliConverter = new();
    private bool _isUserDragging;
    private bool _isDisappearing;
    private bool _isExplicitClose;
    private bool _isStreamingOnline;
    private bool _uiInitialized;

    private double _playbackSpeed = 1.0;
    private Color _speedAccentColor = Colors.Transparent;
#if ANDROID
    private volatile bool _proxyReportedFullyCommitted;
    private bool _proxyStartedThisSession;
    private LocalMediaProxyServer? _localMediaProxy;
#endif
    private const int DownloadStallAbortMs = 12000;
    private long _lastDownloadProgressUtcTicks;
    private IDispatcherTimer? _downloadStallWatchdog;
    private int _downloadStallHandling;
    private int _playbackSessionId;

    private readonly Color? _dominantColor;
    private long _downloadedBytes;
    private long _totalFileSize;
    private byte[]? _coverImageBytes;
    private bool _playbackAnimationsRunning;
    private string? _playbackAudioPath;

    private double _coverRotationDegrees;
    private readonly InitialLoadingWaveDrawable _initialLoadingWaveDrawable = new();
    private IDispatcherTimer? _initialLoadingWaveTimer;
    private bool _savingBadgeShown;
    private volatile bool _downloadProgressUiClosed;
    private bool _initialLoadingActive;

    private const int InitialLoadSlowThresholdMs = 6500;
    private const long SlowDownloadThresholdBytesPerSecond = 56_320;
    private const int DownloadRateWindowMs = 3000;
    private const int SlowDownloadSustainMs = 2500;
    private const int PoorConnectionDisplayMs = 4500;
    private const int PoorConnectionRecheckDelayMs = 15_000;
    private const double CoverRotationSeconds = 35.7;
    private const string CoverRotationAnimationKey = "CoverRotation";

    // ~30fps
    private const uint CoverRotationFrameMs = 33;

    private const float CoverBackgroundLayerHeight = 450f;
    private const string GlowPulseAnimationKey = "PlayGlowPulse";
    private const double CoverBackgroundMaxPixels = 900;
    private const int InitialLoadingWaveIntervalMs = 40;
    private const float InitialLoadingWavePhaseStep = 0.36f;

    // ~30fps
    private const uint GlowPulseFrameMs = 32;

    private double _lastBackgroundLayoutHeight;
    private IDispatcherTimer? _progressTimer;
    private IDispatcherTimer? _positionUiTimer;
    private const int PositionUiIntervalMs = 200;
    private const int KeepScreenOnIdleMs = 120_000;
    private IDispatcherTimer? _keepScreenOnIdleTimer;

    private bool _keepScreenOnInteractionHooked;

    private const int MaxAutoStartAttempts = 40;
    private int _positionSaveCounter;
    private bool _savedPositionApplied;
    private bool _playbackStartRequested;

    private bool _autoStartRequested;
    private CancellationTokenSource? _autoStartCts;
    private double _pendingRestoreSeconds;
    private TimeSpan? _inSessionPausePosition;
    private bool _holdNativePausePosition;

    private bool _playbackReachedEnd;
    private const double PositionMatchToleranceSeconds = 1.0;

    private static WeakReference<PlayerPage>? _activePage;
    private int _appExitShutdownDone;

    private TaskCompletionSource<bool>? _navigationTransitionTcs;
    private volatile bool _navigationTransitionCompleted;
    private int _appearGeneration;
    private const int NavigationTransitionMinSettleMs = 280;
    private const int NavigationTransitionFallbackMs = 450;
    private readonly Thickness _portraitHorizontalPadding;

    private bool _connectivitySubscribed;
    private const uint CoverFadeInMs = 380;
    private const double CoverBackgroundTargetOpacity = 0.22;

    public PlayerPage(IFileStorageService fileStorageService, int productId, string? coverImageUrl, string? productName, DateTime productRegisterDateTime, Color? dominantColor = null, IMediaNotificationService? notificationService = null)
        : base(ResolveConnectivityState())
    {
        InitializeComponent();
        _fileStorageService = fileStorageService;
        _notificationService = notificationService;
        _playbackStateService = Microsoft.Maui.Controls.Application.Current?.Handler?.MauiContext?.Services.GetService<PlaybackStateService>();
        _audioFocusService = Microsoft.Maui.Controls.Application.Current?.Handler?.MauiContext?.Services.GetService<IAudioFocusService>();
        _productId = productId;
        _coverImageUrl = coverImageUrl;
        _productName = productName;
        _productRegisterDateTime = productRegisterDateTime;
        _dominantColor = dominantColor;
        InitialLoadingWave.Drawable = _initialLoadingWaveDrawable;
        SubscribePlaybackSystemEvents();
    }

    private void RegisterPlaybackSession()
    {
        if (_playbackStateService == null)
            return;

        // The page keeps one provider, so a repeated registration hands the service the same one.
        _playbackStateService.RegisterSession(_productId, _playbackStateProvider ??= () => AudioPlayer.CurrentState);
    }

    #endregion

    protected override void OnSafeAreaInsetsChanged()
    {
        MainThread.BeginInvokeOnMainThread(ApplyBannerLayoutOffset);
    }

    private void OnConnectivityChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "IsOffline")
            MainThread.BeginInvokeOnMainThread(ApplyBannerLayoutOffset);
    }

    private void ApplyThemeBackground()
    {
        var background = PageLayoutHelper.GetThemePageBackground();
        BackgroundColor = background;
        RootGrid.BackgroundColor = background;
    }

    private void ApplyBannerLayoutOffset()
    {
        // The offline banner already sits below the status bar; without it the content is kept
        // clear of the status bar by the top inset.
        PortraitScrollView.Padding = PageLayoutHelper.GetContentChromePadding(0, 0);
    }

    private void SetPlayerMessage(string message)
    {
        MediaErrorBadgeLabel.Text = message;
    }

    private static string GetPlaybackFailureMessage(Exception ex) => ex switch
    {
        HttpRequestException or TimeoutException or TaskCanceledException => "اتصال به سرور برقرار نشد",
        FileNotFoundException => "فایل ذخیره‌شده پیدا نشد",
        _ => "پخش فایل ممکن نشد"
    };

    private void ShowErrorBadge()
    {
        HideInitialLoadingImmediate();
        SetPlayerStatusBadgeState(PlayerStatusBadgeState.MediaError);
        MediaErrorBadge.Opacity = 1;
        MediaErrorBadge.IsVisible = true;
    }

    internal void NotifyNavigationTransitionCompleted()
    {
        _navigationTransitionCompleted = true;
        _navigationTransitionTcs?.TrySetResult(true);
    }

    protected override async void OnAppearing()
    {
        var appearGen = Interlocked.Increment(ref _appearGeneration);
        base.OnAppearing();
        AppStartupState.SetPlayerPageActive(true);
        ApplyThemeBackground();
        if (_uiInitialized)
            RefreshSpeedChipVisuals();

        if (!_connectivitySubscribed)
        {
            _connectivitySubscribed = true;
            ResolveConnectivityState().PropertyChanged += OnConnectivityChanged;
        }

        ApplyBannerLayoutOffset();

        if (!_uiInitialized)
        {
            _uiInitialized = true;
            var dominantColor = ResolveDominantColor();
            ApplyDominantColorTheme(dominantColor);
            ApplyCdCenterHoleStyle(dominantColor);
            LblProductName.Text = string.IsNullOrWhiteSpace(_productName) ? "بدون نام" : _productName;
            LblProductDate.Text = _jalaliConverter.Convert(_productRegisterDateTime, typeof(string), null, CultureInfo.CurrentCulture) as string ?? string.Empty;
        }

        _isDisappearing = false;
        _navigationTransitionCompleted = false;

#if ANDROID
        _proxyStartedThisSession = false;
        _proxyReportedFullyCommitted = false;
#endif
        _downloadProgressUiClosed = false;
        ResetPoorConnectionSessionState();

        _activePage = new WeakReference<PlayerPage>(this);
        StartKeepScreenOnSession();

        if (AudioPlayer.CurrentState is MediaElementState.Playing or MediaElementState.Paused)
        {
            if (!string.IsNullOrEmpty(_coverImageUrl) && _coverImageBytes == null)
                LoadCoverImagesAsync();

            RegisterPlaybackSession();

            if (AudioPlayer.CurrentState == MediaElementState.Playing)
            {
                RegisterNoisyReceiver();
                StartProgressTimer();
                StartPlaybackAnimations();
                SetPlayIcon(true);
            }
            else
            {
                _playbackStartRequested = false;
                ResumeInSessionPlayback();
            }

            return;
        }

        PrepareRestorePosition();
        _ = StartPlaybackAfterNavigationSettledAsync(appearGen);
    }

    private async Task StartPlaybackAfterNavigationSettledAsync(int appearGen)
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _navigationTransitionTcs = tcs;
        if (_navigationTransitionCompleted)
            tcs.TrySetResult(true);

        var settleSw = Stopwatch.StartNew();
        try
        {
            await Task.WhenAny(tcs.Task, Task.Delay(NavigationTransitionFallbackMs)).ConfigureAwait(false);
            var remainingMs = NavigationTransitionMinSettleMs - (int)settleSw.ElapsedMilliseconds;
            if (remainingMs > 0)
                await Task.Delay(remainingMs).ConfigureAwait(false);
        }
        catch
        {
        }

        if (appearGen != _appearGeneration || _isDisappearing)
            return;

        if (!string.IsNullOrEmpty(_coverImageUrl))
            LoadCoverImagesAsync();

        BeginPlaybackSession();
    }

    private void BeginPlaybackSession()
    {
        var sessionId = Interlocked.Increment(ref _playbackSessionId);
        _inSessionPausePosition = null;
        _holdNativePausePosition = false;
        _playbackReachedEnd = false;
        _playbackStartRequested = false;
        CancelAutoStart();
        _ = Task.Run(async () =>
        {
            try
            {
                await OnAppearingAsync();
            }
            catch (Exception ex)
            {
                if (_isDisappearing || sessionId != _playbackSessionId) return;
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (_isDisappearing || sessionId != _playbackSessionId) return;
                    SetPlayerMessage(GetPlaybackFailureMessage(ex));
                    ShowErrorBadge();
                    HideDownloadProgress();
                });
            }
        });
    }

    #region Playback Initialization Logic

    /// <summary>
    /// فایل رمزنگاری‌شده را به فایل موقت پخش رمزگشایی کرده و پخش را شروع می‌کند
    /// </summary>
    private async Task PlayFromLocalAsync()
    {
#if ANDROID
        _proxyStartedThisSession = false;
#endif
        var tempPath = Path.Combine(FileSystem.CacheDirectory, $"audio_{_productId}.mp3");

        if (!File.Exists(tempPath))
            await _fileStorageService.DecryptToTempPlaybackFileAsync(_productId, tempPath);

        _playbackAudioPath = tempPath;

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            if (_isDisappearing)
                return;

            _playbackStartRequested = false;
            AudioPlayer.Source = MediaSource.FromFile(tempPath);
            RequestAutoStartPlayback(refreshPosition: false);
            HideDownloadProgress();
        });
    }

    private void HideDownloadProgress()
    {
        _downloadProgressUiClosed = true;
        _savingBadgeShown = false;
        CancelPoorConnectionCycle();
        ClearDownloadRateMonitor();

        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Task.WhenAll(
                SavingBadge.FadeTo(0, 350),
                PoorConnectionBadge.FadeTo(0, 350));

            if (_isDisappearing)
                return;

            ResetSavingBadgeChrome();
            SavingBadge.IsVisible = false;
            SavingBadge.Opacity = 1;
            HidePoorConnectionBadgeImmediate();

            if (_badgeState is PlayerStatusBadgeState.Saving or PlayerStatusBadgeState.PoorConnection)
                SetPlayerStatusBadgeState(PlayerStatusBadgeState.None);
        });
    }

    private void ResetSavingBadgeChrome()
    {
        SavingBadgeIcon.Text = "\uF090";
    }

    private void ApplySaveSuccessBadgeColors()
    {
        var successText = Color.FromArgb("#3D6B52");
        var successBg = Color.FromArgb("#E7EDE9");
        if (Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue("StatusReadyGreen", out var greenObj) == true
            && greenObj is Color green)
        {
            successText = green;
        }

        if (Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue("StatusReadyGreenLight", out var lightObj) == true
            && lightObj is Color greenLight)
        {
            successBg = greenLight;
        }

        SavingBadge.BackgroundColor = successBg;
        SavingBadgeLabel.TextColor = successText;
        SavingBadgeIcon.TextColor = successText;
    }

    private async Task ShowSaveSuccessThenRevealDateAsync()
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            if (_isDisappearing)
                return;

            _downloadProgressUiClosed = true;
            _savingBadgeShown = false;
            CancelPoorConnectionCycle();
            ClearDownloadRateMonitor();
            if (PoorConnectionBadge.IsVisible && PoorConnectionBadge.Opacity > 0)
            {
                try
                {
                    await PoorConnectionBadge.FadeTo(0, 250);
                }
                catch
                {
                }

                if (_isDisappearing)
                    return;

                HidePoorConnectionBadgeImmediate();
            }

            SetPlayerStatusBadgeState(PlayerStatusBadgeState.SavedSuccess);
            SavingBadge.IsVisible = true;
            if (SavingBadge.Opacity > 0.01)
            {
                try
                {
                    await SavingBadge.FadeTo(0, ProductDateFadeMs);
                }
                catch
                {
                }

                if (_isDisappearing)
                    return;
            }

            ApplySaveSuccessBadgeColors();
            SavingBadgeIcon.Text = "\uE86C";
            SavingBadgeLabel.Text = "فایل با موفقیت ذخیره شده";
            SavingBadge.Opacity = 0;
            SavingBadge.IsVisible = true;

            try
            {
                await SavingBadge.FadeTo(1, 320);
            }
            catch
            {
            }

            if (_isDisappearing)
                return;

            await Task.Delay(1600);

            if (_isDisappearing)
                return;

            try
            {
                await SavingBadge.FadeTo(0, 350);
            }
            catch
            {
            }

            if (_isDisappearing)
                return;

            ResetSavingBadgeChrome();
            SavingBadge.IsVisible = false;
            SavingBadge.Opacity = 1;

            if (_badgeState == PlayerStatusBadgeState.SavedSuccess)
                SetPlayerStatusBadgeState(PlayerStatusBadgeState.None);
        }).ConfigureAwait(false);
    }

    #endregion
}
