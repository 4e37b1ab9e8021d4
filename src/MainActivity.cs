/*
 * Hosts the app's single Android activity. It draws content edge to edge with a background that
 * follows the theme, and it asks HardwareBackPressed subscribers to handle a back press before
 * default navigation runs. It passes payment-return deep links to App.HandlePaymentDeepLink from
 * both OnResume and OnNewIntent. It also runs the SMS user-consent flow: StartOtpListener
 * registers a static receiver, OnCreate sets the receiver's callback that opens the consent
 * screen, and OnActivityResult pulls out a four-digit code, sends it as OtpReceived and stops
 * listening.
 */
using Android.Content.PM;
using Android.Content.Res;
using Android.Runtime;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Gms.Auth.Api.Phone;
using Android.OS;
using Android.Util;
using AndroidX.Activity;
using AndroidX.Core.View;
using Microsoft.Maui.ApplicationModel;
using System.Text.RegularExpressions;
using MobApp.Services;
using MobApp.Utilities;
using MobApp.Views;

namespace MobApp;

[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true,
    LaunchMode = LaunchMode.SingleTask,
    ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
[IntentFilter(new[] { Android.Content.Intent.ActionView },
    Categories = new[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable },
    DataScheme = "fenrovia",
    DataHost = "paymentresult")]
public class MainActivity : MauiAppCompatActivity
{
    // Links the consent screen opened by OnCreate's callback to the result checked in
    // OnActivityResult.
    private const int OtpRequestCode = 1001;
    // Static so the static StartOtpListener and StopOtpListener share one registration; null means
    // nothing is registered.
    private static SmsResultReceiver? _smsReceiver;
    private OnBackPressedCallback? _hardwareBackCallback;
    // A subscriber returns true when it consumed the back press; the most recently added
    // subscriber is asked first.
    public static event Func<bool>? HardwareBackPressed;

    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        // Registered with this activity as lifecycle owner, so the dispatcher sends back presses
        // here while the activity is alive.
        _hardwareBackCallback = new HardwareBackCallback(this);
        OnBackPressedDispatcher.AddCallback(this, _hardwareBackCallback);
        WindowCompat.SetDecorFitsSystemWindows(Window, false);
        Window.SetStatusBarColor(Android.Graphics.Color.Transparent);
        Window.SetNavigationBarColor(Android.Graphics.Color.Transparent);
        // Contrast enforcement exists from API 29; turning it off stops the system from drawing a
        // scrim behind the transparent bars.
        if ((int)Build.VERSION.SdkInt >= 29)
        {
            Window.StatusBarContrastEnforced = false;
            Window.NavigationBarContrastEnforced = false;
        }
        ApplyWindowBackgroundForTheme();
        SystemBarsAppearanceHelper.ApplyForCurrentTheme();
        SafeAreaInsetsHelper.Attach();
        // Reapplied once queued work on the decor view has run and again 200 ms later, so the bar
        // appearance is set again after the view hierarchy is in place.
        Window?.DecorView?.Post(SystemBarsAppearanceHelper.ApplyForCurrentTheme);
        Window?.DecorView?.PostDelayed(SystemBarsAppearanceHelper.ApplyForCurrentTheme, 200);

        // Replaces any earlier handler. The receiver calls it to open the consent screen, and that
        // screen's result comes back in OnActivityResult.
        SmsResultReceiver.OnSmsLaunchConsent = (intent) =>
        {
            this.StartActivityForResult(intent, OtpRequestCode);
        };
    }
    protected override void OnPause()
    {
        PlayerPage.FlushActivePlaybackPosition();
        base.OnPause();
    }

    protected override void OnDestroy()
    {
        if (IsFinishing)
        {
            // Skipped when the system destroys the activity without finishing it, so playback is
            // only shut down on a real exit.
            PlayerPage.ShutdownActivePlaybackForAppExit();
        }
        base.OnDestroy();
    }

    protected override void OnResume()
    {
        base.OnResume();
        ApplyWindowBackgroundForTheme();
        SystemBarsAppearanceHelper.ApplyForCurrentTheme();
        SafeAreaInsetsHelper.Attach();
        SafeAreaInsetsHelper.Refresh();
        AppStartupState.MarkResumed();
        App.Services?.GetService<ConnectivityStateService>()?.HandleAppResume();
        // Handles a cold start, where the launch intent carries the link and OnNewIntent is not
        // called.
        var data = Intent?.Data;
        if (data is not null
            && string.Equals(data.Scheme, "fenrovia", StringComparison.OrdinalIgnoreCase)
            && string.Equals(data.Host, "paymentresult", StringComparison.OrdinalIgnoreCase))
        {
            // Process this return callback explicitly (cold-start/warm-start both)
            DispatchPaymentDeepLink(Intent);

            // Clear intent data to avoid repeated processing after pause/resume.
            Intent = new Intent(this, typeof(MainActivity));
        }
    }
    
    public override void OnBackPressed()
    {
        if (TryInvokeHardwareBackHandlers())
            return;

        base.OnBackPressed();
    }

    internal static bool TryInvokeHardwareBackHandlers()
    {
        // Copied to a local, so an unsubscribe between the null check and the loop cannot affect
        // this call.
        var handlers = HardwareBackPressed;
        if (handlers is null)
            return false;

        // Reversed so the latest subscriber runs first. A handler that throws is skipped and
        // counts as not handled.
        foreach (var handler in handlers.GetInvocationList().Cast<Func<bool>>().Reverse())
        {
            try
            {
                if (handler())
                    return true;
            }
            catch
            {
            }
        }

        return false;
    }

    private sealed class HardwareBackCallback : OnBackPressedCallback
    {
        private readonly MainActivity _activity;

        public HardwareBackCallback(MainActivity activity)
            : base(true)
        {
            _activity = activity;
        }

        public override void HandleOnBackPressed()
        {
            if (TryInvokeHardwareBackHandlers())
                return;

            // Disabled for the nested call, so the dispatcher passes over this callback and runs
            // the default behaviour instead of looping back here. The finally block re-enables it
            // so the next press is caught again.
            Enabled = false;
            try
            {
                _activity.OnBackPressedDispatcher.OnBackPressed();
            }
            finally
            {
                Enabled = true;
            }
        }
    }

    protected override void OnNewIntent(Intent? intent)
    {
        base.OnNewIntent(intent);
        // Set so the new data is visible while it is dispatched, then reset so the following
        // OnResume does not dispatch the same link again.
        Intent = intent;
        DispatchPaymentDeepLink(intent);
        // Prevent stale deep-link data from being replayed on subsequent lifecycle flows.
        Intent = new Intent(this, typeof(MainActivity));
    }

    private void ApplyWindowBackgroundForTheme()
    {
        if (Window is null)
            return;

        // Night mode comes from the current configuration; a missing UiMode counts as light.
        var isDark = Resources?.Configuration?.UiMode is { } uiMode &&
            ((uiMode & UiMode.NightMask) == UiMode.NightYes);

        var backgroundColorResId = isDark ? Resource.Color.page_background_dark : Resource.Color.page_background_light;
        // Colours the window behind the content, so areas under the transparent system bars match
        // the page theme.
        Window.SetBackgroundDrawable(new Android.Graphics.Drawables.ColorDrawable(new Android.Graphics.Color(GetColor(backgroundColorResId))));
    }

    private static void DispatchPaymentDeepLink(Intent? intent)
    {
        var data = intent?.Data;
        if (data is null)
            return;

        var scheme = data.Scheme;
        var host = data.Host;

        if (!string.Equals(scheme, "fenrovia", StringComparison.OrdinalIgnoreCase))
            return;

        // Accept host variants defensively in case platform normalizes the URI.
        if (!string.Equals(host, "paymentresult", StringComparison.OrdinalIgnoreCase))
            return;

        // Passes the full URI, query included, on to the app; the scheme and host checks above
        // turn away every other link.
        App.HandlePaymentDeepLink(new Uri(data.ToString() ?? string.Empty));
    }

    // متد برای شروع گوش دادن
    public static void StartOtpListener()
    {
        // Clears any earlier registration first, so repeated calls leave at most one receiver.
        StopOtpListener();

        var context = Android.App.Application.Context;
        var client = SmsRetriever.GetClient(context);
        // A null sender filter lets a consent message from any sender through.
        client.StartSmsUserConsent(null);

        _smsReceiver = new SmsResultReceiver();
        var filter = new IntentFilter(SmsRetriever.SmsRetrievedAction);

        // در اندروید 14 برای جلوگیری از خطای کرش باید فلگ وصل شدن برنامه به این اینتنت خصوصی مشخص شود
        // Exported so Play Services can reach it; its send permission keeps every other sender out.
        if ((int)Android.OS.Build.VERSION.SdkInt >= 33)
        {
            // The overload that takes flags is used from API 33; older versions fall back to the
            // one without it.
            context!.RegisterReceiver(_smsReceiver, filter, SmsRetriever.SendPermission, null, ReceiverFlags.Exported);
        }
        else
        {
            context!.RegisterReceiver(_smsReceiver, filter, SmsRetriever.SendPermission, null);
        }
    }

    public static void StopOtpListener()
    {
        if (_smsReceiver != null)
        {
            try
            {
                // Failures, such as a receiver already unregistered, are ignored; the field is
                // cleared either way so the next start begins fresh.
                Android.App.Application.Context!.UnregisterReceiver(_smsReceiver);
            }
            catch (Exception) { }
            finally { _smsReceiver = null; }
        }
    }

    protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
    {
        base.OnActivityResult(requestCode, resultCode, data);
        // A cancelled or refused consent skips extraction but still reaches StopOtpListener below.
        if (requestCode == OtpRequestCode && resultCode == Result.Ok)
        {
            // جستجوی ۴ رقم در پیامک پیدا شده
            var smsMessage = data.GetStringExtra(SmsRetriever.ExtraSmsMessage);
            // Takes the first run of four digits: "Code 123456" gives 1234 and "PIN 0427" gives
            // 0427.
            var match = Regex.Match(smsMessage!, @"\d{4}");

            if (match.Success)
            {
                var code = match.Value;

                // ارسال نتیجه به صفحه لاگین
                MessagingCenter.Send<object, string>(this, "OtpReceived", code);
            }
        }
        // پایان دادن به فرایند در هر حالت
        StopOtpListener();
    }
}
