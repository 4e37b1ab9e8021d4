// Stand-in for SkiaSharp.Views.Maui.Controls.SKCanvasView: InvalidateSurface raises PaintSurface on a SkiaSharp raster surface of the view's size.
using Microsoft.Maui.Controls;

namespace SkiaSharp.Views.Maui.Controls;

public class SKCanvasView : View
{
    public event EventHandler<SKPaintSurfaceEventArgs>? PaintSurface;

    public void InvalidateSurface()
    {
        var info = new SKImageInfo((int)Math.Ceiling(Width), (int)Math.Ceiling(Height));
        if (info.Width <= 0 || info.Height <= 0)
            return;
        using var surface = SKSurface.Create(info);
        OnPaintSurface(new SKPaintSurfaceEventArgs(surface, info));
    }

    protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e) => PaintSurface?.Invoke(this, e);
}
