namespace MobApp.Utilities;

/// <summary>
/// Top margin of a page's nav pill and bottom padding of pages without a tab bar, both from the
/// safe-area insets in dp.
/// </summary>
public static class NavBarLayoutHelper
{
    private const double NavBarBaseTopMargin = 8;
    private const double BottomEdgeExtraPadding = 20;

    /// <summary>
    /// While offline the banner above the page already clears the status bar, so only the base
    /// margin is kept.
    /// </summary>
    public static double GetNavBarTopMargin(bool isOffline) =>
        NavBarBaseTopMargin + (isOffline ? 0 : SafeAreaInsetsHelper.GetTopInset());

    public static double GetBottomEdgeScrollPadding() =>
        BottomEdgeExtraPadding + SafeAreaInsetsHelper.GetBottomInset();
}
