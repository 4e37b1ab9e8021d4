// Stand-in for SkiaSharp.Extended.UI.Controls.Converters.SKLottieImageSourceConverter: a file name in XAML becomes an SKFileLottieImageSource.
using System.ComponentModel;
using System.Globalization;

namespace SkiaSharp.Extended.UI.Controls.Converters;

public sealed class SKLottieImageSourceConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) => sourceType == typeof(string);

    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) =>
        value is string file && !string.IsNullOrWhiteSpace(file)
            ? new SKFileLottieImageSource { File = file }
            : null;
}
