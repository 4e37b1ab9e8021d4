/*
 * Handles two choices on the profile page: picking one of two bordered options with an animation,
 * and switching between having a legion and having none. The legion handlers set _isNoLegionMode,
 * restyle both buttons as active or inactive, fade the selector panel in or out, and then call
 * RecalculateLegionSaveButton.
 */
using MobApp.ViewModels;

namespace MobApp.Views
{
    public partial class ProfilePage : BannerContentPage
    {
        /// <summary>
        /// The button that is not chosen gets these inactive and dark-text colors; the chosen one
        /// gets LegionActiveColor with white text.
        /// </summary>
        private static readonly Color LegionInactiveColor = Color.FromArgb("#FFBBBBBB");
        private static readonly Color LegionWhiteText = Colors.White;
        private static readonly Color LegionDarkText = Color.FromArgb("#FF333333");

        private async Task AnimateGatewaySelectionAsync(Border selected, Border unselected)
        {
            // Both borders stay disabled until the animation ends, so another tap cannot start an
            // overlapping animation.
            this.BrdSaman.IsEnabled = false;
            this.BrdMellat.IsEnabled = false;

            await Task.WhenAll(selected.FadeTo(1.0, 100, Easing.CubicOut));

            selected.HorizontalOptions = LayoutOptions.FillAndExpand;
            selected.StrokeThickness   = 1;
            // The stroke follows the app theme: the PrimaryDark resource in the light theme,
            // SecondaryDarkText otherwise.
            selected.Stroke = Application.Current!.RequestedTheme == AppTheme.Light
                ? (Color)Application.Current.Resources["PrimaryDark"]
                : (Color)Application.Current.Resources["SecondaryDarkText"];

            // This fade starts only after the selected border is restyled, so the two fades play
            // one after the other.
            await Task.WhenAll(unselected.FadeTo(0.3, 100, Easing.CubicIn));

            unselected.HorizontalOptions = LayoutOptions.Start;
            unselected.StrokeThickness   = 1;
            unselected.Stroke            = Color.FromArgb("#B0B0B0");

            await selected.ScaleTo(1.0, 100, Easing.CubicOut);

            this.BrdSaman.IsEnabled = true;
            this.BrdMellat.IsEnabled = true;
        }

        private async void OnHasLegionClicked(object sender, EventArgs e)
        {
            _isNoLegionMode = false;
            BtnHasLegion.BackgroundColor = LegionActiveColor;
            BtnHasLegion.TextColor       = LegionWhiteText;
            BtnNoLegion.BackgroundColor  = LegionInactiveColor;
            BtnNoLegion.TextColor        = LegionDarkText;

            if (!LegionSelectorsPanel.IsVisible)
            {
                // Opacity is set to zero before the panel is shown, so it fades in instead of
                // appearing at full opacity.
                LegionSelectorsPanel.Opacity   = 0;
                LegionSelectorsPanel.IsVisible = true;
                await Task.WhenAll(
                    LegionSelectorsPanel.FadeTo(1.0, 200, Easing.Linear));
            }

            RecalculateLegionSaveButton();
        }

        private async void OnNoLegionClicked(object sender, EventArgs e)
        {
            _isNoLegionMode = true;
            BtnNoLegion.BackgroundColor = LegionActiveColor;
            BtnNoLegion.TextColor       = LegionWhiteText;
            BtnHasLegion.BackgroundColor = LegionInactiveColor;
            BtnHasLegion.TextColor       = LegionDarkText;

            if (LegionSelectorsPanel.IsVisible)
            {
                // IsVisible is cleared only after the fade finishes, so the panel stays on screen
                // while it fades out.
                await Task.WhenAll(
                    LegionSelectorsPanel.FadeTo(0, 200, Easing.Linear));
                LegionSelectorsPanel.IsVisible = false;
            }

            // The preview card is hidden on every no-legion click, even when the panel was already
            // hidden.
            CodePreviewCard.IsVisible = false;

            RecalculateLegionSaveButton();
        }
    }
}
