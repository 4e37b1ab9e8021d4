// Stand-in for CommunityToolkit.Maui.Extensions' BackgroundColorTo animation.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace CommunityToolkit.Maui.Extensions;

public static class ColorAnimationExtensions
{
    public static Task<bool> BackgroundColorTo(this VisualElement element, Color color, uint rate = 16, uint length = 250, Easing? easing = null)
    {
        var from = element.BackgroundColor ?? Colors.Transparent;
        var done = new TaskCompletionSource<bool>();
        element.Animate(nameof(BackgroundColorTo), t => element.BackgroundColor = Color.FromRgba(
                from.Red + (color.Red - from.Red) * t,
                from.Green + (color.Green - from.Green) * t,
                from.Blue + (color.Blue - from.Blue) * t,
                from.Alpha + (color.Alpha - from.Alpha) * t),
            rate, length, easing, (_, cancelled) => done.TrySetResult(!cancelled));
        return done.Task;
    }
}
