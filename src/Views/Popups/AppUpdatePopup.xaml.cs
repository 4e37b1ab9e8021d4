/*
 * Offers an app update in a popup, downloads the package with progress reporting and SHA-256
 * verification, then hands the cached file to an installer. A button click and a return from the
 * permission screen both run the same flow. That flow downloads only when no verified file is
 * cached, then installs from the cache. When the installer reports the unknown-sources permission
 * is missing, the popup listens for the first window's Activated event and shows a guide, so a
 * later activation with the permission granted retries the install automatically. A busy flag
 * blocks overlapping runs, and closing the popup removes the listener.
 */
using CommunityToolkit.Maui.Extensions;
using MobApp.Services;
using Shared.AppUpdate;

namespace MobApp.Views.Popups;

public partial class AppUpdatePopup : CommunityToolkit.Maui.Views.Popup
{
    private const string TextBeforeDownload = "دریافت به‌روزرسانی";
    private const string TextDownloading = "در حال دانلود...";
    private const string TextReadyToInstall = "نصب";

    private readonly AppUpdateCheckResponse _update;
    private readonly AppUpdateDownloadService _downloadService;
    private readonly IAppUpdateInstaller _installer;

    /// <summary>
    /// Set for the whole of RunUpdateFlowAsync; the click and activation handlers return early
    /// while it is true, so one download or install runs at a time.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Together with _cachedApkPath this decides whether a run skips the download; both are set
    /// only after a successful result with a non-blank path.
    /// </summary>
    private bool _isDownloadedAndVerified;
    /// <summary>
    /// Set when the installer asks for the permission and cleared once a retry starts or the popup
    /// closes, so one prompt leads to at most one automatic retry.
    /// </summary>
    private bool _awaitingPermissionReturn;
    /// <summary>
    /// Tracks whether the activation handler is attached, so it is added once and removed only if
    /// it was added.
    /// </summary>
    private bool _resumeSubscribed;
    private string? _cachedApkPath;

    /// <summary>
    /// True only after the installer returns Success, and readable by the caller once the popup has
    /// closed.
    /// </summary>
    public bool InstallSucceeded { get; private set; }

    public AppUpdatePopup(
        AppUpdateCheckResponse update,
        AppUpdateDownloadService downloadService,
        IAppUpdateInstaller installer)
    {
        InitializeComponent();
        _update = update;
        _downloadService = downloadService;
        _installer = installer;

        VersionLabel.Text = $"نسخه {_update.LatestVersionName}";
        ChangelogLabel.Text = string.IsNullOrWhiteSpace(_update.Changelog)
            ? "نسخه جدید برنامه آماده نصب است."
            : _update.Changelog;

        // A forced update offers no way to dismiss the popup.
        LaterButton.IsVisible = !_update.IsForced;
        UpdateButton.Text = TextBeforeDownload;
    }

    private async void OnLaterClicked(object? sender, EventArgs e)
    {
        // Closing is refused for forced updates or mid-run, whatever the button's current state.
        if (_update.IsForced || _busy)
            return;

        await CloseAsync();
    }

    private async void OnUpdateClicked(object? sender, EventArgs e)
    {
        if (_busy)
            return;

        await RunUpdateFlowAsync(autoInstallAfterPermission: false);
    }

    private async Task RunUpdateFlowAsync(bool autoInstallAfterPermission)
    {
        // Set before any await, so a second click or activation during the download exits at its
        // busy check.
        _busy = true;
        ClearStatus();

        try
        {
            // After a Cancelled install or a permission return, the verified file is reused
            // instead of downloading again.
            if (!_isDownloadedAndVerified || string.IsNullOrWhiteSpace(_cachedApkPath))
            {
                SetDownloadingUi(true);

                // A negative value means the total size is unknown, so only the indeterminate text
                // is shown and the bar keeps its last value. Otherwise p is a 0..1 fraction, e.g.
                // 0.437 shows "44%".
                var progress = new Progress<double>(p =>
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        if (p < 0)
                        {
                            ProgressLabel.Text = "در حال دانلود…";
                            return;
                        }

                        DownloadProgress.Progress = p;
                        ProgressLabel.Text = $"دانلود {p * 100:0}%";
                    });
                });

                ProgressSection.IsVisible = true;
                ProgressLabel.Text = "در حال دانلود…";
                DownloadProgress.Progress = 0;

                var downloaded = await _downloadService.DownloadAndVerifyAsync(
                    _update.ApkUrl,
                    _update.ApkSha256,
                    progress);

                // A success flag without a usable path also counts as failure; resetting the text
                // makes the next click start a fresh download.
                if (!downloaded.Success || string.IsNullOrWhiteSpace(downloaded.ApkPath))
                {
                    ShowStatus(downloaded.ErrorMessage ?? "دانلود ناموفق بود.");
                    UpdateButton.Text = TextBeforeDownload;
                    return;
                }

                // Caching the path before installing lets a retry go straight to install.
                _cachedApkPath = downloaded.ApkPath;
                _isDownloadedAndVerified = true;
                UpdateButton.Text = TextReadyToInstall;
                ProgressLabel.Text = "آماده نصب";
                DownloadProgress.Progress = 1;
            }

            // در هر دو مسیر (اولین باز کردن / برگشت از فعال‌سازی دسترسی) همان نصب از کش اجرا می‌شود.
            await InstallCachedAsync(fromPermissionReturn: autoInstallAfterPermission);
        }
        catch
        {
            // Any exception from the download or the install lands here; the button text shows
            // whether a verified file survived, so the next click either downloads again or
            // installs directly.
            ShowStatus("خطای غیرمنتظره هنگام به‌روزرسانی.");
            if (!_isDownloadedAndVerified)
                UpdateButton.Text = TextBeforeDownload;
            else
                UpdateButton.Text = TextReadyToInstall;
        }
        finally
        {
            // Also runs after the early return on failure, so the buttons are always re-enabled.
            _busy = false;
            SetBusyUi(false);
        }
    }

    private async Task InstallCachedAsync(bool fromPermissionReturn)
    {
        // Without a cached path there is nothing to install.
        if (string.IsNullOrWhiteSpace(_cachedApkPath))
            return;

        ProgressSection.IsVisible = true;
        ProgressLabel.Text = "دانلود شد";
        DownloadProgress.Progress = 1;

        // قبل از سیستم نصب، دکمه غیرفعال می‌شود.
        UpdateButton.IsEnabled = false;
        UpdateButton.Text = "در حال نصب...";
        LaterButton.IsEnabled = false;
        SetBusyUi(true);

        // The outcome decides what follows: closing, waiting for the permission, or a status
        // message.
        var outcome = await _installer.InstallAsync(_cachedApkPath);
        switch (outcome)
        {
            case AppUpdateInstallOutcome.Success:
                InstallSucceeded = true;
                ProgressLabel.Text = "نصب انجام شد.";
                await CloseAsync();
                break;

            case AppUpdateInstallOutcome.NeedsUnknownSourcesPermission:
                // The flag is set before the guide is shown, so the activation that follows a trip
                // to the settings screen can trigger the retry.
                _awaitingPermissionReturn = true;
                EnsureResumeSubscription();
                await ShowUnknownSourcesGuideAsync();
                break;

            case AppUpdateInstallOutcome.Cancelled:
                // An automatic retry that is cancelled stays silent; a manual one shows a message.
                if (!fromPermissionReturn)
                    ShowStatus("نصب لغو شد.");
                break;

            case AppUpdateInstallOutcome.NotSupported:
                ShowStatus("نصب به‌روزرسانی در این پلتفرم پشتیبانی نمی‌شود.");
                break;

            // Covers any other outcome value.
            default:
                ShowStatus("نصب به‌روزرسانی ناموفق بود.");
                break;
        }
    }

    /// <summary>رویداد بازگشت از صفحهٔ دسترسی‌های «منابع ناشناس» (فقط برای نتیجهٔ یک بار تزریق در همین پاپ‌آپ).</summary>
    private void EnsureResumeSubscription()
    {
        if (_resumeSubscribed)
            return;

        // With no window there is no subscription, so no automatic retry happens and the user must
        // tap the button again.
        var window = Application.Current?.Windows?.FirstOrDefault();
        if (window is null)
            return;

        window.Activated += OnHostWindowActivated;
        _resumeSubscribed = true;
    }

    private void UnsubscribeResume()
    {
        if (!_resumeSubscribed)
            return;

        var window = Application.Current?.Windows?.FirstOrDefault();
        if (window is not null)
            window.Activated -= OnHostWindowActivated;

        _resumeSubscribed = false;
    }

    private async void OnHostWindowActivated(object? sender, EventArgs e)
    {
        // Ignores activations that don't follow a permission prompt, or that come during a run.
        if (!_awaitingPermissionReturn || _busy)
            return;

        if (!_isDownloadedAndVerified || string.IsNullOrWhiteSpace(_cachedApkPath))
            return;

        // If the permission is still missing, the flag stays set so a later activation can try
        // again.
        if (!_installer.CanRequestPackageInstalls())
            return;

        // Cleared before awaiting, so repeated Activated events can't start duplicate runs.
        _awaitingPermissionReturn = false;

        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            // Checked again on the main thread because the state may have changed since the
            // earlier checks.
            if (_busy || InstallSucceeded)
                return;

            await RunUpdateFlowAsync(autoInstallAfterPermission: true);
        });
    }

    /// <summary>
    /// هنگام بسته شدن پاپ‌آپ، اشتراک رویداد بازگشت لغو و انتظار برای دسترسی پاک می‌شود.
    /// </summary>
    private void Popup_Closed(object? sender, EventArgs e)
    {
        // Detaching stops window activations from driving a popup that is no longer shown.
        UnsubscribeResume();
        _awaitingPermissionReturn = false;
    }

    /// <summary>
    /// راهنمای فعال‌سازی «منابع ناشناس» را نشان می‌دهد؛ اگر صفحه‌ای پیدا نشود، تنظیمات مستقیماً باز می‌شود.
    /// </summary>
    private async Task ShowUnknownSourcesGuideAsync()
    {
        try
        {
            // Looks for a host page in this order: the popup's parent page, then the first
            // window's page, then the application's MainPage.
            var hostPage = (this.Parent as Microsoft.Maui.Controls.Page)
                ?? Application.Current?.Windows?.FirstOrDefault()?.Page
                ?? Application.Current?.MainPage;

            if (hostPage is null)
            {
                _installer.OpenUnknownSourcesSettings();
                return;
            }

            var guidePopup = new UnknownSourcesGuidePopup(_installer);
            await hostPage.ShowPopupAsync(guidePopup, new CommunityToolkit.Maui.PopupOptions
            {
                PageOverlayColor = Colors.Black.WithAlpha(0.70f)
            });
        }
        catch
        {
            // If showing the guide fails, the settings screen is opened directly; a second failure
            // is swallowed so no error escapes the popup.
            try
            {
                _installer.OpenUnknownSourcesSettings();
            }
            catch
            {
                // هرگز متن خطا را برای کاربر باقی نمی‌گذاریم.
            }
        }
    }

    private void SetDownloadingUi(bool downloading)
    {
        UpdateButton.IsEnabled = !downloading;
        // Later stays disabled for forced updates even when not downloading.
        LaterButton.IsEnabled = !downloading && !_update.IsForced;

        UpdateButton.Text = downloading
            ? TextDownloading
            : _isDownloadedAndVerified
                ? TextReadyToInstall
                : TextBeforeDownload;
    }

    private void SetBusyUi(bool busy)
    {
        UpdateButton.IsEnabled = !busy;
        LaterButton.IsEnabled = !busy && !_update.IsForced;

        // The install text is restored only when a verified file exists and no install has
        // succeeded; otherwise the text set earlier in the flow stays.
        if (!busy && _isDownloadedAndVerified && !InstallSucceeded)
            UpdateButton.Text = TextReadyToInstall;
    }

    private void ShowStatus(string message)
    {
        StatusLabel.Text = message;
        StatusLabel.IsVisible = true;
    }

    /// <summary>
    /// وضعیت باید هر بار قبل از نمایش نتیجه پاک شود.
    /// </summary>
    private void ClearStatus()
    {
        // Called at the start of each run, so an old error is not left showing beside a new
        // attempt.
        StatusLabel.Text = string.Empty;
        StatusLabel.IsVisible = false;
    }
}
