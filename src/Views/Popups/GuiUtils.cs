using SkiaSharp.Extended.UI.Controls;

namespace MobApp.Views.Popups;

public static class GuiUtils
{
    /// <summary>Starts a Lottie view once from its first frame.</summary>
    public static Task PlayAnimationAsync(SKLottieView lottie)
    {
        return MainThread.InvokeOnMainThreadAsync(() =>
        {
            lottie.RepeatCount = 0;
            lottie.Progress = TimeSpan.Zero;
            lottie.IsAnimationEnabled = true;
        });
    }
}
