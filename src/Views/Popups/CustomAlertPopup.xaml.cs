/*
 * Shows a confirmation popup whose texts, button visibility, colors and optional Lottie animation
 * come from constructor arguments. The popup binds to itself, so the XAML reads these properties
 * directly. A button handler stores the choice in Result and then closes the popup, so callers
 * read Result after it closes.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;

namespace MobApp.Views.Popups;

public partial class CustomAlertPopup : Popup
{
    /// <summary>
    /// Stays false unless the yes handler runs, so a popup closed any other way reads as false.
    /// </summary>
    public bool Result { get; private set; }

    public string Title { get; }
    public string Message { get; }
    public string YesText { get; }
    public string NoText { get; }

    public bool ShowYes { get; }
    public bool ShowNo { get; }
    public bool ShowLottie { get; }
    public string? LottieSource { get; }

    public Color TitleColor { get; set; }
    public Color MessageColor { get; set; }
    public Color YesColor { get; set; }
    public Color NoColor { get; set; }

    public CustomAlertPopup(
      string title,
      string message,
      bool showYes = true,
      bool showNo = true,
      string yesText = "بله",
      string noText = "خیر",
      Color? titleColor = null,
      Color? messageColor = null,
      Color? yesColor = null,
      Color? noColor = null,
      string? lottieSource = null)
    {
        InitializeComponent();

        Title = title;
        Message = message;
        ShowYes = showYes;
        ShowNo = showNo;
        YesText = yesText;
        NoText = noText;
        LottieSource = lottieSource;
        // A null, empty or whitespace path leaves the animation hidden and unloaded.
        ShowLottie = !string.IsNullOrWhiteSpace(lottieSource);

        // With no color given, the title picks an app resource by theme: Primary for Light, and
        // SecondaryDark for any other theme. Both keys must exist in the application resources, or
        // the lookup throws.
        TitleColor = titleColor ?? (Application.Current.RequestedTheme == AppTheme.Light ? (Color)Application.Current.Resources["Primary"] : (Color)Application.Current.Resources["SecondaryDark"]);
        MessageColor = messageColor ?? Color.FromArgb("#000000");
        YesColor = yesColor ?? (Application.Current.RequestedTheme == AppTheme.Light ? (Color)Application.Current.Resources["Primary"] : (Color)Application.Current.Resources["SecondaryDark"]);
        NoColor = noColor ?? Color.FromArgb("#888888");

        // Only null or empty hides the label, so a whitespace-only title still shows it.
        if (string.IsNullOrEmpty(title))
            lblTitle.IsVisible = false;

        if (ShowLottie)
        {
            AlertLottie.Source = new SkiaSharp.Extended.UI.Controls.SKFileLottieImageSource { File = LottieSource };
            AlertLottie.IsVisible = true;
            AlertLottie.IsAnimationEnabled = true;
        }

        // Set after every property is assigned, because these properties raise no change
        // notifications and bindings read them once here.
        this.BindingContext = this;
    }

    private async void OnYesClicked(object sender, EventArgs e)
    {
        Result = true;
        // Result is already set before the close begins, so it is final by the time the popup has
        // closed.
        await CloseAsync();
    }

    private async void OnNoClicked(object sender, EventArgs e)
    {
        Result = false;
        await CloseAsync();
    }
}
