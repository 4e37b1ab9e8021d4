/*
 * Runs the profile page's credit top-up form and its legion-code editor. A quick-amount tap or
 * typed text sets _enteredAmount, which decides whether the gateway borders are enabled
 * (UpdateGatewaysState) and whether the pay button is enabled (UpdatePayButtonState). A gateway
 * tap sets _selectedGateway2. OnPayClicked runs the view model's credit increase under a fresh
 * cancellation source and the _isProcessingPayment flag. Editing the legion code checks
 * connectivity, clears the form, makes sure the branch list is cached from memory, disk or the
 * API, and then fills the form from the current member code.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Extensions.DependencyInjection;
using MobApp.Services;
using MobApp.Utilities;
using MobApp.ViewModels;
using MobApp.Models;
using Shared.Branches;

namespace MobApp.Views;

public partial class ProfilePage : BannerContentPage
{
    /// <summary>
    /// Puts all four quick-amount buttons back to the unselected look, with colors picked by the
    /// current app theme. Both amount handlers call it before a new selection is shown, so at most
    /// the tapped button stays highlighted.
    /// </summary>
    private void ResetQuickAmountButtons()
    {
        Btn100k.Opacity = 0.7;
        Btn200k.Opacity = 0.7;
        Btn500k.Opacity = 0.7;
        Btn1M.Opacity = 0.7;

        Btn100k.BackgroundColor = Application.Current.RequestedTheme == AppTheme.Light ? Color.FromArgb("#E8E8E8") : Color.FromArgb("#404040");
        Btn200k.BackgroundColor = Application.Current.RequestedTheme == AppTheme.Light ? Color.FromArgb("#E8E8E8") : Color.FromArgb("#404040");
        Btn500k.BackgroundColor = Application.Current.RequestedTheme == AppTheme.Light ? Color.FromArgb("#E8E8E8") : Color.FromArgb("#404040");
        Btn1M.BackgroundColor = Application.Current.RequestedTheme == AppTheme.Light ? Color.FromArgb("#E8E8E8") : Color.FromArgb("#404040");

        Btn100k.TextColor = Application.Current.RequestedTheme == AppTheme.Light ? (Color)Application.Current.Resources["PrimaryDark"] : (Color)Application.Current.Resources["White"];
        Btn200k.TextColor = Application.Current.RequestedTheme == AppTheme.Light ? (Color)Application.Current.Resources["PrimaryDark"] : (Color)Application.Current.Resources["White"];
        Btn500k.TextColor = Application.Current.RequestedTheme == AppTheme.Light ? (Color)Application.Current.Resources["PrimaryDark"] : (Color)Application.Current.Resources["White"];
        Btn1M.TextColor = Application.Current.RequestedTheme == AppTheme.Light ? (Color)Application.Current.Resources["PrimaryDark"] : (Color)Application.Current.Resources["White"];
    }

    /// <summary>
    /// CommandParameter carries the amount as a string. _isQuickAmountTap stays true while the
    /// entry text is rewritten and the press animation runs, so OnPriceEntryTextChanged ignores the
    /// text change this causes and keeps the highlight. The flag is cleared only after the
    /// animation, before the gateway and pay button states are refreshed.
    /// </summary>
    private async void OnQuickAmountClicked(object sender, EventArgs e)
    {
        if (sender is Button btn && btn.CommandParameter is string amountStr)
        {
            _isQuickAmountTap = true;
            // If the parameter does not parse, TryParse leaves _enteredAmount at 0.
            long.TryParse(amountStr, out _enteredAmount);
            // N0 adds group separators with no decimals in the current culture, for example
            // 1000000 shown as 1,000,000 where the separator is a comma.
            PriceEntry.Text = _enteredAmount.ToString("N0");

            ResetQuickAmountButtons();

            btn.Opacity = 1.0;

            btn.BackgroundColor = Application.Current.RequestedTheme == AppTheme.Light ? Color.FromArgb("#E0D4F0") : Color.FromArgb("#1c1c1c");
            btn.TextColor = Application.Current.RequestedTheme == AppTheme.Light ? (Color)Application.Current.Resources["PrimaryDark"] : (Color)Application.Current.Resources["SecondaryDarkText"];

            await btn.ScaleTo(0.92, 60, Easing.CubicIn);
            await btn.ScaleTo(1.0, 60, Easing.CubicOut);

            _isQuickAmountTap = false;
            UpdateGatewaysState();
            UpdatePayButtonState();
        }
    }

    private void OnPriceEntryTextChanged(object sender, TextChangedEventArgs e)
    {
        // A quick-amount tap writes its own formatted text and has already set the amount.
        if (_isQuickAmountTap)
            return;

        // Digits are first converted to ASCII and every other character is dropped, so separators
        // added by N0 vanish: "1,200,000" becomes "1200000". Empty text, text with no digits, or
        // more digits than a long can hold all fail to parse and give an amount of 0.
        var digits = new string(InputHelper.ConvertToEnglishNumbers(e.NewTextValue ?? "").Where(char.IsAsciiDigit).ToArray());
        if (!long.TryParse(digits, out _enteredAmount))
            _enteredAmount = 0;

        // A typed amount may no longer match any quick button, so every highlight is cleared.
        ResetQuickAmountButtons();
        UpdateGatewaysState();
        UpdatePayButtonState();
    }

    /// <summary>
    /// Ignored while a payment runs or while the border is disabled, which UpdateGatewaysState does
    /// for an invalid amount.
    /// </summary>
    private async void OnSamanGatewayTapped(object sender, EventArgs e)
    {
        if (!BrdSaman.IsEnabled || _isProcessingPayment) return;
        _selectedGateway2 = "Saman";
        await AnimateGatewaySelectionAsync(BrdSaman, BrdMellat);
        UpdatePayButtonState();
    }

    private async void OnMellatGatewayTapped(object sender, EventArgs e)
    {
        // Besides the enabled and processing checks, this handler also requires a valid amount.
        if (!BrdMellat.IsEnabled || _isProcessingPayment || !CreditAmountLimits.IsValid(_enteredAmount)) return;
        _selectedGateway2 = "Mellat";
        await AnimateGatewaySelectionAsync(BrdMellat, BrdSaman);
        UpdatePayButtonState();
    }

    /// <summary>
    /// Clears the selection, returns both borders to the dim unselected style at normal scale, and
    /// enables both. Callers that need them disabled must disable them again afterwards.
    /// </summary>
    private void ResetGateways()
    {
        _selectedGateway2 = "";

        BrdSaman.HorizontalOptions = LayoutOptions.Fill;
        BrdSaman.Opacity = 0.3;
        BrdSaman.Scale = 1;
        BrdSaman.StrokeThickness = 1;
        BrdSaman.Stroke = Color.FromArgb("#B0B0B0");

        BrdMellat.HorizontalOptions = LayoutOptions.Fill;
        BrdMellat.Opacity = 0.3;
        BrdMellat.Scale = 1;
        BrdMellat.StrokeThickness = 1;
        BrdMellat.Stroke = Color.FromArgb("#B0B0B0");

        BrdSaman.IsEnabled = true;
        BrdMellat.IsEnabled = true;
    }

    /// <summary>
    /// _runedAnimation records whether the reveal animation has already played since the amount
    /// last became valid. An invalid amount fades both gateways and the title to 0.3, disables them
    /// and drops any selection. A valid amount with the animation already played only enables them.
    /// Otherwise they fade in, shrink to 0.8 and grow back, and are enabled only at the end, so
    /// taps during the animation are ignored.
    /// </summary>
    private async Task UpdateGatewaysState()
    {
        bool isValid = CreditAmountLimits.IsValid(_enteredAmount);

        if (!isValid)
        {
            // Cleared so that the next time the amount becomes valid, the reveal animation plays
            // again.
            _runedAnimation = false;

            await Task.WhenAll(
                BrdSaman.FadeTo(0.3, 150, Easing.CubicInOut),
                BrdMellat.FadeTo(0.3, 150, Easing.CubicInOut),
                SelectGatewaysTitle.FadeTo(0.3, 150, Easing.CubicInOut)
            );

            BrdSaman.IsEnabled = false;
            BrdMellat.IsEnabled = false;

            // A selected gateway is dropped when the amount becomes invalid. ResetGateways sets
            // IsEnabled back to true on both borders, so they are disabled again after it.
            if (!string.IsNullOrEmpty(_selectedGateway2))
            {
                _selectedGateway2 = "";
                ResetGateways();
                BrdSaman.IsEnabled = false;
                BrdMellat.IsEnabled = false;
            }
        }
        else if(_runedAnimation)
        {
            BrdSaman.IsEnabled = true;
            BrdMellat.IsEnabled = true;
            return;
        }
        else
        {
            // Set before any await, so text changes during the animation take the short branch
            // instead of starting the animation a second time.
            _runedAnimation = true;

            double enabledOpacity = 1;

            await Task.WhenAll(
            BrdSaman.FadeTo(enabledOpacity, 150, Easing.CubicInOut),
            BrdMellat.FadeTo(enabledOpacity, 150, Easing.CubicInOut),
            SelectGatewaysTitle.FadeTo(enabledOpacity, 150, Easing.CubicInOut),
            BrdSaman.ScaleTo(0.8, 150),
            BrdMellat.ScaleTo(0.8, 150)
        );
            await Task.Delay(50);
        await Task.WhenAll(
                BrdSaman.ScaleTo(1, 150),
                BrdMellat.ScaleTo(1, 150)
            );

            BrdSaman.IsEnabled = true;
            BrdMellat.IsEnabled = true;
        }
    }

    /// <summary>
    /// The pay button is enabled only with a valid amount, a chosen gateway and no payment running.
    /// The animation runs only when this result differs from BtnPay.IsEnabled, so repeated calls
    /// with the same result change nothing.
    /// </summary>
    private async void UpdatePayButtonState()
    {
        bool isEnabled = CreditAmountLimits.IsValid(_enteredAmount)
                         && !string.IsNullOrEmpty(_selectedGateway2)
                         && !_isProcessingPayment;

        if (isEnabled != BtnPay.IsEnabled)
        {
            BtnPay.IsEnabled = isEnabled;

            if (isEnabled)
            {
                BtnPay.BackgroundColor = Color.FromArgb("#5D189F");
                await Task.WhenAll(
                    BtnPay.FadeTo(1, 150, Easing.CubicOut),
                    BtnPay.ScaleTo(0.85, 120, Easing.CubicIn)
                );
                await BtnPay.ScaleTo(1, 250, Easing.SpringOut);
            }
            else
            {
                // The disabled look fades to 0.2, switches to gray, and then settles at 0.5
                // opacity.
                await BtnPay.FadeTo(0.2, 200, Easing.CubicIn);
                BtnPay.BackgroundColor = Color.FromArgb("#B0B0B0");
                await BtnPay.FadeTo(0.5, 100);
            }
        }
    }

    /// <summary>
    /// While loading, the spinner replaces the button text and the button is disabled.
    /// </summary>
    private void SetPayButtonLoading(bool isLoading)
    {
        if (isLoading)
        {
            BtnPay.Text = "";
            BtnPay.IsEnabled = false;
            PayActivityIndicator.IsVisible = true;
            PayActivityIndicator.IsRunning = true;
            BtnPay.BackgroundColor = Color.FromArgb("#8B5CF6");
        }
        else
        {
            PayActivityIndicator.IsVisible = false;
            PayActivityIndicator.IsRunning = false;
            BtnPay.Text = "پرداخت";
            // This re-enables the button unconditionally; the UpdatePayButtonState call that
            // follows in OnPayClicked sets the real state. The full opacity matches the enabled
            // look, as that call animates only when the state changes.
            BtnPay.IsEnabled = true;
            BtnPay.Opacity = 1;
            BtnPay.BackgroundColor = Color.FromArgb("#5D189F");
        }
    }

    private async void OnPayClicked(object sender, EventArgs e)
    {
        // Rejects the tap when the amount is invalid, no gateway is chosen, or a payment is
        // already running. The amount-range feedback is shown only for an invalid amount while no
        // payment runs.
        if (!CreditAmountLimits.IsValid(_enteredAmount) || string.IsNullOrEmpty(_selectedGateway2) || _isProcessingPayment) 
        {
            if(!CreditAmountLimits.IsValid(_enteredAmount) && !_isProcessingPayment)
            {
                await ShowAmountRangeFeedbackAndReturnToCreditAsync();
            }
            return;
        }

        // These flags are set before the first await, so further taps and gateway changes are
        // rejected. Any earlier source is cancelled and disposed, and the new source's token goes
        // to IncreaseCreditAsync.
        _isProcessingPayment = true;
        _userCancelledPaymentFlow = false;
        _creditPaymentCts?.Cancel();
        _creditPaymentCts?.Dispose();
        _creditPaymentCts = new CancellationTokenSource();

        // With _isProcessingPayment now true, this computes a disabled state.
        UpdatePayButtonState();

        SetPayButtonLoading(true);
        var animationHandled = false;

        try
        {
            _viewModel2.SelectedGateway = _selectedGateway2;

            var oldBalance = _viewModel2.WalletBalance;

            var increase = await _viewModel2.IncreaseCreditAsync(_enteredAmount, _creditPaymentCts.Token);

            // _userCancelledPaymentFlow is reset at the start and checked after the await. When it
            // is set, the result is dropped and no success or failure message appears.
            if (_userCancelledPaymentFlow)
            {
                animationHandled = true;
                _isProcessingPayment = false;
                return;
            }

            // Outcomes other than the three listed show no message here.
            switch (increase.Outcome)
            {
                case CreditIncreaseOutcome.Success:
                    _viewModel2.WalletBalance = oldBalance;
                    animationHandled = true;
                    await ShowAndAutoHideSuccessAsync(increase.NewBalance);
                    break;
                case CreditIncreaseOutcome.PaymentFailed:
                case CreditIncreaseOutcome.FlowError:
                    animationHandled = true;
                    // If the result carries no message, a fixed failure text is shown instead.
                    await ShowAndAutoHideFailureAsync(increase.Message ?? "افزایش اعتبار ناموفق بود.");
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation through the token ends the flow with no message and clears the
            // processing flag.
            animationHandled = true;
            _isProcessingPayment = false;
        }
        catch (Exception ex)
        {
            // An exception after the user cancelled is treated the same way as a cancellation.
            if (_userCancelledPaymentFlow)
            {
                animationHandled = true;
                _isProcessingPayment = false;
                return;
            }
            animationHandled = true;
            await ShowAndAutoHideFailureAsync("خطا در پردازش پرداخت: " + ex.Message);
        }
        finally
        {
            // The source is disposed and set to null on every path, so a later OnPayClicked finds
            // nothing to cancel. On the success and failure paths animationHandled is true and
            // _isProcessingPayment is not cleared here, so the UpdatePayButtonState call below
            // keeps the button disabled.
            _creditPaymentCts?.Dispose();
            _creditPaymentCts = null;
            SetPayButtonLoading(false);
            if (!animationHandled)
                _isProcessingPayment = false;
            UpdatePayButtonState();
        }
    }

    private bool IsOfflineForProfileMutation()
    {
        // The app counts as offline when either connectivity source reports it.
        return ConnectivityState.IsOffline || ConnectivityStateService.IsEffectivelyOfflineForUserMessaging();
    }

    private async void OnEditLegionCodeTapped(object sender, TappedEventArgs e)
    {
        if (IsOfflineForProfileMutation())
        {
            await TopSnackbar.Show("اتصال اینترنت برقرار نیست.\nپس از اتصال دوباره تلاش کنید.", 2500, LayoutOptions.Center);
            return;
        }

        // The form is cleared before the branch load, so a failed load leaves no values from an
        // earlier edit.
        ResetLegionForm();
        var branchesOutcome = await EnsureBranchesCachedAsync();
        if (branchesOutcome != ApiCallOutcome.Success)
        {
            await TopSnackbar.Show(ApiErrorMessages.FromOutcomeForDisplay(branchesOutcome), 2500, LayoutOptions.Center);
            return;
        }

        PreFillLegionPanel(_viewModel2.UserMemberCode);
        await GoToLegionCodePanel();
    }

    /// <summary>
    /// Sets the form to its empty state: 0 for branch and legion number, and -1 for sex and role to
    /// mark them unselected. It hides the role row, selectors and preview, and disables the save
    /// button with a theme-based gray.
    /// </summary>
    private void ResetLegionForm()
    {
        _legionBranchCode = 0;
        _legionBranchName = "";
        _legionLegionNumber = 0;
        _legionSex = -1;
        _legionRole = -1;
        _isNoLegionMode = false;

        BtnNoLegion.BackgroundColor = LegionInactiveColor;
        BtnNoLegion.TextColor = LegionDarkText;
        BtnHasLegion.BackgroundColor = LegionInactiveColor;
        BtnHasLegion.TextColor = LegionDarkText;

        BtnLegionMale.BackgroundColor = LegionInactiveColor;
        BtnLegionMale.ImageSource = null;
        BtnLegionFemale.BackgroundColor = LegionInactiveColor;
        BtnLegionFemale.ImageSource = null;
        BtnLegionMosafer.BackgroundColor = LegionInactiveColor;
        BtnLegionMosafer.ImageSource = null;
        BtnLegionHamSafar.BackgroundColor = LegionInactiveColor;
        BtnLegionHamSafar.ImageSource = null;

        LegionRoleRow.IsVisible = false;
        LegionRoleRow.Opacity = 1;
        LegionRoleRow.Scale = 1;
        BtnSelectBranchLegion.Text = "انتخاب نمایندگی";
        BtnSelectBranchLegion.BackgroundColor = Color.FromArgb("#FFAAAAAA");
        BtnSelectBranchLegion.ImageSource = null;

        BtnSelectBranchLegion.IsVisible = false;
        BtnSelectBranchLegion.Opacity = 1;
        BtnSelectBranchLegion.Scale = 1;
        BtnSelectLegionNum.Text = "انتخاب شماره لژیون";
        BtnSelectLegionNum.BackgroundColor = Color.FromArgb("#FFAAAAAA");
        BtnSelectLegionNum.IsVisible = false;
        BtnSelectLegionNum.ImageSource = null;

        LegionSelectorsPanel.IsVisible = false;
        LegionSelectorsPanel.Opacity = 0;

        CodePreviewCard.IsVisible = false;
        GeneratedCodeLabel.Text = "";
        BtnSaveLegionCode.IsEnabled = false;
        BtnSaveLegionCode.Opacity = 0.5;
        BtnSaveLegionCode.BackgroundColor = Application.Current.RequestedTheme == AppTheme.Light ? (Color)Application.Current.Resources["Gray300"] : (Color)Application.Current.Resources["Gray600"];
    }

    /// <summary>
    /// Reads a member code of the form branch/suffix. An empty code or "A/60" selects the no-legion
    /// option. A code that is not two integers, or whose suffix falls outside the four ranges,
    /// returns after setting only the label, leaving the cleared form as it is.
    /// </summary>
    private void PreFillLegionPanel(string memberCode)
    {
        CurrentMemberCodeLabel.Text = string.IsNullOrWhiteSpace(memberCode) ? "ندارد" : memberCode;

        if (string.IsNullOrWhiteSpace(memberCode) || memberCode == "A/60")
        {
            SelectNoLegionOption();
            return;
        }

        var split = memberCode.Split('/');
        if (split.Length != 2 || !int.TryParse(split[0], out int branch) || !int.TryParse(split[1], out int suffix))
        {
            return;
        }

        int sex, role, legionNum;
        // The hundreds digit of the suffix picks a sex and role pair, and the remainder, 0 to 32,
        // is the legion number. For example, "12/305" gives branch 12, sex 0, role 1 and legion 5,
        // while a suffix of 133 matches no range and returns.
        if (suffix >= 100 && suffix <= 132) { sex = 1; role = 1; legionNum = suffix - 100; }
        else if (suffix >= 200 && suffix <= 232) { sex = 0; role = 0; legionNum = suffix - 200; }
        else if (suffix >= 300 && suffix <= 332) { sex = 0; role = 1; legionNum = suffix - 300; }
        else if (suffix >= 400 && suffix <= 432) { sex = 1; role = 0; legionNum = suffix - 400; }
        else return;

        _legionBranchCode = branch;
        _legionSex = sex;
        _legionRole = role;
        _legionLegionNumber = legionNum;

        BtnHasLegion.BackgroundColor = LegionActiveColor;
        BtnHasLegion.TextColor = LegionWhiteText;
        LegionSelectorsPanel.IsVisible = true;
        LegionSelectorsPanel.Opacity = 1;

        // Sex 1 highlights BtnLegionMale and sex 0 highlights BtnLegionFemale. Role 1 highlights
        // BtnLegionMosafer and role 0 highlights BtnLegionHamSafar.
        if (sex == 1)
        {
            BtnLegionMale.BackgroundColor = LegionActiveColor;
            BtnLegionFemale.BackgroundColor = LegionInactiveColor;
        }
        else
        {
            BtnLegionFemale.BackgroundColor = LegionActiveColor;
            BtnLegionMale.BackgroundColor = LegionInactiveColor;
        }

        LegionRoleRow.IsVisible = true;
        LegionRoleRow.Opacity = 1;
        LegionRoleRow.Scale = 1;

        if (role == 1)
        {
            BtnLegionMosafer.BackgroundColor = LegionActiveColor;
            BtnLegionHamSafar.BackgroundColor = LegionInactiveColor;
        }
        else
        {
            BtnLegionHamSafar.BackgroundColor = LegionActiveColor;
            BtnLegionMosafer.BackgroundColor = LegionInactiveColor;
        }

        BtnSelectBranchLegion.IsVisible = true;
        BtnSelectBranchLegion.Opacity = 1;
        BtnSelectBranchLegion.Scale = 1;
        // The name comes from _cachedBranches, which OnEditLegionCodeTapped fills through
        // EnsureBranchesCachedAsync before calling this method.
        string branchText = LegionSubtitleHelper.ResolveBranchName(_cachedBranches, branch);
        _legionBranchName = branchText;
        BtnSelectBranchLegion.Text = "نمایندگی " + branchText;
        BtnSelectBranchLegion.BackgroundColor = LegionActiveColor;
        BtnSelectBranchLegion.ImageSource = new FontImageSource { Glyph = "\uE86C", FontFamily = "MaterialIcons-Regular", Size = 20, Color = Colors.White };

        BtnSelectLegionNum.Text = $"لژیون شماره {legionNum}";
        BtnSelectLegionNum.BackgroundColor = LegionActiveColor;
        BtnSelectLegionNum.IsVisible = true;
        BtnSelectLegionNum.ImageSource = new FontImageSource { Glyph = "\uE86C", FontFamily = "MaterialIcons-Regular", Size = 20, Color = Colors.White };

        // All fields are set by this point, so the save button state can be worked out from them.
        RecalculateLegionSaveButton();
    }

    /// <summary>
    /// Tries the in-memory list, then the disk cache, then the API, and returns Success as soon as
    /// one of them has branch codes. When offline, it returns NetworkError without calling the API.
    /// </summary>
    private async Task<ApiCallOutcome> EnsureBranchesCachedAsync()
    {
        if (BranchesLocalCache.HasBranchCodes(_cachedBranches))
        {
            return ApiCallOutcome.Success;
        }

        _cachedBranches = BranchesLocalCache.TryLoadFromDisk();
        if (BranchesLocalCache.HasBranchCodes(_cachedBranches))
        {
            return ApiCallOutcome.Success;
        }

        // Cleared so that a disk result without branch codes is not kept.
        _cachedBranches = null;

        if (IsOfflineForProfileMutation())
        {
            return ApiCallOutcome.NetworkError;
        }

        ApiGetResult<List<BranchList>> res = await _apiService.TryGetAsync<List<BranchList>>(
            "api/Branches",
            showErrors: false,
            CancellationToken.None,
            ApiService.ApiAuthMode.Anonymous);
        if (res.Outcome != ApiCallOutcome.Success || res.Data == null || res.Data.Count == 0 ||
            !BranchesLocalCache.HasBranchCodes(res.Data))
        {
            // A successful call that returns no data, an empty list, or a list without branch
            // codes is reported as ServerError. Any other failed outcome is passed on as it is.
            return res.Outcome == ApiCallOutcome.Success ? ApiCallOutcome.ServerError : res.Outcome;
        }

        // The list is kept in the field and in BranchesLocalCache, and is saved under
        // "branches_list" when an IJsonCacheService is registered.
        _cachedBranches = res.Data;
        BranchesLocalCache.Set(_cachedBranches);
        var jsonCache = App.Services?.GetService<IJsonCacheService>();
        if (jsonCache != null)
        {
            await jsonCache.SaveAsync("branches_list", _cachedBranches);
        }

        return ApiCallOutcome.Success;
    }
}
