// Stand-in for CommunityToolkit.Maui.Views.MediaSource, FileMediaSource and UriMediaSource.
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui.Views;

public abstract class MediaSource : Element
{
    public static MediaSource FromFile(string? path) => new FileMediaSource { Path = path };

    public static MediaSource FromUri(string? uri) => new UriMediaSource { Uri = uri is null ? null : new Uri(uri) };

    public static MediaSource FromUri(Uri? uri) => new UriMediaSource { Uri = uri };
}

public sealed class FileMediaSource : MediaSource
{
    public static readonly BindableProperty PathProperty =
        BindableProperty.Create(nameof(Path), typeof(string), typeof(FileMediaSource));

    public string? Path
    {
        get => (string?)GetValue(PathProperty);
        set => SetValue(PathProperty, value);
    }
}

public sealed class UriMediaSource : MediaSource
{
    public static readonly BindableProperty UriProperty =
        BindableProperty.Create(nameof(Uri), typeof(Uri), typeof(UriMediaSource));

    public Uri? Uri
    {
        get => (Uri?)GetValue(UriProperty);
        set => SetValue(UriProperty, value);
    }
}
