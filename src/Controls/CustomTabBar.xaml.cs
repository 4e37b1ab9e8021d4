/*
 * Renders a four-tab bar whose look follows a MainTabsViewModel resolved from the app's service
 * container. Layout sizes come from TabBarLayoutMetrics and are reapplied on control size changes
 * and display changes. Glyphs, fonts and text colours are reapplied whenever the view model
 * reports a tab-state change or the app theme changes. Colour changes go through a shared
 * cancellation source, so a newer update stops any colour animation still running. Event hooks on
 * the application and DeviceDisplay are added on Loaded and removed on Unloaded.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Extensions.DependencyInjection;
using MobApp.Models;
using MobApp.Utilities;
using System.ComponentModel;

namespace MobApp.Controls;

public partial class CustomTabBar : ContentView
{
    /// <summary>
    /// Cancels the colour animations of the previous ApplyTabAppearance call; each call replaces it
    /// with a new source.
    /// </summary>
    private CancellationTokenSource? _colorCts;
    /// <summary>
    /// These flags keep repeated Loaded events from subscribing the same handler twice, and let
    /// Unloaded detach only handlers that were actually attached.
    /// </summary>
    private bool _themeHooked;
    private bool _displayHooked;

    private const uint ColorAnimMs = 150;
    private const string OutlineFamily = "TablerIcons";
    private const string FilledFamily = "TablerIconsFilled";

    public CustomTabBar()
    {
        InitializeComponent();

        // Bind this control to its own ViewModel.
        BindingContext = MobApp.App.Services.GetRequiredService<MobApp.ViewModels.MainTabsViewModel>();
        if (BindingContext is System.ComponentModel.INotifyPropertyChanged inpc)
            inpc.PropertyChanged += OnTabsPropertyChanged;

        // Layout and appearance are applied here once, and again on Loaded, so the bar is correct
        // both before and after it is attached to a page.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        SizeChanged += OnSizeChanged;
        ApplyResponsiveLayout();
        ApplyTabAppearance(animate: false);
    }

    private void OnLoaded(object? sender, EventArgs e)
    {
        if (!_themeHooked && Microsoft.Maui.Controls.Application.Current is not null)
        {
            Microsoft.Maui.Controls.Application.Current.RequestedThemeChanged += OnRequestedThemeChanged;
            _themeHooked = true;
        }

        if (!_displayHooked)
        {
            // DeviceDisplay.MainDisplayInfoChanged is a static event, so it would keep a reference
            // to this control until Unloaded removes the handler.
            DeviceDisplay.MainDisplayInfoChanged += OnMainDisplayInfoChanged;
            _displayHooked = true;
        }

        ApplyResponsiveLayout();
        ApplyTabAppearance(animate: false);
    }

    private void OnUnloaded(object? sender, EventArgs e)
    {
        if (_themeHooked && Microsoft.Maui.Controls.Application.Current is not null)
        {
            Microsoft.Maui.Controls.Application.Current.RequestedThemeChanged -= OnRequestedThemeChanged;
            _themeHooked = false;
        }

        if (_displayHooked)
        {
            DeviceDisplay.MainDisplayInfoChanged -= OnMainDisplayInfoChanged;
            _displayHooked = false;
        }
    }

    private void OnSizeChanged(object? sender, EventArgs e) => ApplyResponsiveLayout();

    /// <summary>
    /// The layout work is posted to the main thread because it changes views.
    /// </summary>
    private void OnMainDisplayInfoChanged(object? sender, DisplayInfoChangedEventArgs e) =>
        MainThread.BeginInvokeOnMainThread(ApplyResponsiveLayout);

    private void OnRequestedThemeChanged(object? sender, AppThemeChangedEventArgs e) =>
        ApplyTabAppearance(animate: false);

    /// <summary>
    /// Only the four active flags and CurrentTab trigger a repaint, and colours snap to their
    /// targets because animate is false.
    /// </summary>
    private void OnTabsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MobApp.ViewModels.MainTabsViewModel.IsHomeActive)
            or nameof(MobApp.ViewModels.MainTabsViewModel.IsProductsActive)
            or nameof(MobApp.ViewModels.MainTabsViewModel.IsBranchesActive)
            or nameof(MobApp.ViewModels.MainTabsViewModel.IsProfileActive)
            or nameof(MobApp.ViewModels.MainTabsViewModel.CurrentTab))
        {
            ApplyTabAppearance(animate: false);
        }
    }

    /// <summary>
    /// Every metric is read again on each call, so whatever TabBarLayoutMetrics reports at the time
    /// of a resize or display change is applied to the bar and to all four items.
    /// </summary>
    private void ApplyResponsiveLayout()
    {
        var p = TabBarLayoutMetrics.BarPadding;
        var ph = TabBarLayoutMetrics.BarPaddingHorizontal;
        var minH = TabBarLayoutMetrics.BarMinHeight;
        var barRadius = TabBarLayoutMetrics.BarCornerRadius;
        var itemRadius = TabBarLayoutMetrics.ItemCornerRadius;
        var itemHMargin = TabBarLayoutMetrics.ItemBgHorizontalMargin;
        var stackHPad = TabBarLayoutMetrics.ItemContentHPadding;
        var stackVPad = TabBarLayoutMetrics.ItemContentVPadding;
        var stackSpacing = TabBarLayoutMetrics.ItemContentSpacing;
        var iconSize = TabBarLayoutMetrics.IconFontSize;
        var labelSize = TabBarLayoutMetrics.LabelFontSize;

        RootBorder.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(barRadius) };
        BarShadow.Radius = (float)TabBarLayoutMetrics.ShadowRadius;
        BarShadow.Offset = new Point(0, TabBarLayoutMetrics.ShadowOffsetY);

        TabsGrid.Padding = new Thickness(ph, p, ph, p);
        TabsGrid.MinimumHeightRequest = minH;

        ApplyItemChrome(HomeActiveBg, HomeStack, HomeIcon, HomeLabel, itemHMargin, itemRadius, stackHPad, stackVPad, stackSpacing, iconSize, labelSize);
        ApplyItemChrome(ProductsActiveBg, ProductsStack, ProductsIcon, ProductsLabel, itemHMargin, itemRadius, stackHPad, stackVPad, stackSpacing, iconSize, labelSize);
        ApplyItemChrome(BranchesActiveBg, BranchesStack, BranchesIcon, BranchesLabel, itemHMargin, itemRadius, stackHPad, stackVPad, stackSpacing, iconSize, labelSize);
        ApplyItemChrome(ProfileActiveBg, ProfileStack, ProfileIcon, ProfileLabel, itemHMargin, itemRadius, stackHPad, stackVPad, stackSpacing, iconSize, labelSize);
    }

    private static void ApplyItemChrome(
        Border activeBg,
        VerticalStackLayout stack,
        Label icon,
        Label label,
        double itemHMargin,
        double itemRadius,
        double stackH,
        double stackV,
        double spacing,
        double iconSize,
        double labelSize)
    {
        activeBg.Margin = new Thickness(itemHMargin, 0);
        activeBg.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(itemRadius) };

        stack.Padding = new Thickness(stackH, stackV);
        stack.Spacing = spacing;

        icon.FontSize = iconSize;
        // Auto scaling is turned off so the system font-size setting cannot push the icon or label
        // past the fixed metric sizes; the label is also held to a single unwrapped line.
        icon.FontAutoScalingEnabled = false;

        label.FontSize = labelSize;
        label.FontAutoScalingEnabled = false;
        label.LineBreakMode = LineBreakMode.NoWrap;
        label.MaxLines = 1;
    }

    /// <summary>
    /// Glyphs and label fonts change at once, and only the text colour can be animated. When the
    /// view model is absent nothing changes.
    /// </summary>
    private void ApplyTabAppearance(bool animate)
    {
        if (BindingContext is not MobApp.ViewModels.MainTabsViewModel vm)
            return;

        var active = GetActiveColor();
        var inactive = GetInactiveColor();

        SetIconGlyph(HomeIcon, vm.IsHomeActive, TablerIcon.Home, TablerIcon.HomeFilled);
        SetIconGlyph(ProductsIcon, vm.IsProductsActive, TablerIcon.Disc, TablerIcon.DiscFilled);
        SetIconGlyph(BranchesIcon, vm.IsBranchesActive, TablerIcon.MapPin, TablerIcon.MapPinFilled);
        SetIconGlyph(ProfileIcon, vm.IsProfileActive, TablerIcon.User, TablerIcon.UserFilled);

        HomeLabel.FontFamily = vm.IsHomeActive ? "IRANSansBold-Edit" : "IRANSans-Edit";
        ProductsLabel.FontFamily = vm.IsProductsActive ? "IRANSansBold-Edit" : "IRANSans-Edit";
        BranchesLabel.FontFamily = vm.IsBranchesActive ? "IRANSansBold-Edit" : "IRANSans-Edit";
        ProfileLabel.FontFamily = vm.IsProfileActive ? "IRANSansBold-Edit" : "IRANSans-Edit";

        // Cancelling before creating the new source stops unfinished animations from the last
        // call. Otherwise they could keep writing older colours over the new ones. All four pairs
        // share the new token.
        _colorCts?.Cancel();
        _colorCts = new CancellationTokenSource();
        var token = _colorCts.Token;

        _ = AnimatePairAsync(HomeIcon, HomeLabel, vm.IsHomeActive ? active : inactive, animate, token);
        _ = AnimatePairAsync(ProductsIcon, ProductsLabel, vm.IsProductsActive ? active : inactive, animate, token);
        _ = AnimatePairAsync(BranchesIcon, BranchesLabel, vm.IsBranchesActive ? active : inactive, animate, token);
        _ = AnimatePairAsync(ProfileIcon, ProfileLabel, vm.IsProfileActive ? active : inactive, animate, token);
    }

    private static void SetIconGlyph(Label icon, bool isActive, string outline, string filled)
    {
        icon.FontFamily = isActive ? FilledFamily : OutlineFamily;
        icon.Text = isActive ? filled : outline;
    }

    /// <summary>
    /// In the dark theme the colour is fixed. Otherwise the app resource "PrimaryDark" is used when
    /// it exists and is a Color, with the literal as a fallback. GetInactiveColor follows the same
    /// pattern with "Primary".
    /// </summary>
    private static Color GetActiveColor()
    {
        if (Microsoft.Maui.Controls.Application.Current?.RequestedTheme == AppTheme.Dark)
            return Color.FromArgb("#E1BEE7");

        if (Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue("PrimaryDark", out var pd) == true && pd is Color c1)
            return c1;
        return Color.FromArgb("#5D189F");
    }

    private static Color GetInactiveColor()
    {
        if (Microsoft.Maui.Controls.Application.Current?.RequestedTheme == AppTheme.Dark)
            return Color.FromArgb("#9A8AAD");

        if (Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue("Primary", out var p) == true && p is Color c2)
            return c2;
        return Color.FromArgb("#350066");
    }

    /// <summary>
    /// The callers discard this task, so cancellation is caught here to keep it from surfacing as
    /// an unobserved fault.
    /// </summary>
    private static async Task AnimatePairAsync(Label icon, Label label, Color target, bool animate, CancellationToken token)
    {
        if (!animate)
        {
            icon.TextColor = target;
            label.TextColor = target;
            return;
        }

        try
        {
            await Task.WhenAll(
                AnimateTextColorAsync(icon, target, ColorAnimMs, token),
                AnimateTextColorAsync(label, target, ColorAnimMs, token));
        }
        catch (OperationCanceledException)
        {
            // ignore
        }
    }

    /// <summary>
    /// Blends each channel linearly from the current colour to the target colour. For example, red
    /// going from 0.2 to 0.8 is 0.2 + 0.6 * 0.5 = 0.5 at v = 0.5. A null current colour starts from
    /// transparent, and an equal target finishes at once.
    /// </summary>
    private static Task AnimateTextColorAsync(Label label, Color to, uint length, CancellationToken token)
    {
        var from = label.TextColor ?? Colors.Transparent;
        if (from.Equals(to))
            return Task.CompletedTask;

        // Continuations run asynchronously, so awaiting code is not run inline inside the
        // animation's finished callback.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // On cancellation the named animation is aborted and the task is cancelled. Because TrySet
        // is used, the finished callback that may follow cannot complete the task a second time.
        token.Register(() =>
        {
            label.AbortAnimation("TabColor");
            tcs.TrySetCanceled(token);
        });

        // Commit ticks about every 16 ms for the given length and applies CubicInOut easing to v.
        new Animation(v =>
        {
            label.TextColor = new Color(
                (float)(from.Red + (to.Red - from.Red) * v),
                (float)(from.Green + (to.Green - from.Green) * v),
                (float)(from.Blue + (to.Blue - from.Blue) * v),
                (float)(from.Alpha + (to.Alpha - from.Alpha) * v));
        }).Commit(label, "TabColor", 16, length, Easing.CubicInOut, (_, canceled) =>
        {
            // On normal completion the colour is set exactly to the target so that rounding in the
            // last tick does not leave it slightly off.
            if (!canceled)
                label.TextColor = to;
            tcs.TrySetResult();
        });

        return tcs.Task;
    }
}
