/*
 * Styles the status and navigation bar icons as light or dark to match the app theme for the
 * current activity window. It sets the insets controller's appearance flags through reflection,
 * writes the older SystemUiVisibility flags as well, and then chooses a navigation bar color. A
 * device-family check limited to API 30 and below keeps the navigation icons non-light and gives
 * the bar a fixed tint in light theme. Every other case gets a transparent bar.
 */
using Android.OS;
using Android.Views;
using Android.Content.Res;
using AndroidX.Core.View;

namespace MobApp.Utilities;

/// <summary>Status/navigation bar icon color follows app theme (not a static #202020 bar).</summary>
public static class SystemBarsAppearanceHelper
{
    public static void ApplyForCurrentTheme()
    {
        var window = Platform.CurrentActivity?.Window;
        var decor = window?.DecorView;
        if (window is null || decor is null)
            return;

        // Any theme other than Dark, including an unspecified one, counts as light.
        var lightTheme = Application.Current?.RequestedTheme != AppTheme.Dark;
        var colorOsOld = IsColorOsFamily() && Build.VERSION.SdkInt <= BuildVersionCodes.R;

        var controller = WindowCompat.GetInsetsController(window, decor);
        if (controller is not null)
        {
            TrySetControllerBool(controller, nameof(WindowInsetsControllerCompat.AppearanceLightStatusBars), lightTheme);
            // Light navigation icons are requested only when the older device-family case does not
            // apply.
            TrySetControllerBool(controller, nameof(WindowInsetsControllerCompat.AppearanceLightNavigationBars), lightTheme && !colorOsOld);
        }

        ApplyLegacySystemUiFlags(decor, lightTheme, colorOsOld);

        // OnePlus/ColorOS 10–11: не полагаемся только на SystemUiVisibility.
        if (colorOsOld && lightTheme)
        {
            // A fixed ARGB color replaces transparency here; on API 29 and up, contrast
            // enforcement is turned off in both branches.
            window.SetNavigationBarColor(Android.Graphics.Color.Argb(179, 32, 32, 32));
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Q)
                window.NavigationBarContrastEnforced = false;
        }
        else
        {
            window.SetNavigationBarColor(Android.Graphics.Color.Transparent);
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Q)
                window.NavigationBarContrastEnforced = false;
        }
    }

    private static void TrySetControllerBool(WindowInsetsControllerCompat controller, string propertyName, bool value)
    {
        // Reflection covers both binding shapes. For AppearanceLightStatusBars it tries the
        // writable properties AppearanceLightStatusBars and appearanceLightStatusBars, then the
        // bool methods SetAppearanceLightStatusBars and setAppearanceLightStatusBars. If none of
        // them exists, the call does nothing.
        var type = controller.GetType();
        var lowerName = char.ToLowerInvariant(propertyName[0]) + propertyName.Substring(1);

        foreach (var candidate in new[] { propertyName, lowerName })
        {
            var property = type.GetProperty(candidate);
            if (property is not null && property.CanWrite)
            {
                property.SetValue(controller, value);
                return;
            }
        }

        foreach (var method in new[] { "Set" + propertyName, "set" + char.ToUpperInvariant(lowerName[0]) + lowerName.Substring(1) })
        {
            var setter = type.GetMethod(method, [typeof(bool)]);
            if (setter is not null)
            {
                setter.Invoke(controller, [value]);
                return;
            }
        }
    }

    private static void ApplyLegacySystemUiFlags(Android.Views.View decor, bool lightTheme, bool colorOsOld)
    {
        if (Build.VERSION.SdkInt < BuildVersionCodes.M)
            return;

        try
        {
            var flags = decor.SystemUiVisibility;
            // The layout flags are only ever added, never cleared, so content is laid out behind
            // the system bars; only the two light flags follow the theme.
            flags |= SystemUiFlags.LayoutStable | SystemUiFlags.LayoutHideNavigation | SystemUiFlags.LayoutFullscreen;

            if (lightTheme)
                flags |= SystemUiFlags.LightStatusBar;
            else
                flags &= ~SystemUiFlags.LightStatusBar;

            // The light navigation bar flag exists only from API 26, so older releases skip it.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                if (lightTheme && !colorOsOld)
                    flags |= SystemUiFlags.LightNavigationBar;
                else
                    flags &= ~SystemUiFlags.LightNavigationBar;
            }

            decor.SystemUiVisibility = flags;
        }
        catch
        {
            // Shell sets system bar colors; theme switching is best-effort on ColorOS.
        }
    }

    private static bool IsColorOsFamily()
    {
        // Uses the same brand match as in SafeAreaInsetsHelper: lower-cased brand, manufacturer
        // and model are checked for five substrings.
        var brandInfo = $"{Build.Brand} {Build.Manufacturer} {Build.Model}";
        var info = brandInfo.ToLowerInvariant();
        return info.Contains("oneplus") || info.Contains("oppo") || info.Contains("realme")
            || info.Contains("oxygen") || info.Contains("coloros");
    }
}
