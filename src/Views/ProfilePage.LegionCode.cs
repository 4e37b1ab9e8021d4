/*
 * Drives the profile page's legion-code panel. Picking sex, then role, then a branch, then a
 * legion number reveals each next control in turn, and each choice calls UpdateCodePreview, which
 * shows the composed code and rechecks whether saving is allowed. The choices live in shared
 * fields that GenerateMemberCode turns into a "branch/prefix" string. Saving sends that string, or
 * the fixed no-legion code, through UpdateMemberCodeAsync only when the device is online and the
 * code differs from the view model's current one. GoToLegionCodePanel and GoBackFromLegionPanel
 * swap the profile menu and this panel with mirrored animations.
 */
using MobApp.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Controls = Microsoft.Maui.Controls;
using MobApp.Models;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui;
using MobApp.Views.Popups;
using MobApp.Services;
using Shared.Branches;
using Microsoft.Maui.Graphics;

namespace MobApp.Views
{
    public partial class ProfilePage : BannerContentPage
    {
        /// <summary>
        /// Fades the subtitle out and back in, 200 ms each, one after the other, so a changed text
        /// visibly refreshes.
        /// </summary>
        private async Task AnimateLegionSubtitleRefreshAsync()
        {
            await LegionSubtitleLabel.FadeTo(0, 200, Easing.CubicIn);
            await LegionSubtitleLabel.FadeTo(1, 200, Easing.CubicOut);
        }

        /// <summary>
        /// In no-legion mode the save decision ignores the four selection fields and compares only
        /// the fixed no-legion code. RecalculateLegionSaveButton runs at once so the save button
        /// matches the new mode.
        /// </summary>
        private void SelectNoLegionOption()
        {
            _isNoLegionMode = true;

            BtnNoLegion.BackgroundColor = LegionActiveColor;
            BtnNoLegion.TextColor = LegionWhiteText;
            BtnHasLegion.BackgroundColor = LegionInactiveColor;
            BtnHasLegion.TextColor = LegionDarkText;
            RecalculateLegionSaveButton();
        }

        /// <summary>
        /// Records 1 and marks only this button as chosen. The role row is revealed only while it
        /// is hidden. It is made transparent and scaled to 85% before becoming visible, so it grows
        /// in instead of popping. Later clicks skip the animation. UpdateCodePreview runs after the
        /// reveal finishes.
        /// </summary>
        private async void OnLegionMaleClicked(object sender, EventArgs e)
        {
            _legionSex = 1;
            BtnLegionMale.BackgroundColor = LegionActiveColor;
            BtnLegionFemale.BackgroundColor = LegionInactiveColor;
            BtnLegionMale.ImageSource = new Microsoft.Maui.Controls.FontImageSource { Glyph = "\uE86C", FontFamily = "MaterialIcons-Regular", Size = 20, Color = Colors.White };
            BtnLegionFemale.ImageSource = null;

            if (!LegionRoleRow.IsVisible)
            {
                LegionRoleRow.Opacity = 0;
                LegionRoleRow.Scale = 0.85;
                LegionRoleRow.IsVisible = true;
                await Task.WhenAll(
                    LegionRoleRow.FadeTo(1, 200, Easing.Linear),
                    LegionRoleRow.ScaleTo(1, 200, Easing.CubicOut)
                );
            }
            UpdateCodePreview();
        }

        /// <summary>
        /// Mirror of OnLegionMaleClicked with 0. Whichever sex is picked first triggers the
        /// role-row reveal.
        /// </summary>
        private async void OnLegionFemaleClicked(object sender, EventArgs e)
        {
            _legionSex = 0;
            BtnLegionFemale.BackgroundColor = LegionActiveColor;
            BtnLegionMale.BackgroundColor = LegionInactiveColor;
            BtnLegionFemale.ImageSource = new Microsoft.Maui.Controls.FontImageSource { Glyph = "\uE86C", FontFamily = "MaterialIcons-Regular", Size = 20, Color = Colors.White };
            BtnLegionMale.ImageSource = null;

            if (!LegionRoleRow.IsVisible)
            {
                LegionRoleRow.Opacity = 0;
                LegionRoleRow.Scale = 0.85;
                LegionRoleRow.IsVisible = true;
                await Task.WhenAll(
                    LegionRoleRow.FadeTo(1, 200, Easing.Linear),
                    LegionRoleRow.ScaleTo(1, 200, Easing.CubicOut)
                );
            }
            UpdateCodePreview();
        }

        /// <summary>
        /// Records role 1 and reveals the branch button once, using the same fade-and-grow pattern
        /// as the role row.
        /// </summary>
        private async void OnLegionMosaferClicked(object sender, EventArgs e)
        {
            _legionRole = 1;
            BtnLegionMosafer.BackgroundColor = LegionActiveColor;
            BtnLegionHamSafar.BackgroundColor = LegionInactiveColor;
            BtnLegionMosafer.ImageSource = new Microsoft.Maui.Controls.FontImageSource { Glyph = "\uE86C", FontFamily = "MaterialIcons-Regular", Size = 20, Color = Colors.White };
            BtnLegionHamSafar.ImageSource = null;

            if (!BtnSelectBranchLegion.IsVisible)
            {
                BtnSelectBranchLegion.Opacity = 0;
                BtnSelectBranchLegion.Scale = 0.85;
                BtnSelectBranchLegion.IsVisible = true;
                await Task.WhenAll(
                    BtnSelectBranchLegion.FadeTo(1, 200, Easing.Linear),
                    BtnSelectBranchLegion.ScaleTo(1, 200, Easing.CubicOut)
                );
            }
            UpdateCodePreview();
        }

        /// <summary>
        /// Same as OnLegionMosaferClicked but records role 0.
        /// </summary>
        private async void OnLegionHamSafarClicked(object sender, EventArgs e)
        {
            _legionRole = 0;
            BtnLegionHamSafar.BackgroundColor = LegionActiveColor;
            BtnLegionMosafer.BackgroundColor = LegionInactiveColor;
            BtnLegionHamSafar.ImageSource = new Microsoft.Maui.Controls.FontImageSource { Glyph = "\uE86C", FontFamily = "MaterialIcons-Regular", Size = 20, Color = Colors.White };
            BtnLegionMosafer.ImageSource = null;

            if (!BtnSelectBranchLegion.IsVisible)
            {
                BtnSelectBranchLegion.Opacity = 0;
                BtnSelectBranchLegion.Scale = 0.85;
                BtnSelectBranchLegion.IsVisible = true;
                await Task.WhenAll(
                    BtnSelectBranchLegion.FadeTo(1, 200, Easing.Linear),
                    BtnSelectBranchLegion.ScaleTo(1, 200, Easing.CubicOut)
                );
            }
            UpdateCodePreview();
        }

        /// <summary>
        /// Branches must be loaded first because SelectBranch receives _cachedBranches. On any
        /// outcome other than Success, a snackbar shows the mapped error and nothing else changes.
        /// </summary>
        private async void OnSelectBranchLegionTapped(object sender, EventArgs e)
        {
            var branchesOutcome = await EnsureBranchesCachedAsync();
            if (branchesOutcome != ApiCallOutcome.Success)
            {
                await TopSnackbar.Show(ApiErrorMessages.FromOutcomeForDisplay(branchesOutcome), ShowTime: 2500, LayoutOptions.Center);
                return;
            }

            var popup = new MobApp.Views.Popups.SelectBranch(_cachedBranches);
            var options = new PopupOptions { PageOverlayColor = Colors.Black.WithAlpha(0.7f) };
            var result = await this.ShowPopupAsync<MobApp.Models.BranchSelectedResult>(popup, options);
            // A dismissed popup gives a null result, so the previous branch choice stays.
            var selected = result?.Result;
            if (selected != null)
            {
                // The name is kept as well as the code because LegionSubtitleHelper.Build receives
                // both after a save.
                _legionBranchCode = selected.BranchCode;
                _legionBranchName = selected.BranchName;
                BtnSelectBranchLegion.Text = "نمایندگی " + selected.BranchName;
                BtnSelectBranchLegion.BackgroundColor = LegionActiveColor;
                BtnSelectBranchLegion.ImageSource = new Microsoft.Maui.Controls.FontImageSource { Glyph = "\uE86C", FontFamily = "MaterialIcons-Regular", Size = 20, Color = Colors.White };

                // The legion-number button appears only once a branch is chosen, and without
                // animation.
                BtnSelectLegionNum.IsVisible = true;

                UpdateCodePreview();
            }
        }

        /// <summary>
        /// A null popup result leaves _legionLegionNumber unchanged. Otherwise the number is
        /// stored, shown on the button and fed into the preview.
        /// </summary>
        private async void OnSelectLegionNumTapped(object sender, EventArgs e)
        {
            var popup = new MobApp.Views.Popups.SelectLegionPopup();
            var options = new PopupOptions { PageOverlayColor = Colors.Black.WithAlpha(0.7f) };
            var result = await this.ShowPopupAsync<MobApp.Models.LegionSelectionResult>(popup, options);
            var selected = result?.Result;
            if (selected != null)
            {
                _legionLegionNumber = selected.LegionNumber;
                BtnSelectLegionNum.Text = $"لژیون شماره {selected.LegionNumber}";
                BtnSelectLegionNum.BackgroundColor = LegionActiveColor;
                BtnSelectLegionNum.ImageSource = new Microsoft.Maui.Controls.FontImageSource { Glyph = "\uE86C", FontFamily = "MaterialIcons-Regular", Size = 20, Color = Colors.White };
                UpdateCodePreview();
            }
        }

        /// <summary>
        /// Builds "branchCode/prefix", where prefix is a base chosen by sex and role plus the
        /// legion number. For example, sex 1, role 0, legion 3 and branch 12 give 400 + 3 = 403, so
        /// the code is "12/403". With sex 0, role 1 and the same numbers the code is "12/303". If
        /// sex matches neither branch, prefix stays 0, which is why callers check the selections
        /// first.
        /// </summary>
        private string GenerateMemberCode()
        {
            int prefix = 0;
            // 0 برای خانم، 1 برای آقا
            if (_legionSex == 0 && _legionRole == 0) prefix = 200 + _legionLegionNumber; // خانم همسفر
            else if (_legionSex == 0) prefix = 300 + _legionLegionNumber; // خانم رهرو
            else if (_legionSex == 1 && _legionRole == 0) prefix = 400 + _legionLegionNumber; // آقا همسفر
            else if (_legionSex == 1) prefix = 100 + _legionLegionNumber; // آقا رهرو

            return $"{_legionBranchCode}/{prefix}";
        }

        private void UpdateCodePreview()
        {
            // A negative sex or role, or a branch code or legion number of zero or less, counts as
            // not chosen and hides the preview card.
            bool bothSelected = _legionSex >= 0 && _legionRole >= 0 && _legionBranchCode > 0 && _legionLegionNumber > 0;

            if (bothSelected)
            {
                {
                    GeneratedCodeLabel.Text = GenerateMemberCode();
                    CodePreviewCard.IsVisible = true;
                }
            }
            else
            {
                CodePreviewCard.IsVisible = false;
            }
            // Called on both paths so the save button follows every selection change.
            RecalculateLegionSaveButton();
        }

        /// <summary>
        /// No-legion mode takes precedence over the selections. Outside it, the button is enabled
        /// only when the selection is complete and its generated code differs from UserMemberCode.
        /// </summary>
        private void RecalculateLegionSaveButton()
        {
            bool bothSelected = _legionSex >= 0 && _legionRole >= 0 && _legionBranchCode > 0 && _legionLegionNumber > 0;
            bool shouldEnable;
            if (_isNoLegionMode)
            {
                shouldEnable = "A/60" != _viewModel2.UserMemberCode;
            }
            else if (bothSelected)
            {
                shouldEnable = GenerateMemberCode() != _viewModel2.UserMemberCode;
            }
            else
            {
                shouldEnable = false;
            }

            BtnSaveLegionCode.IsEnabled = shouldEnable;
            // When disabled, the button is dimmed to half opacity and takes Gray300 in the light
            // theme or Gray600 otherwise. When enabled, it uses a fixed color.
            BtnSaveLegionCode.Opacity = shouldEnable ? 1.0 : 0.5;
            BtnSaveLegionCode.BackgroundColor = shouldEnable ? Color.FromArgb("#5D189F") : (Application.Current.RequestedTheme == AppTheme.Light ? (Color)Application.Current.Resources["Gray300"] : (Color)Application.Current.Resources["Gray600"]);
        }

        private async void OnSaveLegionCodeTapped(object sender, EventArgs e)
        {
            // Checked before anything else so no request is attempted without a connection.
            if (IsOfflineForProfileMutation())
            {
                await TopSnackbar.Show("اتصال اینترنت برقرار نیست.\nپس از اتصال دوباره تلاش کنید.", ShowTime: 2500, LayoutOptions.Center);
                return;
            }

            string finalCode;
            // The code is rebuilt from the same inputs RecalculateLegionSaveButton used, so what
            // is saved matches what enabled the button.
            if (_isNoLegionMode)
            {
                finalCode = "A/60";
            }
            else
            {
                finalCode = GenerateMemberCode();
            }

            // Repeats the unchanged-code check and tells the user instead of sending a redundant
            // update.
            if (finalCode == _viewModel2.UserMemberCode)
            {
                await TopSnackbar.Show("کد لژیون تغییری نکرده است", ShowTime: 2500, LayoutOptions.Center);
                return;
            }

            // Disabling before the awaited call keeps a second tap from sending another update
            // meanwhile. The button is re-enabled here only on failure.
            BtnSaveLegionCode.IsEnabled = false;
            var (success, message) = await _viewModel2.UpdateMemberCodeAsync(finalCode);
            if (success)
            {
                CurrentMemberCodeLabel.Text = finalCode;
                // The subtitle is rebuilt from the new code, the cached branches and the chosen
                // branch name and code. It is animated before the success feedback appears.
                _viewModel2.SetLegionSubtitle(MobApp.Utilities.LegionSubtitleHelper.Build(finalCode, _cachedBranches, _legionBranchName, _legionBranchCode));
                await AnimateLegionSubtitleRefreshAsync();

                await ShowLegionSaveSuccessAsync();
            }
            else
            {
                BtnSaveLegionCode.IsEnabled = true;
                // If the view model returns a null message, a generic failure text is shown.
                await TopSnackbar.Show(message ?? "ذخیره کد لژیون ناموفق بود. لطفاً دوباره تلاش کنید.", ShowTime: 2500, LayoutOptions.Center);
            }
        }

        private async void OnBackFromLegionTapped(object sender, TappedEventArgs e)
        {
            // Delegates directly to GoBackFromLegionPanel.
            await GoBackFromLegionPanel();
        }

        /// <summary>
        /// Disables the credit button before it fades, so it cannot be tapped mid-animation. The
        /// menu and button shrink, fade and slide together while the credit label font changes.
        /// Only once they are hidden is the panel set transparent, at 90% scale and shifted down 20
        /// units, and then animated in over 350 ms.
        /// </summary>
        private async Task GoToLegionCodePanel()
        {
            BtnIncreaseCredit.IsEnabled = false;

            await Task.WhenAll(
                ProfileMenu.FadeTo(0, 250, Easing.CubicIn),
                ProfileMenu.ScaleTo(0.9, 250, Easing.CubicIn),
                ProfileMenu.TranslateTo(0, 20, 250, Easing.CubicIn),

                BtnIncreaseCredit.ScaleTo(0.7, 250, Easing.CubicIn),
                BtnIncreaseCredit.FadeTo(0, 250, Easing.CubicIn),

                AnimateCreditLabelFontAsync(CreditFontCompact, "FontCraditSize")
            );

            BtnIncreaseCredit.IsVisible = false;
            ProfileMenu.IsVisible = false;
            // Resets the slide offset so the menu starts from its normal place when shown again.
            ProfileMenu.TranslationY = 0;

            LegionCodeUIContainer.IsVisible = true;
            LegionCodeUIContainer.Opacity = 0;
            LegionCodeUIContainer.Scale = 0.9;
            LegionCodeUIContainer.TranslationY = 20;

            await Task.WhenAll(
                LegionCodeUIContainer.FadeTo(1, 350, Easing.CubicOut),
                LegionCodeUIContainer.ScaleTo(1, 350, Easing.CubicOut),
                LegionCodeUIContainer.TranslateTo(0, 0, 350, Easing.CubicOut)
            );
        }

        /// <summary>
        /// Reverses GoToLegionCodePanel. The panel leaves with the same fade, shrink and slide. The
        /// menu and credit button are then placed in the offset state and animated back, with a
        /// spring scale on the button and the normal credit label font.
        /// </summary>
        private async Task GoBackFromLegionPanel()
        {
            await Task.WhenAll(
                LegionCodeUIContainer.FadeTo(0, 250, Easing.CubicIn),
                LegionCodeUIContainer.ScaleTo(0.9, 250, Easing.CubicIn),
                LegionCodeUIContainer.TranslateTo(0, 20, 250, Easing.CubicIn)
            );
            LegionCodeUIContainer.IsVisible = false;
            // Clearing the offset lets the next GoToLegionCodePanel start from a consistent
            // position.
            LegionCodeUIContainer.TranslationY = 0;

            // بازگشت دکمه و برچسب به حالت نرمال
            BtnIncreaseCredit.IsEnabled = true;
            ProfileMenu.IsVisible = true;
            ProfileMenu.Opacity = 0;
            ProfileMenu.Scale = 0.9;
            ProfileMenu.TranslationY = 20;
            BtnIncreaseCredit.IsVisible = true;
            await Task.WhenAll(
                ProfileMenu.FadeTo(1, 250, Easing.CubicOut),
                ProfileMenu.ScaleTo(1, 250, Easing.CubicOut),
                ProfileMenu.TranslateTo(0, 0, 250, Easing.CubicOut),

                BtnIncreaseCredit.ScaleTo(1, 300, Easing.SpringOut),
                BtnIncreaseCredit.FadeTo(1, 250, Easing.CubicOut),

                AnimateCreditLabelFontAsync(CreditFontNormal, "FontCraditSizeOut")
            );
        }
    }
}
