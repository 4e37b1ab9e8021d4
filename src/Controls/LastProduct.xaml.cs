/*
 * A reusable view exposing a bindable product and tap command for XAML bindings, and letting its
 * host switch the badge's looping animation on or off.
 */
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Shared.Products;
using SkiaSharp.Extended.UI.Controls;

namespace MobApp.Controls;

public partial class LastProduct : ContentView
{
    public static readonly BindableProperty ProductProperty =
        BindableProperty.Create(nameof(Product), typeof(ProductsDto), typeof(LastProduct));

    /// <summary>
    /// No default value is given, so TapCommand reads null until bound, despite its non-nullable
    /// type.
    /// </summary>
    public static readonly BindableProperty TapCommandProperty =
        BindableProperty.Create(nameof(TapCommand), typeof(ICommand), typeof(LastProduct));

    public LastProduct()
    {
        InitializeComponent();
    }

    public ProductsDto? Product
    {
        get => (ProductsDto?)GetValue(ProductProperty);
        set => SetValue(ProductProperty, value);
    }

    public ICommand TapCommand
    {
        get => (ICommand)GetValue(TapCommandProperty);
        set => SetValue(TapCommandProperty, value);
    }

    public void SetLoopAnimationEnabled(bool enabled)
    {
        // Writes only when the flag differs, so repeated calls leave the animation untouched.
        if (BadgeLottie.IsAnimationEnabled != enabled)
            BadgeLottie.IsAnimationEnabled = enabled;
    }
}
