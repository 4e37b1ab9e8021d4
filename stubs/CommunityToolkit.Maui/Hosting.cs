// Stand-in for CommunityToolkit.Maui's MauiAppBuilder setup calls (UseMauiCommunityToolkit, UseMauiCommunityToolkitMediaElement).
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui;

public static class AppBuilderExtensions
{
    /// <summary>
    /// Registers nothing in this stub, unlike the toolkit's real call, which adds its handlers and
    /// services.
    /// </summary>
    public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;

    public static MauiAppBuilder UseMauiCommunityToolkitMediaElement(this MauiAppBuilder builder) => builder;
}
