/*
 * A reusable view that exposes a bindable product list and tap command for its XAML, and whose
 * "more" handler records a newest-products request in a shared service before switching the shell
 * to the products page.
 */
using Microsoft.Extensions.DependencyInjection;
using MobApp.Services;
using Shared.Products;
using System.Windows.Input;

namespace MobApp.Controls;

public partial class LatestProducts : ContentView
{
    private readonly ProductsNavigationIntent _productsNavigationIntent;

    public static readonly BindableProperty ItemsProperty =
        BindableProperty.Create(nameof(Items), typeof(IList<ProductsDto>), typeof(LatestProducts));

    public static readonly BindableProperty ItemTappedCommandProperty =
        BindableProperty.Create(nameof(ItemTappedCommand), typeof(ICommand), typeof(LatestProducts));

    public IList<ProductsDto> Items
    {
        get => (IList<ProductsDto>)GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    public ICommand ItemTappedCommand
    {
        get => (ICommand)GetValue(ItemTappedCommandProperty);
        set => SetValue(ItemTappedCommandProperty, value);
    }

    public LatestProducts()
    {
        InitializeComponent();
        // The parameterless constructor gets no injected services, so the intent comes from the
        // running app's container; this throws if the app, its handler or the registration is
        // missing.
        _productsNavigationIntent = Application.Current!.Handler.MauiContext!.Services.GetRequiredService<ProductsNavigationIntent>();
    }

    async void OnMoreTapped(object sender, TappedEventArgs e)
    {
        _productsNavigationIntent.RequestNewest();
        // The "//" prefix makes this an absolute route, replacing the current navigation stack.
        await Shell.Current.GoToAsync("//productspage");
    }
}
