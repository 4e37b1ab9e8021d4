using Microsoft.Extensions.DependencyInjection;
using MobApp.Controls;
using MobApp.Services;

namespace MobApp.Utilities;

/// <summary>
/// Lays tab pages out around the system bars and the floating tab bar, from the safe-area insets
/// and <see cref="TabBarLayoutMetrics"/>.
/// </summary>
public static class PageLayoutHelper
{
    private const double TabBarBottomMargin = 10;
    private const double ScrollEndExtraSpace = 20;
    private const double TabBarFadeExtraHeight = 40;

    /// <summary>Same colours as the Shell background: Background in light, PrimaryDarkText in dark.</summary>
    public static Color GetThemePageBackground()
    {
        var isDark = Application.Current?.RequestedTheme == AppTheme.Dark;
        var key = isDark ? "PrimaryDarkText" : "Background";
        if (Application.Current?.Resources.TryGetValue(key, out var value) == true && value is Color color)
            return color;
        return isDark ? Color.FromArgb("#242424") : Color.FromArgb("#F2F3F7");
    }

    public static void ApplyThemePageBackground(Page page, VisualElement root)
    {
        var background = GetThemePageBackground();
        page.BackgroundColor = background;
        root.BackgroundColor = background;
    }

    /// <summary>
    /// The top grows by the status bar inset only while online; offline, the banner above the page
    /// already clears it.
    /// </summary>
    public static Thickness GetContentChromePadding(double horizontal, double vertical) =>
        new(horizontal, vertical + GetTopChromeInset(), horizontal, vertical);

    /// <summary>Room at the end of a scrolled list so its last row clears the floating tab bar.</summary>
    public static void ApplyScrollEndSpacer(BoxView spacer)
    {
        spacer.HeightRequest = GetFloatingTabBarClearance() + ScrollEndExtraSpace;
    }

    public static void ApplyTabBarFadeOverlay(TabBarFadeOverlay fade)
    {
        fade.HeightRequest = GetFloatingTabBarClearance() + TabBarFadeExtraHeight;
    }

    public static void ApplyFloatingTabBarMargin(CustomTabBar tabBar)
    {
        var horizontal = TabBarLayoutMetrics.HorizontalMargin;
        tabBar.Margin = new Thickness(horizontal, 0, horizontal, TabBarBottomMargin + SafeAreaInsetsHelper.GetBottomInset());
    }

    private static double GetFloatingTabBarClearance() =>
        TabBarLayoutMetrics.FloatingTabBarHeight + TabBarBottomMargin + SafeAreaInsetsHelper.GetBottomInset();

    private static double GetTopChromeInset()
    {
        var isOffline = App.Services?.GetService<ConnectivityStateService>()?.IsOffline ?? false;
        return isOffline ? 0 : SafeAreaInsetsHelper.GetTopInset();
    }
}
