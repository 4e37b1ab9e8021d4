/*
 * Tracks top and bottom safe-area insets in dp for the current Android window and raises
 * InsetsChanged when they change. Attach installs a window-insets listener on the decor view once,
 * seeds the values from live insets or system dimension resources, and schedules three refreshes.
 * Each reading is converted from pixels, clamped against the platform status and navigation bar
 * heights, and then reduced by padding that the content view already applies. The two static
 * fields hold the shared result that GetTopInset and GetBottomInset return.
 */
using Android.Views;
using Android.Content;
using AndroidX.Core.View;

namespace MobApp.Utilities;

public static class SafeAreaInsetsHelper
{
    private static double _topInset;
    private static double _bottomInset;
    private static Android.Views.View? _attachedDecor;

    public static event Action? InsetsChanged;

    public static void Attach()
    {
        // Attaches once per DecorView, so a recreated activity's new window gets the listener too;
        // a null DecorView leaves it unattached so a later call can retry.
        var decor = Platform.CurrentActivity?.Window?.DecorView;
        if (decor is null || ReferenceEquals(decor, _attachedDecor))
            return;

        _attachedDecor = decor;
        ViewCompat.SetOnApplyWindowInsetsListener(decor, new InsetsListener());
        ViewCompat.RequestApplyInsets(decor);

        var insets = ViewCompat.GetRootWindowInsets(decor);
        if (insets is not null)
            UpdateFromInsets(insets, decor.Context!);
        else
            SeedFromResources(decor.Context!);

        // Re-reads the insets at once and again after 120 and 400 ms; a pass that finds live
        // insets goes through UpdateFromInsets, so unchanged values raise no event.
        decor.Post(Refresh);
        decor.PostDelayed(Refresh, 120);
        decor.PostDelayed(Refresh, 400);
    }

    public static void Refresh()
    {
        // Uses whichever activity is current, not the decor captured by Attach, and works even if
        // no listener was attached.
        var decor = Platform.CurrentActivity?.Window?.DecorView;
        if (decor is null)
            return;

        ViewCompat.RequestApplyInsets(decor);
        var insets = ViewCompat.GetRootWindowInsets(decor);
        if (insets is not null)
            UpdateFromInsets(insets, decor.Context!);
        else
            SeedFromResources(decor.Context!);
    }

    public static double GetTopInset() => _topInset;
    public static double GetBottomInset() => _bottomInset;

    private static void UpdateFromInsets(WindowInsetsCompat insets, Context context)
    {
        // A missing or zero density leaves the stored insets untouched and avoids a division by
        // zero.
        var density = context?.Resources?.DisplayMetrics?.Density ?? 0f;
        if (density <= 0)
            return;

        var statusBars = insets.GetInsets(WindowInsetsCompat.Type.StatusBars());
        var navBars = insets.GetInsets(WindowInsetsCompat.Type.NavigationBars());

        // Converts pixels to dp: a 96 px status bar at density 2.625 gives about 36.6 dp.
        var reportedTopDp = statusBars.Top / density;
        var reportedBottomDp = navBars.Bottom / density;

        var top = SanitizeTopInset(reportedTopDp, context);
        var bottom = SanitizeBottomInset(reportedBottomDp, context);
        ApplyOemDoubleInsetCorrection(context, density, ref top, ref bottom);

        // Changes under half a dp on both edges are ignored, so repeated dispatches of the same
        // insets do not raise InsetsChanged again.
        if (Math.Abs(_topInset - top) < 0.5 && Math.Abs(_bottomInset - bottom) < 0.5)
            return;

        _topInset = top;
        _bottomInset = bottom;
        InsetsChanged?.Invoke();
    }

    private static void SeedFromResources(Context context)
    {
        if (context is null)
            return;

        // Fallback when no live insets exist: the top uses the status bar height resource, and the
        // bottom uses the navigation bar resource unless gesture navigation is detected.
        var top = GetResourceDimensionDp(context, "status_bar_height");
        var bottom = IsGestureNavigation(context)
            ? 0
            : GetNavigationBarResourceDp(context);

        ApplyOemDoubleInsetCorrection(context, context.Resources?.DisplayMetrics?.Density ?? 1f, ref top, ref bottom);

        _topInset = top;
        _bottomInset = bottom;
        // Unlike UpdateFromInsets, this stores the values and notifies without the half-dp change
        // threshold.
        InsetsChanged?.Invoke();
    }

    /// <summary>
    /// OnePlus/OPPO (ColorOS) иногда отдают inset статус-бара = иконкам в области ClipView.
    /// На Android 12+ верхний контент (listHeader) уже ниже системного статус-бара — не добавляем inset дважды.
    /// На Android &lt;= 11 standalone DecorView даёт status_bar_height (24 на OnePlus), а не notch 40dp.
    /// </summary>
    private static double SanitizeTopInset(double reportedDp, Context context)
    {
        if (context is null)
            return Math.Max(0, reportedDp);

        var resourceTopDp = GetResourceDimensionDp(context, "status_bar_height");
        var reported = Math.Max(0, reportedDp);

        // On API 30 and below the resource height wins whenever it exists, and the reported value
        // is ignored.
        if (Android.OS.Build.VERSION.SdkInt <= Android.OS.BuildVersionCodes.R)
        {
            if (resourceTopDp > 0)
                return resourceTopDp;
            return reported;
        }

        if (resourceTopDp <= 0)
            return reported;

        // From here the reported value is clamped to the range from the resource height to that
        // height plus 12 dp: with a 24 dp resource, 20 becomes 24 and 40 becomes 36.
        if (reported < resourceTopDp)
            return resourceTopDp;

        var maxExtra = resourceTopDp + 12.0;
        if (reported > maxExtra)
            return maxExtra;

        return reported;
    }

    private static double SanitizeBottomInset(double reportedDp, Context context)
    {
        var reported = Math.Max(0, reportedDp);
        if (context is null)
            return reported;

        var navResourceDp = GetNavigationBarResourceDp(context);
        if (IsGestureNavigation(context))
        {
            // With gesture navigation the reported inset is capped at 24 dp and the resource
            // height is not consulted.
            return Math.Min(reported, 24);
        }

        if (navResourceDp <= 0)
            return reported;

        if (reported < navResourceDp)
            return navResourceDp;

        // Above the allowed margin (4 dp on API 30 and below, 8 dp on later releases) the value
        // falls back to the resource height, not to the margin: with a 48 dp resource on a newer
        // release, 52 stays 52 but 60 becomes 48.
        var maxExtra = navResourceDp + (Android.OS.Build.VERSION.SdkInt <= Android.OS.BuildVersionCodes.R ? 4.0 : 8.0);
        if (reported > maxExtra)
            return navResourceDp;

        return reported;
    }

    /// <summary>
    /// Двойной inset: сырой WindowInsets могут совпадать с физической областью под системными иконками (40dp),
    /// а на ContentPage/Shell уже есть padding (status+nav ~64dp). Смещаем иконки (верх) и поля ввода (низ).
    /// </summary>
    private static void ApplyOemDoubleInsetCorrection(Context? context, float density, ref double topDp, ref double bottomDp)
    {
        if (context is null || density <= 0)
            return;

        // A platform exception leaves topDp and bottomDp as they were sanitized, because they are
        // only written at the end.
        try
        {
            var root = Platform.CurrentActivity?.Window?.DecorView as ViewGroup;
            if (root is null)
                return;

            // Measures how much the content view's first child already pads, in dp, and treats
            // that as the part of each inset already consumed.
            var androidContent = root.FindViewById(Android.Resource.Id.Content) as ViewGroup;
            var contentChild = androidContent?.GetChildAt(0);
            double contentTopPad = (contentChild?.PaddingTop ?? 0) / density;
            double contentBottomPad = (contentChild?.PaddingBottom ?? 0) / density;

            var decorLocation = new int[2];
            root.GetLocationOnScreen(decorLocation);
            // If the decor view or the content child sits more than 4 dp below the top of the
            // screen, that offset counts as consumed top space and the whole bottom inset counts
            // as consumed, which later sets bottomDp to zero.
            if (decorLocation[1] > density * 4)
            {
                contentTopPad = Math.Max(contentTopPad, decorLocation[1] / density);
                contentBottomPad = Math.Max(contentBottomPad, bottomDp);
            }

            if (contentChild is not null)
            {
                var contentLocation = new int[2];
                contentChild.GetLocationOnScreen(contentLocation);
                if (contentLocation[1] > density * 4)
                {
                    contentTopPad = Math.Max(contentTopPad, contentLocation[1] / density);
                    contentBottomPad = Math.Max(contentBottomPad, bottomDp);
                }
            }

            // На ColorOS 10/11 Shell уже сдвигает весь контент (merged padding).
            // Дополнительный inset для Grid-станиц приводит к сдвигу header/минуса вверх.
            if (IsColorOsFamily() && Android.OS.Build.VERSION.SdkInt <= Android.OS.BuildVersionCodes.R)
            {
                topDp = 0;
                bottomDp = 0;
                return;
            }

            // Otherwise the consumed padding is subtracted and floored at zero: a 36 dp top with
            // 24 dp of padding leaves 12 dp.
            if (contentTopPad > 0.5)
                topDp = Math.Max(0, topDp - contentTopPad);

            if (contentBottomPad > 0.5)
                bottomDp = Math.Max(0, bottomDp - contentBottomPad);
        }
        catch
        {
            // Ignore — measured insets fallback
        }
    }

    private static bool IsColorOsFamily()
    {
        // Does a case-insensitive substring match over brand, manufacturer and model joined with
        // spaces; a hit on any one of the five names counts.
        var brandInfo = $"{Android.OS.Build.Brand} {Android.OS.Build.Manufacturer} {Android.OS.Build.Model}";
        var info = brandInfo.ToLowerInvariant();
        return info.Contains("oneplus") || info.Contains("oppo") || info.Contains("realme")
            || info.Contains("oxygen") || info.Contains("coloros");
    }

    private static bool IsGestureNavigation(Context? context)
    {
        try
        {
            // Looks up the platform integer resource by name; a missing resource or any exception
            // counts as non-gesture, and only the value 2 returns true.
            var mode = context?.Resources?.GetIdentifier("config_navBarInteractionMode", "integer", "android") ?? 0;
            if (mode <= 0)
                return false;
            return context!.Resources!.GetInteger(mode) == 2;
        }
        catch
        {
            return false;
        }
    }

    private static double GetResourceDimensionDp(Context context, string resourceName)
    {
        // Returns 0 when the platform dimen resource is absent; otherwise it returns the pixel
        // size divided by density, assuming a density of 1 when metrics are missing.
        var identifier = context?.Resources?.GetIdentifier(resourceName, "dimen", "android") ?? 0;
        if (identifier <= 0)
            return 0;

        var px = context!.Resources!.GetDimensionPixelSize(identifier);
        var density = context.Resources.DisplayMetrics?.Density ?? 1f;
        return px / density;
    }

    private static double GetNavigationBarResourceDp(Context context)
    {
        // Uses the same conversion as GetResourceDimensionDp, fixed to the navigation bar height
        // resource.
        var identifier = context?.Resources?.GetIdentifier("navigation_bar_height", "dimen", "android") ?? 0;
        if (identifier <= 0)
            return 0;

        var px = context!.Resources!.GetDimensionPixelSize(identifier);
        var density = context.Resources.DisplayMetrics?.Density ?? 1f;
        return px / density;
    }

    private sealed class InsetsListener : Java.Lang.Object, IOnApplyWindowInsetsListener
    {
        public WindowInsetsCompat OnApplyWindowInsets(Android.Views.View v, WindowInsetsCompat insets)
        {
            // Every dispatch to the decor view feeds UpdateFromInsets first; the default handling
            // still runs afterwards, and its result is what the listener returns.
            SafeAreaInsetsHelper.UpdateFromInsets(insets, v.Context!);
            return ViewCompat.OnApplyWindowInsets(v, insets);
        }
    }
}
