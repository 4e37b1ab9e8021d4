// Stand-in for CommunityToolkit.Maui.PopupOptions (the options a popup is shown with).
using Microsoft.Maui.Graphics;

namespace CommunityToolkit.Maui;

public class PopupOptions
{
    public Color PageOverlayColor { get; set; } = Colors.Transparent;
}
