// Stand-in for CommunityToolkit.Maui.Behaviors.TouchBehavior (only DefaultScale, as the app's XAML sets it).
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui.Behaviors;

public class TouchBehavior : Behavior<VisualElement>
{
    public static readonly BindableProperty DefaultScaleProperty =
        BindableProperty.Create(nameof(DefaultScale), typeof(double), typeof(TouchBehavior), 1.0);

    public double DefaultScale
    {
        get => (double)GetValue(DefaultScaleProperty);
        set => SetValue(DefaultScaleProperty, value);
    }
}
