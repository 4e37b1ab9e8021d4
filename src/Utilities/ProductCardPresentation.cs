using Microsoft.Maui.Graphics;

namespace MobApp.Utilities;

/// <summary>
/// Theme colours of the product cards, read once per theme so cards do not look them up on every
/// rebuild; call <see cref="CaptureTheme"/> when the app theme changes.
/// </summary>
public static class ProductCardPresentation
{
    private static bool _captured;

    public static Color CardBackground { get; private set; } = Colors.White;
    public static Color TitleColor { get; private set; } = Colors.Black;
    public static Color MutedColor { get; private set; } = Colors.Gray;
    public static Color AccentColor { get; private set; } = Color.FromArgb("#5D189F");

    public static void CaptureTheme()
    {
        var dark = Microsoft.Maui.Controls.Application.Current?.RequestedTheme == AppTheme.Dark;
        CardBackground = dark ? Color.FromArgb("#1E1528") : Colors.White;
        TitleColor = dark ? Colors.White : Color.FromArgb("#1C1C1C");
        MutedColor = dark ? Color.FromArgb("#9A8AAD") : Color.FromArgb("#6E6E6E");
        AccentColor = dark ? Color.FromArgb("#E1BEE7") : Color.FromArgb("#5D189F");
        _captured = true;
    }

    /// <summary>Captures the theme on first use.</summary>
    public static void EnsureCaptured()
    {
        if (!_captured)
            CaptureTheme();
    }
}
