/*
 * Drives the profile page's change-password panel and the success card for the legion code.
 * Opening the panel resets the form, hides the profile menu and credit button, and animates the
 * panel in; going back plays the same steps in reverse. Each keystroke is filtered and normalised,
 * then restyles its field and recomputes whether the save button is enabled. Saving calls the view
 * model, shows either the success flow or a snackbar, and uses _isChangingPassword to block
 * repeated saves and the back tap while the request runs.
 */
#nullable disable
namespace MobApp.Views;

public partial class ProfilePage : BannerContentPage
{
    private async Task ShowLegionSaveSuccessAsync()
    {
        // مرحله ۱: مخفی کردن کارت لژیون قبلی
        await Task.WhenAll(
            LegionCodeUIContainer.FadeTo(0, 250, Easing.CubicIn),
            LegionCodeUIContainer.ScaleTo(0.9, 250, Easing.CubicIn)
        );
        // The card is hidden only after the fade and scale have both finished, and its vertical
        // offset is cleared so the next show starts from a known position.
        LegionCodeUIContainer.IsVisible = false;
        LegionCodeUIContainer.TranslationY = 0;

        // مرحله ۲: تنظیم متن موفقیت
        SuccessMessageLabel.Text = "کد لژیون با موفقیت تغییر کرد.";

        // مرحله ۳: نمایش کارت موفقیت
        SuccessContainer.IsVisible = true;
        // Opacity and scale are set after IsVisible so the card appears fully transparent and then
        // grows in, rather than flashing at full size for one frame.
        SuccessContainer.Opacity = 0;
        SuccessContainer.Scale = 0.8;

        await Task.WhenAll(
            SuccessContainer.FadeTo(1, 300, Easing.CubicOut),
            SuccessContainer.ScaleTo(1, 300, Easing.CubicOut)
        );

        // مرحله ۴: انیمیشن موفقیت (یکبار)
        SuccessLottie.IsAnimationEnabled = true;
        // Progress is rewound to zero so that a card shown a second time plays the animation from
        // its start.
        SuccessLottie.RepeatCount = 0;
        SuccessLottie.Progress = TimeSpan.Zero;

        // مرحله ۵: نوار پیشرفت
        CloseProgressSuccess.Progress = 0;
        // The 2000 ms linear fill is awaited, so the bar is the visible countdown that decides how
        // long the success card stays open.
        await CloseProgressSuccess.ProgressTo(1.0, 2000, Easing.Linear);

        // مرحله ۶: تأخیر کوتاه قبل از بستن
        await Task.Delay(50);

        // مرحله ۷: بستن کارت موفقیت
        await Task.WhenAll(
            SuccessContainer.FadeTo(0, 250, Easing.CubicIn),
            SuccessContainer.ScaleTo(0.9, 250, Easing.CubicIn)
        );
        SuccessContainer.IsVisible = false;
        SuccessLottie.IsAnimationEnabled = false;

        // ✅ مرجوع کردن دکمه افزایش اعتبار
        BtnIncreaseCredit.IsEnabled = true;
        // The button is made visible again before the grouped animation below so that its spring
        // scale and fade can be seen.
        BtnIncreaseCredit.IsVisible = true;

        // ✅ نمایش مجدد منوی اصلی با انیمیشن شناور
        ProfileMenu.IsVisible = true;
        // These start values match the end state that GoToChangePasswordPanel leaves on the menu
        // (scale 0.9, offset 20), so the menu returns along the same path in reverse.
        ProfileMenu.Opacity = 0;
        ProfileMenu.Scale = 0.9;
        ProfileMenu.TranslationY = 20;

        await Task.WhenAll(
            ProfileMenu.FadeTo(1, 250, Easing.CubicOut),
            ProfileMenu.ScaleTo(1, 250, Easing.CubicOut),
            ProfileMenu.TranslateTo(0, 0, 250, Easing.CubicOut),
            BtnIncreaseCredit.ScaleTo(1, 300, Easing.SpringOut),
            BtnIncreaseCredit.FadeTo(1, 250, Easing.CubicOut),
            AnimateCreditLabelFontAsync(CreditFontNormal, "FontCraditSizeOut")
        );
    }


    /// <summary>
    /// The form is reset before the panel animates in, so text and error styling from an earlier
    /// visit are never visible.
    /// </summary>
    private async void OnChangePasswordTapped(object sender, TappedEventArgs e)
    {
        ResetChangePasswordForm();
        await GoToChangePasswordPanel();
    }

    private void ResetChangePasswordForm()
    {
        // These values match what ApplyPasswordBorderStyle and RecalculatePasswordSaveButton
        // produce for two empty fields: a grey stroke, theme colours, hidden errors and a disabled
        // save button at half opacity.
        NewPasswordEntry.Text = "";
        ConfirmPasswordEntry.Text = "";
        NewPasswordEntry.IsPassword = true;
        ConfirmPasswordEntry.IsPassword = true;
        ShowNewPasswordIcon.Text = "\uE417";
        ShowConfirmPasswordIcon.Text = "\uE417";
        BrdNewPassword.Stroke = Color.FromArgb("#B0B0B0");
        BrdNewPassword.Background = Application.Current.RequestedTheme == AppTheme.Dark
            ? (Color)Application.Current.Resources["White"]
            : (Color)Application.Current.Resources["PrimaryDarkText"];
        BrdConfirmPassword.Stroke = Color.FromArgb("#B0B0B0");
        BrdConfirmPassword.Background = Application.Current.RequestedTheme == AppTheme.Dark
            ? (Color)Application.Current.Resources["White"]
            : (Color)Application.Current.Resources["PrimaryDarkText"];
        NewPasswordEntry.TextColor = Application.Current.RequestedTheme == AppTheme.Dark
            ? (Color)Application.Current.Resources["Black"]
            : (Color)Application.Current.Resources["White"];
        ConfirmPasswordEntry.TextColor = Application.Current.RequestedTheme == AppTheme.Dark
            ? (Color)Application.Current.Resources["Black"]
            : (Color)Application.Current.Resources["White"];
        NewPasswordErrorLabel.IsVisible = false;
        ConfirmPasswordErrorLabel.IsVisible = false;
        BtnSavePassword.IsEnabled = false;
        BtnSavePassword.Opacity = 0.5;
        BtnSavePassword.BackgroundColor = Application.Current.RequestedTheme == AppTheme.Dark
            ? (Color)Application.Current.Resources["Gray300"]
            : (Color)Application.Current.Resources["Gray600"];
    }

    /// <summary>
    /// The credit button is disabled before the 250 ms exit animation starts, so it cannot be
    /// tapped while it fades and shrinks.
    /// </summary>
    private async Task GoToChangePasswordPanel()
    {
        // ✅ غیرفعال کردن دکمه افزایش اعتبار برای جلوگیری از تداخل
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
        // Only the offset is cleared here; the menu's opacity of 0 and scale of 0.9 stay in place
        // until GoBackFromChangePasswordPanel sets them again before fading it in.
        ProfileMenu.TranslationY = 0;

        // The panel starts transparent, at 0.9 scale and 20 units down, then settles in place over
        // 350 ms, a little slower than the 250 ms exit.
        ChangePasswordUIContainer.IsVisible = true;
        ChangePasswordUIContainer.Opacity = 0;
        ChangePasswordUIContainer.Scale = 0.9;
        ChangePasswordUIContainer.TranslationY = 20;

        await Task.WhenAll(
            ChangePasswordUIContainer.FadeTo(1, 350, Easing.CubicOut),
            ChangePasswordUIContainer.ScaleTo(1, 350, Easing.CubicOut),
            ChangePasswordUIContainer.TranslateTo(0, 0, 350, Easing.CubicOut)
        );
    }

    /// <summary>
    /// Reverses GoToChangePasswordPanel: the panel fades, shrinks and slides down, then the menu
    /// and credit button are restored with the same animation as ShowLegionSaveSuccessAsync.
    /// </summary>
    private async Task GoBackFromChangePasswordPanel()
    {
        await Task.WhenAll(
            ChangePasswordUIContainer.FadeTo(0, 250, Easing.CubicIn),
            ChangePasswordUIContainer.ScaleTo(0.9, 250, Easing.CubicIn),
            ChangePasswordUIContainer.TranslateTo(0, 20, 250, Easing.CubicIn)
        );

        ChangePasswordUIContainer.IsVisible = false;
        ChangePasswordUIContainer.TranslationY = 0;

        // ✅ مرجوع کردن دکمه افزایش اعتبار
        BtnIncreaseCredit.IsEnabled = true;
        BtnIncreaseCredit.IsVisible = true;

ProfileMenu.IsVisible = true;
        ProfileMenu.Opacity = 0;
        ProfileMenu.Scale = 0.9;
        ProfileMenu.TranslationY = 20;

        await Task.WhenAll(
            ProfileMenu.FadeTo(1, 250, Easing.CubicOut),
            ProfileMenu.ScaleTo(1, 250, Easing.CubicOut),
            ProfileMenu.TranslateTo(0, 0, 250, Easing.CubicOut),
            BtnIncreaseCredit.ScaleTo(1, 300, Easing.SpringOut),
            BtnIncreaseCredit.FadeTo(1, 250, Easing.CubicOut),
            AnimateCreditLabelFontAsync(CreditFontNormal, "FontCraditSizeOut")
        );
    }

    /// <summary>
    /// Uses the same flag that OnSavePasswordTapped holds for the whole save, so the panel cannot
    /// be closed while a request or its success animation is running.
    /// </summary>
    private async void OnBackFromChangePasswordTapped(object sender, TappedEventArgs e)
    {
        // ✅ جلوگیری از بسته شدن پنل هنگام تکمیل ثبت رمز عبور
        if (_isChangingPassword) return;
        await GoBackFromChangePasswordPanel();
    }

    private void OnToggleNewPassword(object sender, TappedEventArgs e)
    {
        // Masking is toggled and the icon glyph follows the new state; ResetChangePasswordForm
        // sets the masked state back together with its glyph.
        NewPasswordEntry.IsPassword = !NewPasswordEntry.IsPassword;
        ShowNewPasswordIcon.Text = NewPasswordEntry.IsPassword ? "\uE417" : "\uF042";
    }

    private void OnToggleConfirmPassword(object sender, TappedEventArgs e)
    {
        ConfirmPasswordEntry.IsPassword = !ConfirmPasswordEntry.IsPassword;
        ShowConfirmPasswordIcon.Text = ConfirmPasswordEntry.IsPassword ? "\uE417" : "\uF042";
    }

    private async void OnNewPasswordTextChanged(object sender, TextChangedEventArgs e)
    {
        // Setting NewPasswordEntry.Text inside this handler raises TextChanged again, and this
        // flag makes that nested call return at once instead of validating the text twice.
        if (_isInternalNewPassChange) return;
        var text = e.NewTextValue ?? string.Empty;

        // Any Persian letter rejects the whole edit by restoring the previous text and moving the
        // cursor to the end; the snackbar is awaited only after the flag has been cleared.
        if (MobApp.Utilities.InputHelper.ContainsPersianLetter(text))
        {
            _isInternalNewPassChange = true;
            NewPasswordEntry.Text = e.OldTextValue ?? string.Empty;
            NewPasswordEntry.CursorPosition = NewPasswordEntry.Text.Length;
            _isInternalNewPassChange = false;
            await TopSnackbar.Show("فقط عدد و حروف انگلیسی مجاز است.", 2000, LayoutOptions.Center);
            return;
        }

        // When conversion changes the text, the converted string replaces it and the handler
        // returns; styling and the save button are updated only for text that conversion leaves
        // unchanged.
        var converted = MobApp.Utilities.InputHelper.ConvertToEnglishNumbers(text);
        if (converted != text)
        {
            _isInternalNewPassChange = true;
            NewPasswordEntry.Text = converted;
            NewPasswordEntry.CursorPosition = converted.Length;
            _isInternalNewPassChange = false;
            return;
        }

        ApplyPasswordBorderStyle(BrdNewPassword, NewPasswordEntry, NewPasswordErrorLabel, text);
        RecalculatePasswordSaveButton();
    }

    private async void OnConfirmPasswordTextChanged(object sender, TextChangedEventArgs e)
    {
        // Mirrors OnNewPasswordTextChanged step for step, with its own flag, so a change made
        // inside one field's handler is not ignored by the other field.
        if (_isInternalConfirmPassChange) return;
        var text = e.NewTextValue ?? string.Empty;

        if (MobApp.Utilities.InputHelper.ContainsPersianLetter(text))
        {
            _isInternalConfirmPassChange = true;
            ConfirmPasswordEntry.Text = e.OldTextValue ?? string.Empty;
            ConfirmPasswordEntry.CursorPosition = ConfirmPasswordEntry.Text.Length;
            _isInternalConfirmPassChange = false;
            await TopSnackbar.Show("فقط عدد و حروف انگلیسی مجاز است.", 2000, LayoutOptions.Center);
            return;
        }

        var converted = MobApp.Utilities.InputHelper.ConvertToEnglishNumbers(text);
        if (converted != text)
        {
            _isInternalConfirmPassChange = true;
            ConfirmPasswordEntry.Text = converted;
            ConfirmPasswordEntry.CursorPosition = converted.Length;
            _isInternalConfirmPassChange = false;
            return;
        }

        ApplyPasswordBorderStyle(BrdConfirmPassword, ConfirmPasswordEntry, ConfirmPasswordErrorLabel, text);
        RecalculatePasswordSaveButton();
    }

    /// <summary>
    /// Sorts the text into three states: empty gives the neutral theme look; "abc" (length 3) gives
    /// red styling with the error label; "abcd" (length 4) or longer gives green styling.
    /// </summary>
    private void ApplyPasswordBorderStyle(Border border, Entry entry, Label errorLabel, string text)
    {
        bool isDark = Application.Current.RequestedTheme == AppTheme.Dark;

        if (string.IsNullOrEmpty(text))
        {
            border.Stroke = Color.FromArgb("#B0B0B0");
            border.Background = isDark
                ? (Color)Application.Current.Resources["White"]
                : (Color)Application.Current.Resources["PrimaryDarkText"];
            entry.TextColor = isDark
                ? (Color)Application.Current.Resources["Black"]
                : (Color)Application.Current.Resources["White"];
            errorLabel.IsVisible = false;
        }
        else if (text.Length < 4)
        {
            border.Stroke = Colors.Red;
            border.Background = Colors.Pink;
            entry.TextColor = Colors.DarkRed;
            errorLabel.IsVisible = true;
        }
        else
        {
            border.Stroke = Colors.Green;
            border.Background = Colors.LightGreen;
            entry.TextColor = Colors.DarkGreen;
            errorLabel.IsVisible = false;
        }
    }

    /// <summary>
    /// Reads both entries directly, so the result does not depend on which field changed. Example:
    /// new "abcd" and confirm "abce" means both are long enough but differ, so the mismatch message
    /// shows and saving stays disabled.
    /// </summary>
    private void RecalculatePasswordSaveButton()
    {
        string newPass = NewPasswordEntry.Text ?? "";
        string confirmPass = ConfirmPasswordEntry.Text ?? "";
        bool isValid = newPass.Length >= 4;
        bool hasConfirm = confirmPass.Length >= 4;
        bool passwordsMatch = newPass == confirmPass;
        // Because this runs after ApplyPasswordBorderStyle, this line decides the final visibility
        // of the confirm label: with confirm "abc", hasConfirm is false and the label is hidden.
        ConfirmPasswordErrorLabel.IsVisible = hasConfirm && !passwordsMatch;
        if (hasConfirm && !passwordsMatch)
            ConfirmPasswordErrorLabel.Text = "رمز عبور و تکرار آن یکسان نیستند";
        bool allValid = isValid && hasConfirm && passwordsMatch;
        BtnSavePassword.IsEnabled = allValid;
        BtnSavePassword.Opacity = allValid ? 1 : 0.5;
        // The purple fill applies only when every check passes; otherwise the theme's grey is
        // used, the same one ResetChangePasswordForm sets.
        BtnSavePassword.BackgroundColor = allValid
            ? Color.FromArgb("#5D189F")
            : Application.Current.RequestedTheme == AppTheme.Dark
                ? (Color)Application.Current.Resources["Gray300"]
                : (Color)Application.Current.Resources["Gray600"];
    }

    /// <summary>
    /// Loading clears the caption and shows the spinner. Leaving the loading state does not simply
    /// re-enable the button; it recomputes enablement from the current entries.
    /// </summary>
    private void SetPasswordButtonLoading(bool isLoading)
    {
        if (isLoading)
        {
            BtnSavePassword.Text = "";
            BtnSavePassword.IsEnabled = false;
            PasswordActivityIndicator.IsVisible = true;
            PasswordActivityIndicator.IsRunning = true;
            BtnSavePassword.BackgroundColor = Color.FromArgb("#8B5CF6");
        }
        else
        {
            PasswordActivityIndicator.IsVisible = false;
            PasswordActivityIndicator.IsRunning = false;
            BtnSavePassword.Text = "ذخیره رمز عبور";
            RecalculatePasswordSaveButton();
        }
    }

    private async void OnSavePasswordTapped(object sender, EventArgs e)
    {
        // ✅ جلوگیری از تپ مجدد در طول پردازش
        if (_isChangingPassword) return;

        // The length and match checks are repeated here, so the request is sent only when the same
        // rules that enable the button pass at tap time.
        string newPassword = NewPasswordEntry.Text ?? "";
        string confirmPassword = ConfirmPasswordEntry.Text ?? "";

        if (newPassword.Length < 4 || newPassword != confirmPassword)
            return;

        // The flag is set before the first await, so a second tap or a back tap during the request
        // returns at once.
        _isChangingPassword = true;
        SetPasswordButtonLoading(true);

        try
        {
            // A false result shows the view model's message, or a default text when that message
            // is null.
            var (success, message) = await _viewModel2.ChangePasswordAsync(newPassword);
            if (success)
            {
                // === موفقیت ===
                await ShowChangePasswordSuccessAsync();
            }
            else
            {
                // ✅ نمایش خطا از طریق TopSnackbar
                await TopSnackbar.Show(message ?? "تغییر رمز عبور ناموفق بود. دوباره تلاش کنید.", 2500, LayoutOptions.Center);
            }
        }
        catch
        {
            // Catches any exception from the request or from the success animation and shows a
            // generic connection message instead.
            await TopSnackbar.Show("خطا در ارتباط با سرور. دوباره تلاش کنید.", 2500, LayoutOptions.Center);
        }
        finally
        {
            // The finally block clears the flag and restores the button whether the request
            // succeeded, failed or threw; on success this happens only after
            // ShowChangePasswordSuccessAsync has finished.
            _isChangingPassword = false;
            SetPasswordButtonLoading(false);
        }
    }
}
