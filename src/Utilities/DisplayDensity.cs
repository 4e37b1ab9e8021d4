using Microsoft.Maui.Devices;

namespace MobApp.Utilities;

/// <summary>
/// Screen density (pixels per dip) read on the main thread and kept for background work, which
/// must not query display state itself.
/// </summary>
public static class DisplayDensity
{
    private static double _pixelsPerDip;

    /// <summary>0 until captured; readers fall back to their own default then.</summary>
    public static double PixelsPerDip => Volatile.Read(ref _pixelsPerDip);

    public static void CaptureIfMainThread()
    {
        if (!MainThread.IsMainThread)
            return;

        try
        {
            var density = DeviceDisplay.MainDisplayInfo.Density;
            if (density > 0)
                Volatile.Write(ref _pixelsPerDip, density);
        }
        catch
        {
        }
    }
}
