/*
 * Code-behind for a page that fades and slides its root in each time it appears, then pulses a
 * skeleton overlay while the view model runs its initial load. A generation counter is bumped on
 * both appearing and disappearing, so an entrance that finishes after the page has left skips the
 * load. Connectivity and safe-area changes redo header and bottom spacing.
 */
using System.Threading.Tasks;
using MobApp.Controls;
using MobApp.Services;
using MobApp.Utilities;
using MobApp.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace MobApp.Views;

public partial class PurchaseHistoryPage : BannerContentPage
{
    private const uint EntranceAnimationMs = 400;
    private readonly PurchaseHistoryViewModel _viewModel;
    private readonly ConnectivityStateService _connectivityState;
    /// <summary>
    /// Shared by OnAppearing's entrance and OnDisappearing; only the latest appearance may start
    /// loading.
    /// </summary>
    private int _appearGeneration;

    public PurchaseHistoryPage(PurchaseHistoryViewModel viewModel, ConnectivityStateService connectivityState) : base(connectivityState)
    {
        InitializeComponent();

        _viewModel = viewModel;
        _connectivityState = connectivityState;
        BindingContext = viewModel;

        _connectivityState.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(ConnectivityStateService.IsOffline))
            {
                // Hopped to the main thread because the header margin is a UI change and the
                // event's thread is not fixed.
                MainThread.BeginInvokeOnMainThread(UpdateHeaderMargin);
            }
        };

        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PurchaseHistoryViewModel.IsInitialLoading))
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Re-read on the main thread, since the flag may change again before the
                    // dispatched action runs.
                    if (!_viewModel.IsInitialLoading)
                    {
                        SkeletonOverlay.AbortAnimation("SkeletonPulse");
                    }
                });
            }
        };
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Invalidates any entrance still animating, so it won't start the skeleton or the load
        // after the page is gone.
        System.Threading.Interlocked.Increment(ref _appearGeneration);
        SkeletonOverlay.AbortAnimation("SkeletonPulse");
        _viewModel.CancelBackgroundLoads();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        PageLayoutHelper.ApplyThemePageBackground(this, Root);
        UpdateBottomChrome();
        _ = RunEntranceThenLoadAsync();
    }

    private async Task RunEntranceThenLoadAsync()
    {
        var appearGen = System.Threading.Interlocked.Increment(ref _appearGeneration);
        Root.Opacity = 0;
        Root.TranslationY = 20;
        // Animation failures are swallowed so the load still proceeds.
        try
        {
            await Task.WhenAll(
                Root.FadeTo(1, EntranceAnimationMs),
                Root.TranslateTo(0, 0, EntranceAnimationMs, Easing.CubicOut));
        }
        catch
        {
        }

        // For example, appearing sets the counter to 1 and leaving mid-animation makes it 2, so 1
        // != 2 and the method returns.
        if (appearGen != _appearGeneration)
        {
            return;
        }

        StartSkeletonAnimation();
        await _viewModel.InitializeAsync();
    }

    private void StartSkeletonAnimation()
    {
        SkeletonOverlay.AbortAnimation("SkeletonPulse");
        // Pulses opacity from 1 to 0.35 over 900 ms with 16 ms frames, looping only while
        // IsInitialLoading is true.
        new Animation(v => SkeletonOverlay.Opacity = v, 1, 0.35)
            .Commit(
                SkeletonOverlay,
                "SkeletonPulse",
                16,
                900,
                Easing.SinInOut,
                finished: null,
                repeat: () => _viewModel.IsInitialLoading);
    }

    protected override void OnSafeAreaInsetsChanged()
    {
        UpdateBottomChrome();
    }

    private void UpdateHeaderMargin()
    {
        var top = NavBarLayoutHelper.GetNavBarTopMargin(_connectivityState.IsOffline);
        // Top depends on offline state; sides stay 10 and bottom 5.
        HeaderBorder.Margin = new Thickness(10, top, 10, 5);
    }

    private void UpdateBottomChrome()
    {
        UpdateHeaderMargin();
        PageLayoutHelper.ApplyScrollEndSpacer(ScrollEndSpacer);
        ScrollEndSpacer.HeightRequest = NavBarLayoutHelper.GetBottomEdgeScrollPadding();
        BottomFade.ApplyLayout();
        SystemBarsAppearanceHelper.ApplyForCurrentTheme();
    }

    private async void OnBackTapped(object sender, TappedEventArgs e)
    {
        // ".." pops back one Shell route level.
        await Shell.Current.GoToAsync("..");
    }
}
