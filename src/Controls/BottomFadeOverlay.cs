using MobApp.Utilities;

namespace MobApp.Controls;

/// <summary>
/// Fade at the bottom edge of a page without a tab bar; its height follows the bottom inset.
/// </summary>
public class BottomFadeOverlay : TabBarFadeOverlay
{
    public void ApplyLayout()
    {
        HeightRequest = NavBarLayoutHelper.GetBottomEdgeScrollPadding() + 20;
    }
}
