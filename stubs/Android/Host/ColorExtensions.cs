// Stand-in for MAUI's Android colour conversion (Microsoft.Maui.Platform.ColorExtensions.ToPlatform).
namespace Microsoft.Maui.Platform;

public static class AndroidColorExtensions
{
    public static global::Android.Graphics.Color ToPlatform(this Microsoft.Maui.Graphics.Color color)
    {
        color.ToRgba(out byte r, out byte g, out byte b, out byte a);
        return global::Android.Graphics.Color.Argb(a, r, g, b);
    }
}
