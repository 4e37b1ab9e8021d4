using System;
using System.Net;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using MobApp.Services;
using MobApp.Views;

namespace MobApp;

public partial class App : Application
{
    // true while a popup is on screen — prevents stacking
    // a new popup every time another network or server error is reported.
    private static bool _popupIsShowing = false;

    public static IServiceProvider Services { get; private set; }

    public static event Action<Models.PaymentDeepLinkResult>? PaymentDeepLinkReceived;
    private bool _wasOfflineForPurchasedSync;
    private static Uri? _deferredDeepLinkUri;
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Threading.Tasks.TaskCompletionSource<Models.PaymentDeepLinkResult>>
        _pendingPayments = new();
    public App(IServiceProvider serviceProvider)
    {
        InitializeComponent();

        Services = serviceProvider;

        SyncThemeColors();
        RequestedThemeChanged += (_, _) => SyncThemeColors();

        Connectivity.ConnectivityChanged += OnConnectivityChanged;

        // هنگام اعلام قطع اینترنت، پاپ‌آپ هشدار شبکه نمایش داده می‌شود.
        NetworkEvents.NoInternet += _ =>
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await TryShowNoInternetPopupAsync();
            });
        };

        ApiEvents.OnApiError += (statusCode, authMode) =>
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                // Errors during the network grace period are ignored because startup handles
                // connectivity itself.
                if (AppStartupState.IsWithinNetworkGracePeriod)
                    return;

                // هشدار کلی قطع شبکه زیر بنر ریدایرکت نشان داده نمی‌شود
                if (AppStartupState.SuppressGlobalNoInternetPopup)
                    return;

                // اگر پاپ‌آپی همین الان روی صفحه است، پاپ‌آپ دیگری نشان نده
                if (_popupIsShowing)
                    return;

                // The flag is set before any await, so error reports queued on the main thread
                // behind this one return early instead of stacking a second popup.
                _popupIsShowing = true;

                string message = statusCode switch
                {
                    System.Net.HttpStatusCode.NotFound => "سرویس مورد نظر پیدا نشد.",
                    System.Net.HttpStatusCode.InternalServerError => "خطا در سرور.",
                    System.Net.HttpStatusCode.Unauthorized => "دسترسی غیرمجاز.",
                    System.Net.HttpStatusCode.ServiceUnavailable => "سرور در دسترس نیست.",
                    System.Net.HttpStatusCode.RequestTimeout => "سرور پاسخ نداد.",
                    _ => "خطا در ارتباط با سرور."
                };

                var popup = new Views.Popups.CustomAlertPopup(
                    title: "خطا",
                    message: message,
                    showYes: true,
                    showNo: false,
                    yesText: "باشه",
                    noText: "خیر",
                    yesColor: Color.FromArgb("#FFC62828"),
                    noColor: null,
                    titleColor: Color.FromArgb("#FFC62828"),
                    messageColor: null,
                    lottieSource: null
                );

                // لغو JWT فقط روی درخواست‌های مجوزدار
                if (statusCode == System.Net.HttpStatusCode.Unauthorized
                    && authMode == ApiService.ApiAuthMode.Authorized)
                {
                    // The flag is cleared here because this branch shows no popup. Leaving it true
                    // would suppress every later error and no-internet popup.
                    _popupIsShowing = false;
                    Microsoft.Maui.Storage.SecureStorage.Remove("jwt");
                    Utilities.JwtAccess.Invalidate();
                    MobApp.Services.LastKnownProfileStore.Clear();
                    await UserSessionCleanup.ClearPurchasedProductsCacheAsync();
                    var mainTabs = Services.GetService<ViewModels.MainTabsViewModel>();
                    if (mainTabs != null)
                        mainTabs.CurrentTab = "homepage";
                    await SwitchMainPageWithFadeAsync(new NavigationPage(Services.GetRequiredService<LoginPage>()), 300);
                    return;
                }

                try
                {
                    await Application.Current!.MainPage!.ShowPopupAsync(
                        popup,
                        new CommunityToolkit.Maui.PopupOptions
                        {
                            PageOverlayColor = Colors.Black.WithAlpha(0.7f)
                        });
                }
                finally
                {
                    // The flag is cleared once the popup has been dismissed, or when showing it
                    // threw.
                    _popupIsShowing = false;
                }
            });
        };

        // The loading page must be MainPage before startup runs, because the fade logic and the
        // popup-host checks both recognise StartupLoadingPage.
        MainPage = Services.GetRequiredService<Views.StartupLoadingPage>();

        var connectivityState = Services.GetRequiredService<ConnectivityStateService>();
        connectivityState.ApplyColdStartNetworkSnapshot();
        // This records the baseline offline state, so the handler below can tell a real
        // offline-to-online transition apart from a repeated online notification.
        _wasOfflineForPurchasedSync = connectivityState.IsOffline;
        connectivityState.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(ConnectivityStateService.IsOffline))
                return;

            // The purchased cache is synced only on the offline-to-online edge, not on every
            // IsOffline change.
            if (_wasOfflineForPurchasedSync && !connectivityState.IsOffline)
                SchedulePurchasedCacheSyncIfAuthenticated();

            // The state is saved before the early return, so the next change is compared against
            // the latest value whether it went online or offline.
            _wasOfflineForPurchasedSync = connectivityState.IsOffline;

            // The no-internet popup is requested only when the state has just gone offline.
            if (!connectivityState.IsOffline)
                return;

            MainThread.BeginInvokeOnMainThread(async () => { await TryShowNoInternetPopupAsync(); });
        };

        // Startup runs fire-and-forget so the constructor can return. Task.Yield in
        // BeginStartupAsync defers CheckAuth until after construction completes.
        _ = BeginStartupAsync();

        // اگر VPN فعال باشد هشدار را نشان بده
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (VpnService.IsVpnActive())
            {
                await ShowVpnWarningAsync(Application.Current!.MainPage!);
            }
        });
    }

    // هشدار VPN روی صفحه‌ی داده‌شده
    internal static async Task ShowVpnWarningAsync(Page host)
    {
        var popup = new Views.Popups.CustomAlertPopup(
            title: "",
            message: "برای ادامه، لطفاً VPN را خاموش کنید.",
            showYes: true,
            showNo: false,
            yesText: "باشه",
            noText: "خیر",
            yesColor: Colors.DarkRed,
            noColor: null,
            titleColor: Color.FromArgb("#FF555555"),
            messageColor: null,
            lottieSource: "warning.json");
        await host.ShowPopupAsync(popup,
            new CommunityToolkit.Maui.PopupOptions
            {
                PageOverlayColor = Colors.Black.WithAlpha(0.7f)
            });
    }

    // وقتی اپ در پس‌زمینه می‌رود، پیشرفت پخش روی دیسک هم می‌نشیند —
    // حتی اگر اندروید بدون OnDisappearing پروسه را بکشد.
    protected override void OnSleep()
    {
        base.OnSleep();
        // Playback position is written here because Android may kill the process in the background
        // without calling OnDisappearing.
        Views.PlayerPage.FlushActivePlaybackPosition();
    }

    // هنگام برگشت به اپ، وضعیت اتصال دوباره بررسی می‌شود
    protected override void OnResume()
    {
        base.OnResume();

        // OnResume can run before the constructor has assigned Services.
        if (Services is null)
            return;

        Services.GetService<ConnectivityStateService>()?.HandleAppResume();
    }

    private void SyncThemeColors()
    {
        bool isDark = RequestedTheme == AppTheme.Dark;

        Resources["NewsBannerAccentColor"] = isDark
            ? Color.FromArgb("#350066")
            : Color.FromArgb("#FFFFFF");

        // System bar colours are applied on the main thread, and this method also runs from the
        // theme-changed event.
        MainThread.BeginInvokeOnMainThread(Utilities.SystemBarsAppearanceHelper.ApplyForCurrentTheme);
    }

    private static void OnConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
    {
        var access = e.NetworkAccess;

        if (ConnectivityStateService.IsNetworkOnline(access))
        {
            NetworkEvents.NotifyConnectivityRestored();
        }
        else if (ConnectivityStateService.IsConfirmedNoNetwork(access)
                 || !ConnectivityStateService.HasActiveNetworkInterface())
        {
            // Fires only when no network is confirmed (or there is no active interface).
            NetworkEvents.NotifyConnectivityLost();
        }

        Services?.GetService<ConnectivityStateService>()?.UpdateFromNetworkAccess(access);
    }

    // صفحه میزبان پاپ‌آپ — ترجیحاً صفحه فعلی Shell، وگرنه صفحه اصلی اپ
    private static Page? GetPopupHostPage()
    {
        return Shell.Current?.CurrentPage ?? Application.Current?.MainPage;
    }

    // اگر میزبان واقعی محتوا نداشته باشد، CommunityToolkit پاپ‌آپ هشدار اینترنت را برنمی‌گرداند و blocker می‌ماند.
    private static bool IsStableNoInternetPopupHost(Page? host)
    {
        if (host is null)
            return false;

        // The loading page is refused as a host, so the no-internet popup waits until a real page
        // is showing.
        if (host is StartupLoadingPage)
            return false;

        // A NavigationPage that still wraps the loading page is refused for the same reason.
        if (host is NavigationPage nav && nav.CurrentPage is StartupLoadingPage)
            return false;

        return true;
    }

    // هر بار که UI یا اندروید «قطع اینترنت» را اعلام می‌کند،
    // اگر پاپ‌آپ شبکه باز نیست و کول‌استارت تمام شده، همچنان نمایش داده می‌شود.
    private static async Task TryShowNoInternetPopupAsync()
    {
        if (Application.Current is null)
            return;

        if (AppStartupState.SuppressGlobalNoInternetPopup)
            return;

        // هنگام کول‌استارت هرگز پاپ‌آپ شبکه نشان نده
        if (AppStartupState.IsColdStart)
            return;

        if (!NetworkEvents.CanShowNoInternetPopup)
            return;

        // اگر پاپ‌آپ همین الان روی صفحه است، دوباره نشان نده
        if (_popupIsShowing)
            return;

        var host = GetPopupHostPage();
        if (!IsStableNoInternetPopupHost(host))
            return;

        // Claiming the shared slot comes after every local check, so a skipped attempt does not
        // use up the slot. A failed show releases it in the catch below.
        if (!NetworkEvents.TryMarkNoInternetPopupShown())
            return;

        _popupIsShowing = true;

        try
        {
            var wifiCheck = new Views.Popups.WifiCheck();
            await host!.ShowPopupAsync(
                wifiCheck,
                new CommunityToolkit.Maui.PopupOptions
                {
                    PageOverlayColor = Colors.Black.WithAlpha(0.7f)
                });
        }
        catch (Exception)
        {
            // اگر نمایش پاپ‌آپ شکست خورد، slot آزاد می‌شود تا رویداد بعدی امتحان کند
            NetworkEvents.AbandonNoInternetPopupAttempt();
        }
        finally
        {
            // The flag is cleared in finally, so a thrown ShowPopupAsync cannot leave every later
            // popup suppressed.
            _popupIsShowing = false;
        }
    }

    public static void GoToMainShell(IServiceProvider sp)
    {
        // fire-and-forget
        _ = SwitchMainPageWithFadeAsync(sp.GetRequiredService<AppShell>(), 300);
    }

    // به‌روزرسانی کش محصولات خریداری‌شده‌ی کاربر را زمان‌بندی می‌کند
    public static void SchedulePurchasedCacheSync(int userId)
    {
        // A non-positive or missing user id schedules nothing.
        if (userId <= 0)
            return;

        if (Services is null)
            return;

        Services.GetService<IPurchasedProductsCacheService>()?.ScheduleEnsurePurchasedCacheFresh(userId);
    }

    private static void SchedulePurchasedCacheSyncIfAuthenticated()
    {
        // The JWT is read off the UI thread. Any failure is swallowed, so a failed sync cannot
        // crash the connectivity handler that called this.
        _ = Task.Run(async () =>
        {
            try
            {
                var jwt = await Utilities.JwtAccess.GetAsync().ConfigureAwait(false);

                if (string.IsNullOrWhiteSpace(jwt))
                    return;

                var userId = Utilities.JwtHelper.GetUserId(jwt);

                if (userId is > 0)
                    SchedulePurchasedCacheSync(userId.Value);
            }
            catch
            {
                // Fire-and-forget
            }
        });
    }

    private async Task BeginStartupAsync()
    {
        await Task.Yield();
        // CheckAuth is async void, so its exceptions are not observed by this method.
        CheckAuth();
    }


    private static Color GetThemePageBackground()
    {
        return Application.Current?.RequestedTheme == AppTheme.Dark
            ? Color.FromArgb("#242424")
            : Color.FromArgb("#f2f3f7");
    }

    private static void PreparePageForTransition(Page page)
    {
        // The loading page keeps its own background.
        if (page is StartupLoadingPage)
            return;

        if (page is NavigationPage np)
        {
            var bg = np.CurrentPage?.BackgroundColor;
            // A NavigationPage takes its inner page's colour, so the wrapper does not show a
            // different colour around it during the fade. Transparent or missing colours fall back
            // to the theme colour.
            if (bg != null && bg != Colors.Transparent)
                np.BackgroundColor = bg;
            else
                np.BackgroundColor = GetThemePageBackground();
            return;
        }

        if (page.BackgroundColor == null || page.BackgroundColor == Colors.Transparent)
            page.BackgroundColor = GetThemePageBackground();
    }

    // تعویض صفحه اصلی با افکت محو شدن
    public static async Task SwitchMainPageWithFadeAsync(Page newMainPage, uint duration = 300)
    {
        if (Application.Current == null)
            return;

        // پیش‌آماده‌سازی قبل از مچ
        PreparePageForTransition(newMainPage);

        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var oldMainPage = Application.Current.MainPage;

            bool fromStartup = oldMainPage is StartupLoadingPage;

            // Startup نباید نامرئی شود تا بین لودینگ و صفحه بعد چشمک/پس‌زمینه‌ی دیگر ظاهر نشود
            uint fadeDuration = fromStartup ? 120u : duration;

            // محو کردن صفحه قدیمی (فقط در غیر startup)
            if (!fromStartup && oldMainPage != null)
            {
                try
                {
                    await oldMainPage.FadeTo(0, fadeDuration, Easing.CubicInOut);
                }
                catch { }
            }

            // مطمئن شدن از آماده بودن صفحه جدید قبل از مچ
            PreparePageForTransition(newMainPage);

            // صفحه جدید نامرئی شروع می‌شود
            newMainPage.Opacity = 0;

            // جایگزینی صفحه اصلی
            Application.Current.MainPage = newMainPage;

            // رنگ پنجره فعال = رنگ صفحه مقصد (نه صفحه قبل) تا فرش نامطابق سمت ریشه دیده نشود
            var transitionBg = newMainPage.BackgroundColor;
            if (newMainPage is NavigationPage navTarget)
            {
                var innerBg = navTarget.CurrentPage?.BackgroundColor;
                if (innerBg != null)
                    transitionBg = innerBg;
            }

            var activeWindow = Application.Current.Windows.FirstOrDefault();
            // The window's page is painted with the target page's colour, so a mismatched root
            // background is not visible while the new page fades in.
            if (activeWindow?.Page is Page wp
                && transitionBg != null
                && transitionBg != Colors.Transparent)
            {
                wp.BackgroundColor = transitionBg;
            }

            // یک فریم صبر برای اطمینان از چیدمان صفحه
            await Task.Delay(fromStartup ? 1 : 16);

            // fade-in صفحه جدید
            try
            {
                await newMainPage.FadeTo(1, fadeDuration, Easing.CubicInOut);
            }
            catch
            {
                // If the animation throws, opacity is set directly so the new page is not left
                // invisible.
                newMainPage.Opacity = 1;
            }
        });
    }

    private Task NavigateToAuthenticatedShellAsync()
    {
        return SwitchMainPageWithFadeAsync(Services.GetRequiredService<AppShell>(), 300);
    }

    // صدا زده می‌شود وقتی اندروید App Link را handle می‌کند
    protected override void OnAppLinkRequestReceived(Uri uri)
    {
        base.OnAppLinkRequestReceived(uri);
        HandlePaymentDeepLink(uri);
    }

    public static Task<Models.PaymentDeepLinkResult> WaitForPaymentDeepLinkAsync(
        string saleOrderId,
        CancellationToken cancellationToken = default)
    {
        // RunContinuationsAsynchronously keeps the waiter's continuation from running inline
        // inside TrySetResult, which is called on the deep-link path before the main-thread
        // dispatch.
        var tcs = new System.Threading.Tasks.TaskCompletionSource<Models.PaymentDeepLinkResult>(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

        // The indexer replaces any earlier waiter for the same saleOrderId, so only the most
        // recent caller receives the result from a matching link.
        _pendingPayments[saleOrderId] = tcs;

        if (cancellationToken.CanBeCanceled)
        {
            // Cancelling removes this waiter, not a newer one for the same order, and cancels the
            // returned task.
            cancellationToken.Register(() =>
            {
                _pendingPayments.TryRemove(KeyValuePair.Create(saleOrderId, tcs));
                tcs.TrySetCanceled(cancellationToken);
            });
        }

        return tcs.Task;
    }

    public static void HandlePaymentDeepLink(Uri uri)
    {
        if (!string.Equals(uri.Scheme, "fenrovia", StringComparison.OrdinalIgnoreCase))
            return;
        if (!string.Equals(uri.Host, "paymentresult", StringComparison.OrdinalIgnoreCase))
            return;

        // جلوگیری از پردازش تکراری یک لینک
        var incomingSaleId = GetQueryParam(uri, "saleOrderId") ?? string.Empty;
        // Dedup runs before the deferral below, so a link repeated during cold start is filtered
        // here. The id is marked processed only after handling finishes on the main thread.
        if (!PaymentDeepLinkDedup.ShouldProcess(incomingSaleId))
            return;

        // اگر اپ هنوز آماده نشده (کول‌استارت)، به تعویق انداخته و بعداً پردازش می‌کنیم
        if (Services is null || !AppStartupState.IsAppReady)
        {
            // Only one deferred link is kept, and a later link that arrives before the app is
            // ready replaces it.
            _deferredDeepLinkUri = uri;
            return;
        }

        ProcessPaymentDeepLinkCore(uri);
    }

    // صدا زده می‌شود وقتی کول‌استارت تکمیل شده است
    public static async Task CompleteStartupAndProcessDeferredDeepLinkAsync()
    {
        // The app is marked ready before the deferred link is taken, so any link arriving from
        // this point on is processed directly instead of being parked.
        AppStartupState.MarkAppReady();

        if (_deferredDeepLinkUri is null)
            return;

        var uri = _deferredDeepLinkUri;
        _deferredDeepLinkUri = null;

        // تأخیر کوتاه برای اطمینان از تکمیل نمایش MainPage قبل از پردازش پیوند
        await Task.Delay(300);

        MainThread.BeginInvokeOnMainThread(() =>
        {
            ProcessPaymentDeepLinkCore(uri);
        });
    }

    private static void ProcessPaymentDeepLinkCore(Uri uri)
    {
        var result = new Models.PaymentDeepLinkResult
        {
            Status = GetQueryParam(uri, "status") ?? string.Empty,
            SaleOrderId = GetQueryParam(uri, "saleOrderId") ?? string.Empty,
            Amount = long.TryParse(GetQueryParam(uri, "amount"), out var amt) ? amt : 0,
            Code = int.TryParse(GetQueryParam(uri, "code"), out var c) ? c : 0,
            PaymentType = GetQueryParam(uri, "type") ?? string.Empty
        };

        // A link without a saleOrderId cannot match a waiter or be deduplicated by id, so it is
        // dropped.
        if (string.IsNullOrWhiteSpace(result.SaleOrderId))
            return;

        // اگر کسی منتظر نتیجه‌ی این پرداخت است، فقط آن را resolve کن؛
        // در غیر این صورت recovery را اجرا کن.
        var hadActiveWaiter = _pendingPayments.TryRemove(result.SaleOrderId, out var pendingTcs);

        // The waiter is completed before the event is raised, and recovery runs below only when
        // nobody was waiting for this order.
        if (hadActiveWaiter)
            pendingTcs!.TrySetResult(result);

        MainThread.BeginInvokeOnMainThread(async () =>
        {
            PaymentDeepLinkReceived?.Invoke(result);

            if (!hadActiveWaiter)
            {
                try
                {
                    var recovery = Services?.GetService<PaymentRecoveryService>();

                    if (recovery is not null)
                        await recovery.TryRecoverFromDeepLinkAsync(result);
                }
                catch
                {
                }
            }

            // This runs even when recovery throws, because the empty catch swallows the exception.
            // A retried link for the same order is therefore filtered by ShouldProcess.
            PaymentDeepLinkDedup.MarkProcessed(result.SaleOrderId);
        });
    }

    private static string? GetQueryParam(Uri uri, string key)
    {
        if (string.IsNullOrEmpty(uri.Query))
            return null;

        // Example: the query "?status=ok&amount=1500" with key "amount" gives "1500". A bare
        // "flag" with no '=' gives an empty string, and an absent key gives null. Keys are matched
        // case-insensitively, and the first match wins.
        var pairs = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries);

        foreach (var pair in pairs)
        {
            // A limit of 2 keeps any '=' inside the value, so "a=b=c" yields "b=c".
            var parts = pair.Split('=', 2);

            if (parts.Length == 0)
                continue;

            if (!string.Equals(Uri.UnescapeDataString(parts[0]), key, StringComparison.OrdinalIgnoreCase))
                continue;

            return parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : string.Empty;
        }

        return null;
    }

    // ─── CheckAuth ────────────────────────────────────────────────────────────

    /// <summary>
    /// OFFLINE FIRST auth bootstrap.
    ///
    /// Timeout/network error → trust the local JWT, restore session,
    /// enter authenticated shell in Offline mode.
    /// Only a confirmed 401 from the server clears the token.
    /// </summary>
    private async void CheckAuth()
    {
        var apiService         = Services.GetRequiredService<MobApp.Services.ApiService>();
        var configService      = Services.GetRequiredService<MobApp.Services.ConfigService>();
        var connectivityState  = Services.GetRequiredService<MobApp.Services.ConnectivityStateService>();
        var userService        = Services.GetRequiredService<MobApp.Services.IUserService>();

        var token = await Utilities.JwtAccess.GetAsync();

        // Local transport unavailable: skip the web handshake and start offline.
        if (ConnectivityStateService.IsLocalTransportUnavailable())
        {
            // When local transport is unavailable, the API is still initialised without the web
            // check, and any failure is ignored because offline entry does not depend on it.
            try { await apiService.InitializeAsync(configService, checkWeb: false); } catch { }
            await EnterColdStartOfflineAsync(connectivityState, userService, token);
            return;
        }

        try
        {
            await apiService.InitializeAsync(configService, checkWeb: true);
        }
        catch { /* Boot continues — user can always enter offline */ }

        // Transport is checked again after each slow step, because the network can drop while
        // initialisation or the update check is running.
        if (ConnectivityStateService.IsLocalTransportUnavailable())
        {
            await EnterColdStartOfflineAsync(connectivityState, userService, token);
            return;
        }

        // The update check runs only when the OS reports internet, and a failure inside it is
        // swallowed so launch continues.
        if (ConnectivityStateService.IsNetworkOnline(Connectivity.Current.NetworkAccess))
        {
            try
            {
                await TryHandleAppUpdateAsync();
            }
            catch
            {
                // Update failure must never block app launch
            }
        }

        if (ConnectivityStateService.IsLocalTransportUnavailable())
        {
            await EnterColdStartOfflineAsync(connectivityState, userService, token);
            return;
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            // Startup is marked complete before navigating to login, so a payment link parked
            // during cold start is still processed.
            await CompleteStartupAndProcessDeferredDeepLinkAsync();
            await SwitchMainPageWithFadeAsync(
                new NavigationPage(Services.GetRequiredService<LoginPage>()), 300);
            return;
        }

        var profileResult = await apiService.TryGetAsync<Shared.Auth.AuthUserDTO>(
            "api/users/getProfile",
            showErrors: false,
            authMode: MobApp.Services.ApiService.ApiAuthMode.Authorized);

        switch (profileResult.Outcome)
        {
            // A Success with null Data matches no case and falls through to the login page.
            case MobApp.Services.ApiCallOutcome.Success when profileResult.Data != null:
                ApplyProfile(userService, profileResult.Data);
                MobApp.Services.LastKnownProfileStore.Save(profileResult.Data);
                connectivityState.SetOfflineSession(false);
                await CompleteStartupAndProcessDeferredDeepLinkAsync();
                await NavigateToAuthenticatedShellAsync();
                SchedulePurchasedCacheSync(userService.UserId);
                return;

            case MobApp.Services.ApiCallOutcome.NetworkError:
            case MobApp.Services.ApiCallOutcome.ServerError:
            case MobApp.Services.ApiCallOutcome.Cancelled:
                // Server timeout/cancel does NOT mean invalid session (only confirmed 401 does).
                if (TryRestoreOfflineUser(userService, token))
                {
                    // Enter Offline mode when there is no internet
                    // or the API could not be reached at all
                    bool enterOffline = connectivityState.IsOffline
                        || ConnectivityStateService.IsLocalTransportUnavailable()
                        || ConnectivityStateService.OsDoesNotClaimInternet()
                        || profileResult.Outcome == MobApp.Services.ApiCallOutcome.NetworkError;
                    connectivityState.SetOfflineSession(enterOffline);
                    await CompleteStartupAndProcessDeferredDeepLinkAsync();
                    await NavigateToAuthenticatedShellAsync();
                    SchedulePurchasedCacheSync(userService.UserId);

                    if (enterOffline)
                    {
                        // The 50 ms wait lets the shell replace the loading page first, because
                        // the popup is refused while the loading page is the host.
                        await Task.Delay(50);
                        await TryShowNoInternetPopupAsync();
                    }
                    return;
                }
                // If even the JWT yields no user, startup falls through to login.
                break;

            // Only a confirmed 401 clears the JWT, the cached profile and the purchased cache
            // before falling through to login.
            case MobApp.Services.ApiCallOutcome.Unauthorized:
                Microsoft.Maui.Storage.SecureStorage.Remove("jwt");
                Utilities.JwtAccess.Invalidate();
                MobApp.Services.LastKnownProfileStore.Clear();
                await UserSessionCleanup.ClearPurchasedProductsCacheAsync();
                break;
        }

        await CompleteStartupAndProcessDeferredDeepLinkAsync();
        await SwitchMainPageWithFadeAsync(
            new NavigationPage(Services.GetRequiredService<LoginPage>()), 300);
    }

    private async Task EnterColdStartOfflineAsync(
        ConnectivityStateService connectivityState,
        IUserService userService,
        string? token)
    {
        // Offline mode is set even without a token, so the login page starts in offline mode.
        connectivityState.SetOfflineSession(true);

        // With a usable token the user enters the shell offline; otherwise the user gets login
        // plus the no-internet popup.
        if (!string.IsNullOrWhiteSpace(token) && TryRestoreOfflineUser(userService, token))
        {
            await CompleteStartupAndProcessDeferredDeepLinkAsync();
            await NavigateToAuthenticatedShellAsync();
            SchedulePurchasedCacheSync(userService.UserId);
            await Task.Delay(50);
            await TryShowNoInternetPopupAsync();
            return;
        }

        await CompleteStartupAndProcessDeferredDeepLinkAsync();
        await SwitchMainPageWithFadeAsync(
            new NavigationPage(Services.GetRequiredService<LoginPage>()), 300);
        await Task.Delay(50);
        await TryShowNoInternetPopupAsync();
    }

    // ─── App Update check ────────────────────────────────────────────────────

    /// <summary>
    /// Runs after API init, before MainShell is shown (during loading).
    /// Shows AppUpdatePopup if a newer build exists on the API.
    /// Does nothing if no update information is available.
    /// </summary>
    private async Task TryHandleAppUpdateAsync()
    {
        var updateService = Services.GetRequiredService<AppUpdateService>();
        var response      = await updateService.CheckForUpdateAsync();

        if (response == null)
            return;

        // The update popup is hosted on the loading page, which is still MainPage at this point.
        var host = Application.Current?.MainPage;
        if (host == null)
            return;

        var downloadService = Services.GetRequiredService<AppUpdateDownloadService>();
        var installer       = Services.GetRequiredService<IAppUpdateInstaller>();

        var popup = new Views.Popups.AppUpdatePopup(response, downloadService, installer);

        await host.ShowPopupAsync(popup, new CommunityToolkit.Maui.PopupOptions
        {
            PageOverlayColor = Colors.Black.WithAlpha(0.7f)
        });
    }

    // ─── Helpers ─────────────────────────────────────────────────────────────

    private static void ApplyProfile(IUserService userService, Shared.Auth.AuthUserDTO profile)
    {
        userService.SetUser(
            profile.Id,
            profile.UserTitle,
            profile.UserCredit,
            profile.UserMemberCode,
            profile.UserName
        );
    }

    /// <summary>
    /// On no-internet startup, restore the session from the last-known profile.
    /// If not available, fall back to the user ID from the JWT payload.
    /// Returns false only if even the JWT is unreadable.
    /// </summary>
    private static bool TryRestoreOfflineUser(IUserService userService, string jwt)
    {
        // A cached full profile is preferred. The JWT fallback restores only the id and name, with
        // an empty title, zero credit and no member code.
        var cached = MobApp.Services.LastKnownProfileStore.Load();

        if (cached != null)
        {
            ApplyProfile(userService, cached);
            return true;
        }

        // Fallback: at least show the correct user ID from the JWT.
        var userId = Utilities.JwtHelper.GetUserId(jwt);
        // A null or non-positive id from the JWT makes the restore fail, which sends the user to
        // login.
        if (userId is > 0)
        {
            userService.SetUser(userId.Value, string.Empty, 0, string.Empty,
                Utilities.JwtHelper.GetUserName(jwt) ?? string.Empty);
            return true;
        }

        return false;
    }
}
