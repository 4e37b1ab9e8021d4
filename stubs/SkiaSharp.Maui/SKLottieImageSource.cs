// Stand-in for SkiaSharp.Extended.UI.Controls.SKLottieImageSource and SKFileLottieImageSource (a Lottie animation named by file).
using System.ComponentModel;
using Microsoft.Maui.Controls;
using SkiaSharp.Extended.UI.Controls.Converters;

namespace SkiaSharp.Extended.UI.Controls;

[TypeConverter(typeof(SKLottieImageSourceConverter))]
public abstract class SKLottieImageSource : Element
{
}

public sealed class SKFileLottieImageSource : SKLottieImageSource
{
    public static readonly BindableProperty FileProperty =
        BindableProperty.Create(nameof(File), typeof(string), typeof(SKFileLottieImageSource));

    public string? File
    {
        get => (string?)GetValue(FileProperty);
        set => SetValue(FileProperty, value);
    }
}
