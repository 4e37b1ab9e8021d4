// Stand-in for SkiaSharp.Views.Maui.Controls.Hosting.UseSkiaSharp on MauiAppBuilder.
using Microsoft.Maui.Hosting;

namespace SkiaSharp.Views.Maui.Controls.Hosting;

public static class AppHostBuilderExtensions
{
    /// <summary>
    /// Returns the builder unchanged, unlike SkiaSharp's method, which registers its view handlers.
    /// </summary>
    public static MauiAppBuilder UseSkiaSharp(this MauiAppBuilder builder) => builder;
}
