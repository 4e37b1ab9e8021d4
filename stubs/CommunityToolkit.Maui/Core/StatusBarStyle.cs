// Stand-in for CommunityToolkit.Maui.Core.StatusBarStyle.
namespace CommunityToolkit.Maui.Core;

public enum StatusBarStyle
{
    Default,
    LightContent,
    DarkContent,
}
