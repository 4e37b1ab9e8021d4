// Stand-in for SkiaSharp.Extended.UI.Controls.SKLottieView: a plain view with the Lottie properties the app sets.
using Microsoft.Maui.Controls;

namespace SkiaSharp.Extended.UI.Controls;

/// <summary>
/// Nothing is drawn or played here, so Progress stays where it is set, unlike SkiaSharp's view,
/// which renders the animation and moves Progress as it plays.
/// </summary>
public class SKLottieView : View
{
    public static readonly BindableProperty SourceProperty =
        BindableProperty.Create(nameof(Source), typeof(SKLottieImageSource), typeof(SKLottieView));

    public static readonly BindableProperty IsAnimationEnabledProperty =
        BindableProperty.Create(nameof(IsAnimationEnabled), typeof(bool), typeof(SKLottieView), true);

    public static readonly BindableProperty RepeatCountProperty =
        BindableProperty.Create(nameof(RepeatCount), typeof(int), typeof(SKLottieView), 0);

    public static readonly BindableProperty ProgressProperty =
        BindableProperty.Create(nameof(Progress), typeof(TimeSpan), typeof(SKLottieView), TimeSpan.Zero);

    public SKLottieImageSource? Source
    {
        get => (SKLottieImageSource?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public bool IsAnimationEnabled
    {
        get => (bool)GetValue(IsAnimationEnabledProperty);
        set => SetValue(IsAnimationEnabledProperty, value);
    }

    public int RepeatCount
    {
        get => (int)GetValue(RepeatCountProperty);
        set => SetValue(RepeatCountProperty, value);
    }

    public TimeSpan Progress
    {
        get => (TimeSpan)GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }
}
