/*
 * Tracks which of four bottom tabs (home, products, profile, branches) is current and exposes
 * per-tab flags, text colors and background brushes for binding. The current tab changes in two
 * ways: a tap command calls SelectTab, which sets CurrentTab and then asks Shell to navigate, or a
 * Shell navigation completes and OnShellNavigated copies the route into the field. Each path
 * raises change notifications for every derived tab property, because those properties are
 * computed from CurrentTab and would not refresh otherwise. The Shell subscription is made in the
 * constructor, or deferred until Application.MainPage changes if no Shell exists yet.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Maui.Controls;

using Application = Microsoft.Maui.Controls.Application;
using Command = Microsoft.Maui.Controls.Command;

using ColorConverter = Microsoft.Maui.Graphics.Converters.ColorTypeConverter;

using Brush = Microsoft.Maui.Controls.Brush;
using Colors = Microsoft.Maui.Graphics.Colors;
using Color = Microsoft.Maui.Graphics.Color;
using Point = Microsoft.Maui.Graphics.Point;
using IServiceProvider = System.IServiceProvider;

namespace MobApp.ViewModels;

public class MainTabsViewModel : INotifyPropertyChanged
{
    private string _currentTab;

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Setting the field to null makes every IsXActive false, so all four tabs show the gray text
    /// and transparent background. Because no route equals null, the next SelectTab or matching
    /// navigation always passes its equality check and highlights a tab again.
    /// </summary>
    public void DeactivateAllTabs()
    {
        _currentTab = null;

        OnPropertyChanged(nameof(CurrentTab));
        OnPropertyChanged(nameof(IsHomeActive));
        OnPropertyChanged(nameof(IsHomeInactive));
        OnPropertyChanged(nameof(HomeTextColor));
        OnPropertyChanged(nameof(HomeBackground));

        OnPropertyChanged(nameof(IsProductsActive));
        OnPropertyChanged(nameof(IsProductsInactive));
        OnPropertyChanged(nameof(ProductsTextColor));
        OnPropertyChanged(nameof(ProductsBackground));

        OnPropertyChanged(nameof(IsProfileActive));
        OnPropertyChanged(nameof(IsProfileInactive));
        OnPropertyChanged(nameof(ProfileTextColor));
        OnPropertyChanged(nameof(ProfileBackground));

        OnPropertyChanged(nameof(IsBranchesActive));
        OnPropertyChanged(nameof(IsBranchesInactive));
        OnPropertyChanged(nameof(BranchesTextColor));
        OnPropertyChanged(nameof(BranchesBackground));
    }

    public string CurrentTab
    {
        get => _currentTab;
        set
        {
            // Skipping equal values avoids a burst of twenty notifications when the same tab is
            // chosen again.
            if (_currentTab == value)
                return;

            _currentTab = value;

            OnPropertyChanged(nameof(CurrentTab));
            OnPropertyChanged(nameof(IsHomeActive));
            OnPropertyChanged(nameof(IsHomeInactive));
            OnPropertyChanged(nameof(HomeProgress));
            OnPropertyChanged(nameof(HomeTextColor));
            OnPropertyChanged(nameof(HomeBackground));

            OnPropertyChanged(nameof(IsProductsActive));
            OnPropertyChanged(nameof(IsProductsInactive));
            OnPropertyChanged(nameof(ProductsProgress));
            OnPropertyChanged(nameof(ProductsTextColor));
            OnPropertyChanged(nameof(ProductsBackground));

            OnPropertyChanged(nameof(IsProfileActive));
            OnPropertyChanged(nameof(IsProfileInactive));
            OnPropertyChanged(nameof(ProfileProgress));
            OnPropertyChanged(nameof(ProfileTextColor));
            OnPropertyChanged(nameof(ProfileBackground));

            OnPropertyChanged(nameof(IsBranchesActive));
            OnPropertyChanged(nameof(IsBranchesInactive));
            OnPropertyChanged(nameof(BranchesProgress));
            OnPropertyChanged(nameof(BranchesTextColor));
            OnPropertyChanged(nameof(BranchesBackground));
        }
    }

    //====HOME PAGE

    public bool IsHomeActive => CurrentTab == "homepage";
    public bool IsHomeInactive => !IsHomeActive;

    /// <summary>
    /// A field initializer, so the theme and the two resources are read once at construction,
    /// before the constructor body runs, and are not re-read if the theme changes later. The cast
    /// needs Application.Current to exist and both keys to hold Color values.
    /// </summary>
    private Color TextActiveColor =
        Application.Current.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Light
            ? (Color)Application.Current.Resources["PrimaryDark"]
            : (Color)Application.Current.Resources["White"];

    public TimeSpan HomeProgress = TimeSpan.Zero;

    public Color HomeTextColor => IsHomeActive
      ? TextActiveColor
      : Color.FromArgb("#5F5F5F");

    public Brush HomeBackground => IsHomeActive
      ? ActiveBackground
      : InactiveBackground;


    //===PRODUCTS PAGE

    public bool IsProductsActive => CurrentTab == "productspage";
    public bool IsProductsInactive => !IsProductsActive;
    public TimeSpan ProductsProgress = TimeSpan.Zero;

    public Color ProductsTextColor => IsProductsActive
      ? TextActiveColor
      : Color.FromArgb("#5F5F5F");

    public Brush ProductsBackground => IsProductsActive
      ? ActiveBackground
      : InactiveBackground;


    //===PROFILE PAGE

    public bool IsProfileActive => CurrentTab == "profilepage";
    public bool IsProfileInactive => !IsProfileActive;
    public TimeSpan ProfileProgress = TimeSpan.Zero;

    public Color ProfileTextColor => IsProfileActive
      ? TextActiveColor
      : Color.FromArgb("#5F5F5F");

    public Brush ProfileBackground => IsProfileActive
      ? ActiveBackground
      : InactiveBackground;

    //===BRANCHES PAGE
    public bool IsBranchesActive => CurrentTab == "branchespage";
    public bool IsBranchesInactive => !IsBranchesActive;
    public TimeSpan BranchesProgress = TimeSpan.Zero;

    public Color BranchesTextColor => IsBranchesActive
        ? TextActiveColor
        : Color.FromArgb("#5F5F5F");

    public Brush BranchesBackground => IsBranchesActive
      ? ActiveBackground
      : InactiveBackground;

    /// <summary>
    /// Each read builds a new brush: a radial gradient centered at the bottom middle of the
    /// element, fading from the given color at the center to transparent at half the element's
    /// size.
    /// </summary>
    public Brush ActiveBackground =>
    new RadialGradientBrush
    {
        Center = new Point(0.5, 1),
        Radius = 0.5,
        GradientStops =
            {
                new GradientStop(Color.FromArgb("#445D189F"), 0.0f),
                new GradientStop(Colors.Transparent, 1.0f)
            }
    };

    public Brush InactiveBackground =>
    Colors.Transparent; 

    public ICommand HomeTap { get; }
    public ICommand ProductsTap { get; }
    public ICommand ProfileTap { get; }
    public ICommand BranchesTap { get; }

    /// <summary>
    /// Only these exact strings count as tab routes in OnShellNavigated; the default string
    /// comparer is case-sensitive.
    /// </summary>
    private static readonly HashSet<string> _tabRoutes = new()
    {
        "homepage",
        "productspage",
        "profilepage",
        "branchespage"
    };

    public MainTabsViewModel()
    {
        HomeTap = new Command(() => SelectTab("homepage"));
        ProductsTap = new Command(() => SelectTab("productspage"));
        ProfileTap = new Command(() => SelectTab("profilepage"));
        BranchesTap = new Command(() => SelectTab("branchespage"));

        // Goes through the setter, so the home tab starts highlighted and notifications are
        // raised.
        CurrentTab = "homepage";

        // If neither Shell.Current nor Application.Current exists here, no navigation handler is
        // ever attached and only tap commands move the highlight.
        if (Shell.Current != null)
        {
            Shell.Current.Navigated += OnShellNavigated;
        }
        else if (Application.Current != null)
        {
            Application.Current.PropertyChanged += OnAppPropertyChangedForShell;
        }
    }

    /// <summary>
    /// Waits for MainPage to change to a Shell. If the new page is not a Shell, the handler stays
    /// attached for the next change; once a Shell is found it detaches itself first so the
    /// Navigated handler is added only once.
    /// </summary>
    private void OnAppPropertyChangedForShell(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Application.MainPage))
        {
            if (Shell.Current == null) return;
            if (Application.Current != null)
                Application.Current.PropertyChanged -= OnAppPropertyChangedForShell;
            Shell.Current.Navigated += OnShellNavigated;
        }
    }

    private void OnShellNavigated(object sender, ShellNavigatedEventArgs e)
    {
        // A Shell location such as "//productspage" becomes "productspage" after stripping leading
        // slashes. Deeper routes like "productspage/details" are not in the set and are ignored,
        // leaving the current highlight as it was.
        var path = e.Current?.Location?.OriginalString?.TrimStart('/');

        if (path == null || !_tabRoutes.Contains(path))
            return;

        // After SelectTab, the field already holds the route when Navigated fires, so this returns
        // and the notifications are not raised twice.
        if (_currentTab == path)
            return;

        // Writes the field directly; unlike the setter, the Progress members are not notified
        // here.
        _currentTab = path;

        OnPropertyChanged(nameof(CurrentTab));

        OnPropertyChanged(nameof(IsHomeActive));
        OnPropertyChanged(nameof(IsHomeInactive));
        OnPropertyChanged(nameof(HomeTextColor));
        OnPropertyChanged(nameof(HomeBackground));

        OnPropertyChanged(nameof(IsProductsActive));
        OnPropertyChanged(nameof(IsProductsInactive));
        OnPropertyChanged(nameof(ProductsTextColor));
        OnPropertyChanged(nameof(ProductsBackground));

        OnPropertyChanged(nameof(IsProfileActive));
        OnPropertyChanged(nameof(IsProfileInactive));
        OnPropertyChanged(nameof(ProfileTextColor));
        OnPropertyChanged(nameof(ProfileBackground));

        OnPropertyChanged(nameof(IsBranchesActive));
        OnPropertyChanged(nameof(IsBranchesInactive));
        OnPropertyChanged(nameof(BranchesTextColor));
        OnPropertyChanged(nameof(BranchesBackground));
    }

    private void SelectTab(string tab)
    {
        // Tapping the tab that is already current does nothing, including no navigation.
        if (CurrentTab == tab)
            return;

        // The highlight is updated before navigation starts, so the tab bar changes without
        // waiting for the page.
        CurrentTab = tab;

        // The "///" prefix makes the route absolute in Shell. The returned task is not awaited,
        // and Shell.Current must be non-null at this point.
        Shell.Current.GoToAsync($"///{tab}");
    }


}
