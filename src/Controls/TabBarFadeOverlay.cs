using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace MobApp.Controls;

/// <summary>
/// Gradient behind the floating tab bar: transparent at the top, fading into the page background
/// at the bottom so list rows do not show hard-edged under the bar.
/// </summary>
public class TabBarFadeOverlay : BoxView
{
    public TabBarFadeOverlay()
    {
        InputTransparent = true;
        ApplyTheme();
        Loaded += (_, _) =>
        {
            if (Microsoft.Maui.Controls.Application.Current is { } app)
            {
                app.RequestedThemeChanged -= OnThemeChanged;
                app.RequestedThemeChanged += OnThemeChanged;
            }
            ApplyTheme();
        };
        Unloaded += (_, _) =>
        {
            if (Microsoft.Maui.Controls.Application.Current is { } app)
                app.RequestedThemeChanged -= OnThemeChanged;
        };
    }

    private void OnThemeChanged(object? sender, AppThemeChangedEventArgs e) => ApplyTheme();

    private void ApplyTheme()
    {
        var page = PageBackground();
        Color = Colors.Transparent;
        Background = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
            GradientStops =
            {
                new GradientStop(page.WithAlpha(0f), 0f),
                new GradientStop(page.WithAlpha(0.85f), 0.6f),
                new GradientStop(page, 1f)
            }
        };
    }

    private static Color PageBackground()
    {
        var app = Microsoft.Maui.Controls.Application.Current;
        if (app?.Resources.TryGetValue("PageBackgroundColor", out var value) == true && value is Color c
            && app.RequestedTheme != AppTheme.Dark)
            return c;
        return app?.RequestedTheme == AppTheme.Dark ? Color.FromArgb("#121212") : Color.FromArgb("#F2F3F7");
    }
}
