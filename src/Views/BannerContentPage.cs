using MobApp.Controls;
using MobApp.Services;
using MobApp.Utilities;
using Microsoft.Maui.ApplicationModel;

namespace MobApp.Views;

/// <summary>
/// Base page that pins the global offline banner above any XAML page's content. Set
/// this as the <c>x:Class</c> root of a .xaml page; its XAML's content lands inside
/// <see cref="PageContent"/>, and the banner sits above it.
/// </summary>
[ContentProperty(nameof(PageContent))]
public class BannerContentPage : ContentPage
{
    /// <summary>
    /// Holds the XAML content, because the page's own Content is the banner grid.
    /// </summary>
    private readonly ContentView _pageContentHost;
    private readonly OfflineStatusBanner _banner;
    private readonly ConnectivityStateService _connectivityState;

    public View? PageContent
    {
        get => _pageContentHost.Content;
        set => _pageContentHost.Content = value;
    }

    /// <summary>
    /// Protected: meant to be used only as the base class of XAML pages.
    /// </summary>
    protected BannerContentPage(ConnectivityStateService connectivityState)
    {
        _connectivityState = connectivityState;
        // Row 0 sizes to the banner, so it takes no space when collapsed; row 1 fills the rest.
        var root = new Grid
        {
            RowSpacing = 0,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
        };
        _banner = new OfflineStatusBanner { BindingContext = connectivityState };
        Grid.SetRow(_banner, 0);
        root.Add(_banner);

        _pageContentHost = new ContentView
        {
            Margin = 0,
            Padding = 0
        };
        Grid.SetRow(_pageContentHost, 1);
        root.Add(_pageContentHost);

        Content = root;
    }

    protected ConnectivityStateService ConnectivityState => _connectivityState;

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Unsubscribed before subscribing so repeated appearances do not add duplicate handlers.
        SafeAreaInsetsHelper.InsetsChanged -= OnGlobalSafeAreaInsetsChanged;
        SafeAreaInsetsHelper.InsetsChanged += OnGlobalSafeAreaInsetsChanged;
        SafeAreaInsetsHelper.Refresh();
        ApplySafeAreaLayout();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Detached while hidden so the static event does not keep the page alive or update it off
        // screen.
        SafeAreaInsetsHelper.InsetsChanged -= OnGlobalSafeAreaInsetsChanged;
    }

    /// <summary>Pins the banner clear of the status bar; also called whenever insets change.</summary>
    protected virtual void ApplySafeAreaLayout()
    {
        _banner.ApplyTopSafeAreaInset();
        OnSafeAreaInsetsChanged();
    }

    /// <summary>Hook for subclasses that layer header UI below the banner.</summary>
    protected virtual void OnSafeAreaInsetsChanged()
    {
    }

    private void OnGlobalSafeAreaInsetsChanged()
    {
        // The insets event may fire off the UI thread, and layout changes must run on the main
        // thread.
        MainThread.BeginInvokeOnMainThread(ApplySafeAreaLayout);
    }
}
