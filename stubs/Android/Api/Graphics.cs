// Stand-in for Mono.Android's Android.Graphics types (Color, Bitmap, drawables) used by the app.
using Android.Content;
using SkiaSharp;

namespace Android.Graphics
{
    public readonly struct Color : IEquatable<Color>
    {
        private readonly int _argb;

        public Color(int argb) => _argb = argb;

        public byte A => (byte)((uint)_argb >> 24);
        public byte R => (byte)(_argb >> 16);
        public byte G => (byte)(_argb >> 8);
        public byte B => (byte)_argb;

        public static Color Transparent => new(0);
        public static Color Gray => new(unchecked((int)0xFF888888));

        public int ToArgb() => _argb;

        public static Color Argb(int alpha, int red, int green, int blue)
            => new((alpha & 0xFF) << 24 | (red & 0xFF) << 16 | (green & 0xFF) << 8 | (blue & 0xFF));

        // Accepts #RRGGBB and #AARRGGBB, as Android's Color.parseColor does.
        public static Color ParseColor(string colorString)
        {
            if (colorString.Length is 7 or 9 && colorString[0] == '#'
                && uint.TryParse(colorString.AsSpan(1), System.Globalization.NumberStyles.HexNumber, null, out var v))
                return new Color(unchecked((int)(colorString.Length == 7 ? 0xFF000000 | v : v)));
            // Named colors such as "red" also end here, while Android's parseColor accepts a set
            // of color names.
            throw new ArgumentException("Unknown color: " + colorString);
        }

        public static implicit operator int(Color color) => color._argb;

        public bool Equals(Color other) => _argb == other._argb;
        public override bool Equals(object? obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => _argb;
        public override string ToString() => $"#{(uint)_argb:X8}";
    }

    public sealed class Bitmap : Java.Lang.Object
    {
        private SKBitmap? _pixels;

        internal Bitmap(SKBitmap pixels) => _pixels = pixels;

        public int Width => Pixels.Width;
        public int Height => Pixels.Height;
        public bool IsRecycled => _pixels is null;

        /// <summary>
        /// A recycled bitmap throws here, even for Width and Height; Android still returns the size
        /// after recycle, logging a warning.
        /// </summary>
        private SKBitmap Pixels => _pixels ?? throw new InvalidOperationException("Can't use a recycled bitmap");

        public void Recycle()
        {
            _pixels?.Dispose();
            _pixels = null;
        }

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            if (src.Width == dstWidth && src.Height == dstHeight)
                return src;
            var info = new SKImageInfo(dstWidth, dstHeight, src.Pixels.ColorType, src.Pixels.AlphaType);
            var sampling = filter ? new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None) : SKSamplingOptions.Default;
            return new Bitmap(src.Pixels.Resize(info, sampling));
        }
    }

    public static class BitmapFactory
    {
        public static Bitmap? DecodeByteArray(byte[] data, int offset, int length)
            => SKBitmap.Decode(data.AsSpan(offset, length)) is { } b ? new Bitmap(b) : null;

        public static Bitmap? DecodeFile(string pathName)
            => File.Exists(pathName) && SKBitmap.Decode(pathName) is { } b ? new Bitmap(b) : null;
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable : Java.Lang.Object
    {
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color) => Color = color;
        public Color Color { get; }
    }

    public enum ShapeType { Rectangle = 0, Oval = 1, Line = 2, Ring = 3 }

    public enum ClipDrawableOrientation { Horizontal = 1, Vertical = 2 }

    public class GradientDrawable : Drawable
    {
        public ShapeType Shape { get; private set; }
        public int Color { get; private set; }
        public float CornerRadius { get; private set; }

        public void SetShape(ShapeType shape) => Shape = shape;
        public void SetColor(int argb) => Color = argb;
        public void SetCornerRadius(float radius) => CornerRadius = radius;
    }

    public class ClipDrawable : Drawable
    {
        public ClipDrawable(Drawable? drawable, Android.Views.GravityFlags gravity, ClipDrawableOrientation orientation)
        {
            Drawable = drawable;
            Gravity = gravity;
            Orientation = orientation;
        }

        public Drawable? Drawable { get; }
        public Android.Views.GravityFlags Gravity { get; }
        public ClipDrawableOrientation Orientation { get; }
    }

    public class LayerDrawable : Drawable
    {
        private readonly Layer[] _layers;

        public LayerDrawable(Drawable[] layers) => _layers = layers.Select(d => new Layer(d)).ToArray();

        public int NumberOfLayers => _layers.Length;
        public Drawable GetDrawable(int index) => _layers[index].Drawable;
        public int GetId(int index) => _layers[index].Id;
        public int GetLayerHeight(int index) => _layers[index].Height;
        public Android.Views.GravityFlags GetLayerGravity(int index) => _layers[index].Gravity;

        public void SetId(int index, int id) => _layers[index].Id = id;
        public void SetLayerHeight(int index, int h) => _layers[index].Height = h;
        public void SetLayerGravity(int index, Android.Views.GravityFlags gravity) => _layers[index].Gravity = gravity;

        private sealed class Layer(Drawable drawable)
        {
            public Drawable Drawable { get; } = drawable;
            public int Id { get; set; } = -1;
            public int Height { get; set; } = -1;
            public Android.Views.GravityFlags Gravity { get; set; }
        }
    }

    public sealed class Icon : Java.Lang.Object
    {
        private Icon(int resId) => ResId = resId;
        public int ResId { get; }
        /// <summary>
        /// The context is ignored here; Android's createWithResource records the context's package
        /// name and uses it to resolve the resource.
        /// </summary>
        public static Icon CreateWithResource(Context context, int resId) => new(resId);
    }
}
