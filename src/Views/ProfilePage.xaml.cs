/*
 * Code-behind for the profile page, which shows the user's profile and the app version and holds
 * an in-place credit top-up panel. On appearing, unless a payment is being processed, it loads the
 * profile and caches branches through the view model and services, then builds the legion
 * subtitle. Tapping increase credit resets the form, animates the button wider and dims the
 * navigation bar. It then swaps the profile menu for the credit container with fade, scale and
 * slide animations. Logout asks for confirmation, clears the stored token, caches and user, then
 * replaces the main page with the login page.
 */
using CommunityToolkit.Maui.Views;
using MobApp.ViewModels;
using Shared;
using Shared.Branches;
using MobApp.Utilities;
using Microsoft.Maui.Controls;
using SkiaSharp.Extended.UI.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using MobApp.Services;
using System.Net.Http.Json;
using CommunityToolkit.Maui.Extensions;
using MobApp.Controls;

namespace MobApp.Views;

public partial class ProfilePage : BannerContentPage
{
    /// <summary>
    /// Label font sizes for the credit display; the compact size is applied when the credit panel
    /// opens.
    /// </summary>
    private const double CreditFontNormal = 18;
    private const double CreditFontCompact = 12;
    private readonly ProfilePageViewModel _viewModel2;
    private readonly ApiService _apiService;
    private long _enteredAmount;
    /// <summary>
    /// While true, OnAppearing skips reloading the profile and OnIncreaseCreditClicked returns at
    /// once.
    /// </summary>
    private bool _isProcessingPayment = false;
    private bool _userCancelledPaymentFlow = false;
    private CancellationTokenSource? _creditPaymentCts;
    private bool _runedAnimation = false;
    private bool _isQuickAmountTap = false;
    private bool _isShowingAmountRangeFeedback = false;
    private int _legionBranchCode;
    private int _legionLegionNumber;
    private bool _isNoLegionMode = false;
    private List<BranchList>? _cachedBranches;
    private bool _isChangingPassword;
    private bool _isInternalNewPassChange;
    private bool _isInternalConfirmPassChange;

    /// <summary>
    /// The light theme uses a fixed ARGB color; other themes read the Secondary app resource.
    /// </summary>
    private Color LegionActiveColor => Application.Current.RequestedTheme == AppTheme.Light
        ? Color.FromArgb("#FF5D189F")
        : (Color)Application.Current.Resources["Secondary"];

    private string _selectedGateway2 = "";

    private string _legionBranchName = "";
    private int _legionSex = -1;
    private int _legionRole = -1;


    public ProfilePage(ProfilePageViewModel viewModel, ApiService apiService, MobApp.Services.ConnectivityStateService connectivityState)
        : base(connectivityState)
    {
        InitializeComponent();

        _viewModel2 = viewModel;
        _apiService = apiService;
        // The binding context is the same view model instance kept in _viewModel2.
        BindingContext = viewModel;

        var version = AppInfo.Current.VersionString;
        VersionLabel.Text = $"نسخه اپلیکشن : {version}";

        // PropertyChanged can be raised off the UI thread, so the button state is set through
        // MainThread.
        _viewModel2.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(ProfilePageViewModel.IsProcessing))
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    BtnIncreaseCredit.IsEnabled = !_viewModel2.IsProcessing;
                });
            }
        };
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        PageLayoutHelper.ApplyThemePageBackground(this, Root);
        UpdatePageLayoutInsets();

        // Keeps the page's current state instead of reloading while a payment is being processed.
        if (_isProcessingPayment == false)
        {
            await _viewModel2.LoadUserProfileAsync();
            await EnsureBranchesCachedAsync();
            // Built after EnsureBranchesCachedAsync so that Build receives the filled
            // _cachedBranches list.
            _viewModel2.SetLegionSubtitle(LegionSubtitleHelper.Build(
                _viewModel2.UserMemberCode, _cachedBranches, null, 0));
        }
    }

    /// <summary>
    /// Recomputes padding, spacer, fade overlay and tab bar margin whenever the safe area changes.
    /// </summary>
    protected override void OnSafeAreaInsetsChanged()
    {
        UpdatePageLayoutInsets();
    }

    private void UpdatePageLayoutInsets()
    {
        ContentGrid.Padding = PageLayoutHelper.GetContentChromePadding(10, 5);
        PageLayoutHelper.ApplyScrollEndSpacer(ScrollEndSpacer);
        PageLayoutHelper.ApplyTabBarFadeOverlay(TabBarFade);
        PageLayoutHelper.ApplyFloatingTabBarMargin(TabBar);
    }

    private async void OnPurchaseHistoryTapped(object sender, TappedEventArgs e)
    {
        await Shell.Current.GoToAsync("PurchaseHistoryPage");
    }

    private async void OnStorageManagementTapped(object sender, TappedEventArgs e)
    {
        await Shell.Current.GoToAsync("StorageManagementPage");
    }

    private async void OnLogout(object sender, EventArgs e)
    {
        var popup = new MobApp.Views.Popups.CustomAlertPopup(
            "خروج از حساب",
            "آیا مطمئن هستید که می‌خواهید از حساب کاربری خود خارج شوید؟",
            showNo: true,
                noText: "خیر",
                yesText: "بله",
            titleColor: Color.FromArgb("#FFC62828"));
        await this.ShowPopupAsync(popup, new CommunityToolkit.Maui.PopupOptions { PageOverlayColor = Colors.Black.WithAlpha(0.7f) });
        // Any answer other than yes leaves the session untouched.
        if (!popup.Result) return;
        // The stored token is removed first, then JwtAccess is invalidated, the purchased-products
        // cache is cleared and the user service's user is cleared.
        Microsoft.Maui.Storage.SecureStorage.Default.Remove("jwt");
        JwtAccess.Invalidate();
        await UserSessionCleanup.ClearPurchasedProductsCacheAsync();
        var services = App.Services;
        if (services != null)
        {
            services.GetService<IUserService>()?.ClearUser();
        }




        // Runs on the main thread: the tab is reset to homepage and MainPage is replaced with a
        // new NavigationPage around the LoginPage resolved from DI.
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            var mainTabs = Application.Current!.Handler!.MauiContext!.Services.GetService<MainTabsViewModel>();
            if (mainTabs != null)
                mainTabs.CurrentTab = "homepage";

            var loginPage = Application.Current!.Handler!.MauiContext!.Services.GetService<LoginPage>();
            Application.Current.MainPage = new NavigationPage(loginPage!);
        });


    }

    private async void OnIncreaseCreditClicked(object sender, EventArgs e)
    {
        if (_isProcessingPayment)
            return;

        // Clears any amount, gateway and flags left from an earlier visit before the panel is
        // shown.
        ResetCreditForm();

        BtnIncreaseCredit.IsEnabled = false;

        // Converts pixels to device-independent units, e.g. 1080 px at density 3 gives 360, so
        // brdPrice gets 259.2 and the button animates to 324.
        double WidthDisplay = DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density;
        double TargetWidth = WidthDisplay * 0.72;

        brdPrice.WidthRequest = TargetWidth;

        var sizeAnim = new Animation(
            v => BtnIncreaseCredit.WidthRequest = v,
            BtnIncreaseCredit.WidthRequest,
            WidthDisplay * 0.90);

        // Ticks every 16 ms for 250 ms; the animation is named and owned by the button, so
        // committing again under the same name replaces the running one.
        sizeAnim.Commit(
            BtnIncreaseCredit,
            "WidthAnim",
            16,
            250,
            Easing.CubicOut);

        var sizeAnimCradit = new Animation(
            v => BtnIncreaseCredit.FontSize = v,
            BtnIncreaseCredit.FontSize,
            20);

        sizeAnimCradit.Commit(
            BtnIncreaseCredit,
            "FontAnim",
            16,
            250,
            Easing.CubicOut);

        AnimateCreditLabelFont(CreditFontCompact, "FontCraditSize");

        _ = NavBar.FadeTo(0.3, 250);
        _ = NavBar.ScaleTo(0.9, 250);

        // Awaited, so the profile menu only starts hiding after the color change finishes.
        await BtnIncreaseCredit.BackgroundColorTo(
        Application.Current.RequestedTheme == AppTheme.Light
            ? (Color)Application.Current.Resources["Primary"]
            : (Color)Application.Current.Resources["SecondaryDark"],
        16,
        250
    );

        await Task.WhenAll(
            ProfileMenu.FadeTo(0, 250, Easing.CubicIn),
            ProfileMenu.ScaleTo(0.9, 250, Easing.CubicIn),
            ProfileMenu.TranslateTo(0, 20, 250, Easing.CubicIn)
        );

        // The menu's translation is reset for its next showing, and the credit container is placed
        // at its start state before it animates in.
        ProfileMenu.IsVisible = false;
        ProfileMenu.TranslationY = 0;
        CreditUIContainer.IsVisible = true;
        CreditUIContainer.Opacity = 0;
        CreditUIContainer.Scale = 0.9;
        CreditUIContainer.TranslationY = 20;

        await Task.WhenAll(
            CreditUIContainer.FadeTo(1, 350, Easing.CubicOut),
            CreditUIContainer.ScaleTo(1, 350, Easing.CubicOut),
            CreditUIContainer.TranslateTo(0, 0, 350, Easing.CubicOut)
        );

    }

    private async void OnBackFromCreditUI(object sender, EventArgs e)
    {
        // The async void handler only awaits the shared back-navigation routine.
        await HandleBackFromCreditUiAsync();
    }

    private void ResetCreditForm()
    {
        // Clears the amount, gateway, animation and quick-tap flags and the entry text.
        _enteredAmount = 0;
        _selectedGateway2 = "";
        _runedAnimation = false;
        _isQuickAmountTap = false;
        PriceEntry.Text = "";
        ResetQuickAmountButtons();
        ResetGateways();
        // Runs last so the pay button reflects the cleared amount and gateway.
        UpdatePayButtonState();
    }
}
