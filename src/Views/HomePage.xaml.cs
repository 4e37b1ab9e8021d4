/*
 * Binds the home page to its view model and drives its life cycle. Appearing applies the theme
 * background and the inset layout, starts the badge loop and the news carousel, then awaits the
 * view model's load, and disappearing stops both animations again. Safe-area changes rerun the
 * same inset layout, and losing the handler ends the view model's connectivity subscription.
 */
using MobApp.Services;
using MobApp.Utilities;
using MobApp.ViewModels;

namespace MobApp.Views;

public partial class HomePage : BannerContentPage
{
    private readonly HomePageViewModel _viewModel;

    public HomePage(HomePageViewModel viewModel, ConnectivityStateService connectivityState)
        : base(connectivityState)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = viewModel;
        HandlerChanged += OnHandlerChanged;
    }

    /// <summary>
    /// An exception in any step is swallowed by the empty catch and skips the steps after it, so a
    /// throwing layout call, for example, leaves the animations off and the data unloaded.
    /// </summary>
    protected override async void OnAppearing()
    {
        try
        {
            base.OnAppearing();
            PageLayoutHelper.ApplyThemePageBackground(this, Root);
            UpdatePageLayoutInsets();

            // The badge loop and the news carousel run only while the page is shown.
            LatestProductView.SetLoopAnimationEnabled(true);
            NewsFeedView.SetAutoSlideEnabled(true);

            await _viewModel.LoadAsync();
        }
        catch { }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        LatestProductView.SetLoopAnimationEnabled(false);
        NewsFeedView.SetAutoSlideEnabled(false);
    }

    /// <summary>
    /// The page goes away when its handler is removed; the view model then stops listening to
    /// connectivity.
    /// </summary>
    private void OnHandlerChanged(object? sender, EventArgs e)
    {
        if (Handler is null)
            _viewModel.UnsubscribeConnectivity();
    }

    protected override void OnSafeAreaInsetsChanged()
    {
        try
        {
            UpdatePageLayoutInsets();
        }
        catch { }
    }

    private void UpdatePageLayoutInsets()
    {
        MainContent.Padding = PageLayoutHelper.GetContentChromePadding(10, 0);
        PageLayoutHelper.ApplyScrollEndSpacer(ScrollEndSpacer);
        PageLayoutHelper.ApplyTabBarFadeOverlay(TabBarFade);
        PageLayoutHelper.ApplyFloatingTabBarMargin(TabBar);
    }
}
