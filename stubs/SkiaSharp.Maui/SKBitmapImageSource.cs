// Stand-in for SkiaSharp.Views.Maui.Controls.SKBitmapImageSource: an ImageSource holding an SKBitmap.
using Microsoft.Maui.Controls;

namespace SkiaSharp.Views.Maui.Controls;

public sealed class SKBitmapImageSource : ImageSource
{
    public static readonly BindableProperty BitmapProperty =
        BindableProperty.Create(nameof(Bitmap), typeof(SKBitmap), typeof(SKBitmapImageSource));

    public SKBitmap? Bitmap
    {
        get => (SKBitmap?)GetValue(BitmapProperty);
        set => SetValue(BitmapProperty, value);
    }

    public override bool IsEmpty => Bitmap is null;
}
