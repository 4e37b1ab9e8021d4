/*
 * Code-behind for the sign-in page: it checks the phone and password fields, posts the credentials
 * anonymously to the login endpoint, and on success stores the returned token, records the user
 * and swaps the main page for the shell. Field styling is switched between red error colors and
 * theme colors by paired Valid/Invalid helpers, both on the login tap and when the phone field
 * loses focus. The register and OTP labels use their own IsEnabled flag as a guard against double
 * taps while navigation is dispatched. A loading overlay is shown around the network call, after
 * the soft keyboard is hidden.
 */
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Shapes;
using MobApp.Models;
using MobApp.Services;
using MobApp.Utilities;
using MobApp.Views;
using MobApp.Views.Popups;

namespace MobApp;

public partial class LoginPage : ContentPage
{
    /// <summary>
    /// Used only for the login POST and for reading LastError when the call fails.
    /// </summary>
    private readonly ApiService _apiService;
    private readonly IUserService _userService;

    public LoginPage(ApiService apiService, IUserService userService)
    {
        InitializeComponent();

        _apiService = apiService;
        _userService = userService;
    }

    /// <summary>
    /// Fades the page to full opacity over 500 ms each time it appears; if opacity is already 1
    /// nothing visible changes.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        await this.FadeTo(1, 500, Easing.CubicIn);
    }

    private async void OnLoginClicked(object sender, EventArgs e)
    {
        // Both fields are checked and styled before any early return, so every bad field is marked
        // red on one tap.
        bool validPhone = true;
        bool validPass = true;
        if (string.IsNullOrWhiteSpace(PhoneNumberEntry.Text))
        {
            PhoneNumberInvalid();
            validPhone = false;
        }
        if (string.IsNullOrWhiteSpace(PasswordEntry.Text))
        {
            PasswordInvalid();
            validPass = false;
        }
        else
        {
            PasswordValid();
        }

        // The phone rule works on the raw text, which must be exactly 11 characters and begin with
        // "09"; eleven characters starting "08", or ten starting "09", both fail, and so would a
        // number with a stray space.
        if (validPhone && (PhoneNumberEntry.Text.Length != 11 || !PhoneNumberEntry.Text.StartsWith("09")))
        {
            PhoneNumberInvalid();

            // Shows the error message in place of the number: fade out 175 ms, show the text for 1
            // s, fade out again, then restore the number, for about 1.7 s in all.
            await Task.Delay(200);

            //HIDES CURRENT PHONE NUMBER
            await PhoneNumberEntry.FadeTo(0, 175);
            // Forces opacity to 0 so the swap below stays hidden even if the fade ended early.
            PhoneNumberEntry.Opacity = 0;

            // An earlier tap may be showing its error text in the disabled entry; it restores the
            // number itself.
            if (!PhoneNumberEntry.IsEnabled) return;
            // The typed number is saved here because the entry's text is overwritten by the
            // message and must be put back afterwards.
            string phoneNumber = PhoneNumberEntry.Text;

            //SHOWS "SHOMARE ESHTEBAH AST"
            PhoneNumberEntry.MaxLength = 25;
            // MaxLength is raised to 25 so the message is not cut at 11 characters, and the entry
            // is disabled so it cannot be edited while it shows the message.
            PhoneNumberEntry.IsEnabled = false;
            PhoneNumberEntry.Text = "شماره صحیح نیست";
            PhoneNumberEntry.TextColor = Colors.Red;
            await PhoneNumberEntry.FadeTo(1, 175);
            await Task.Delay(1000);
            await PhoneNumberEntry.FadeTo(0, 175);

            //HIDES THE "SHOMARE ESHTEBAH AST"
            PhoneNumberEntry.TextColor = Colors.DarkRed;
            PhoneNumberEntry.IsEnabled = true;
            // MaxLength goes back to 11 before the saved number is written back.
            PhoneNumberEntry.MaxLength = 11;
            PhoneNumberEntry.Text = phoneNumber;

            //SHOW PHONE NUMBER
            await PhoneNumberEntry.FadeTo(1, 175);

            validPhone = false;
        }
        else if (validPhone)
        {
            PhoneNumberValid();
        }

        if (!validPass || !validPhone)
            return;
        // Only the username is trimmed; the password is sent exactly as typed.
        string username = PhoneNumberEntry.Text?.Trim();

        var loginRequest = new Shared.Auth.LoginRequest
        {
            UserName = username,
            Password = PasswordEntry.Text
        };

        // The keyboard is hidden before the overlay fades in so it does not cover the loading
        // animation.
        await DismissKeyboardAsync();
        await ShowLoading();

        var loginResult = await _apiService.TryPostAsync<
            Shared.Auth.LoginRequest,
            MobApp.Models.LoginResponse>(
            "api/auth/login", loginRequest, true, default,
            ApiService.ApiAuthMode.Anonymous, false);
        // The overlay is hidden before the result is checked, so it is gone on both the success
        // and the failure path.
        await HideLoading();

        if (loginResult.Outcome != ApiCallOutcome.Success
            || loginResult.Data is null
            || string.IsNullOrWhiteSpace(loginResult.Data.token))
        {
            var response = loginResult.Data;
            // Rejected credentials are recognised by an Unauthorized outcome, an Unauthorized
            // LastError, or a success that carries no token; these show the invalid-login popup
            // instead of a generic error.
            if (loginResult.Outcome == ApiCallOutcome.Unauthorized
                || _apiService.LastError == ApiService.ApiError.Unauthorized
                || (loginResult.Outcome == ApiCallOutcome.Success
                    && (response is null || string.IsNullOrWhiteSpace(response.token))))
            {
                // Unauthorized, or a successful response without a token: credentials rejected.
                var invalidLoginPopup = new InvalidLoginPopup();
                // The popup receives the phone text as typed in the entry.
                invalidLoginPopup.Phone = PhoneNumberEntry.Text;
                await this.ShowPopupAsync(invalidLoginPopup, new PopupOptions { PageOverlayColor = Colors.Black.WithAlpha(0.7f) });
            }
            else
            {
                // Any other outcome is turned into a message through ApiErrorMessages and shown in
                // a red alert popup.
                string errorMessage = ApiErrorMessages.FromOutcome(loginResult.Outcome);
                if (loginResult.Outcome == ApiCallOutcome.Success)
                    errorMessage = ApiErrorMessages.FromApiError(_apiService.LastError);

                var errorPopup = new CustomAlertPopup(
                    "خطا",
                    errorMessage,
                    true,
                    false,
                    "باشه",
                    "خیر",
                    Color.FromArgb("#FFC62828"),
                    null,
                    Color.FromArgb("#FFC62828"),
                    null,
                    null);
                await this.ShowPopupAsync(errorPopup, new PopupOptions { PageOverlayColor = Colors.Black.WithAlpha(0.7f) });
            }
            return;
        }

        var result = loginResult.Data;

        // The token is written to secure storage under the key "jwt" and also cached in memory
        // through JwtAccess, both before the user is set and the shell is created.
        await SecureStorage.Default.SetAsync("jwt", result.token);
        JwtAccess.SetCached(result.token);

        // The user's id, title, credit, member code and name all come from the login response.
        _userService.SetUser(result.userId, result.userTitle, result.userCredit, result.userMemberCode, result.userName);

        //Schedules the purchased cache sync right after login
        App.SchedulePurchasedCacheSync(result.userId);

        // The shell is resolved from the service container only after login succeeds, then shown
        // with a 300 ms fade.
        await App.SwitchMainPageWithFadeAsync(App.Services.GetRequiredService<AppShell>(), 300);
    }
    /// <summary>
    /// Toggles masking of the password and switches the tapped label's glyph to match the new
    /// state.
    /// </summary>
    private void OnShowPasswordTapped(object sender, EventArgs e)
    {
        PasswordEntry.IsPassword = !PasswordEntry.IsPassword;
        if (sender is Label icon)
            icon.Text = PasswordEntry.IsPassword ? "\ue417" : "\uf042";
    }


    private async void OnRegisterLabelTapped(object sender, EventArgs e)
    {
        // The label's IsEnabled flag serves as a busy flag, so a second tap during navigation is
        // ignored.
        if (!lblRegister.IsEnabled) return;

        try
        {
            lblRegister.IsEnabled = false;

            // Not awaited, so the scale animation runs while the navigation below is dispatched.
            AnimateOnce(lblRegister);

            // Navigation is queued on the dispatcher; the label is enabled again 500 ms after the
            // push completes.
            this.Dispatcher.Dispatch(async () =>
            {
                var registerPage = App.Services.GetRequiredService<RegisterPage>();
                await Navigation.PushAsync(registerPage);
                await Task.Delay(500);
                lblRegister.IsEnabled = true;
            });
        }
        catch (Exception)
        {
            lblRegister.IsEnabled = true;
        }
    }
    /// <summary>
    /// Same double-tap guard and dispatch pattern as the register label.
    /// </summary>
    private void OnOtpTapped(object sender, TappedEventArgs e)
    {
        if (!lblOtp.IsEnabled) return;
        try
        {
            lblOtp.IsEnabled = false;

            AnimateOnce(lblOtp);

            Dispatcher.Dispatch(async () =>
            {
                var otpPage = App.Services.GetRequiredService<OtpPage>();
                // The phone text is handed to the OTP page as it stands, without the format check
                // used for login.
                otpPage.Phone = PhoneNumberEntry.Text;
                await Navigation.PushAsync(otpPage);
                await Task.Delay(500);
                lblOtp.IsEnabled = true;
            });

        }
        catch (Exception)
        {
            lblOtp.IsEnabled = true;
        }
    }

    /// <summary>
    /// Shrinks the element to 80 % and back, 100 ms each way; any exception is discarded because no
    /// caller awaits it.
    /// </summary>
    private async void AnimateOnce(VisualElement v)
    {
        try
        {
            await v.ScaleTo(0.8, 100);
            await v.ScaleTo(1.0, 100);
        }
        catch { }
    }

    /// <summary>
    /// Makes the overlay visible before fading it in, since FadeTo alone would leave it hidden.
    /// </summary>
    private async Task ShowLoading()
    {
        LoadingOverlay.IsVisible = true;
        // Rewinding progress to zero and toggling IsAnimationEnabled off and on starts the
        // animation from the beginning on each login.
        GaldavexLoading.Progress = TimeSpan.Zero;
        GaldavexLoading.IsAnimationEnabled = false;  //reset state
        GaldavexLoading.IsAnimationEnabled = true;   //start animation
        await LoadingOverlay.FadeTo(1, 300);
    }

    private async Task HideLoading()
    {
        // Fades out first, then stops the animation and hides the overlay so it no longer sits
        // over the page.
        await LoadingOverlay.FadeTo(0, 300);
        GaldavexLoading.IsAnimationEnabled = false;  //stop animation
        LoadingOverlay.IsVisible = false;
    }

    /// <summary>
    /// Android-only keyboard dismissal; each lookup is null-conditional, so with no current
    /// activity the call does nothing, and any exception is discarded.
    /// </summary>
    private async Task DismissKeyboardAsync()
    {
        try
        {
            // A 50 ms pause runs before the input method manager is asked to hide the keyboard.
            await Task.Delay(50);
            // Hides the soft keyboard through the current activity's input method manager and window token.
            var activity = Platform.CurrentActivity as Android.App.Activity;
            var imm = activity?.GetSystemService(Android.Content.Context.InputMethodService)
                as Android.Views.InputMethods.InputMethodManager;
            var windowToken = activity?.Window?.DecorView?.WindowToken;
            imm?.HideSoftInputFromWindow(windowToken, Android.Views.InputMethods.HideSoftInputFlags.None);
        }
        catch { }
    }

    /// <summary>
    /// Error styling for the phone field: red border, shadow and icon, a pale red background and
    /// dark red text.
    /// </summary>
    private void PhoneNumberInvalid()
    {
        PhoneNumberBorder.Stroke = Colors.Red;
        PhoneNumberBorder.Background = Color.FromArgb("FFFFE5E5");
        PhoneNumberBorder.Shadow.Brush = Colors.Red;
        PhoneNumberIcon.TextColor = Colors.Red;
        PhoneNumberEntry.TextColor = Colors.DarkRed;
        PhoneNumberEntry.PlaceholderColor = Colors.DarkRed;
    }
    /// <summary>
    /// Restores the phone field's normal colors, taken from app resources according to whether the
    /// light theme is requested.
    /// </summary>
    private void PhoneNumberValid()
    {
        PhoneNumberBorder.Stroke = Application.Current.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Light ? (Color)Application.Current.Resources["Gray100"] : (Color)Application.Current.Resources["Secondary"];
        PhoneNumberBorder.Shadow.Brush = Colors.Black;
        PhoneNumberBorder.Background = Application.Current.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Light ? (Color)Application.Current.Resources["White"] : (Color)Application.Current.Resources["PrimaryDarkText"];
        PhoneNumberIcon.TextColor = Application.Current.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Light ? Color.FromArgb("#FF5D189F") : (Color)Application.Current.Resources["Secondary"];
        PhoneNumberEntry.TextColor = Application.Current.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Light ? (Color)Application.Current.Resources["Black"] : (Color)Application.Current.Resources["White"];
        PhoneNumberEntry.PlaceholderColor = Color.FromArgb("#999");
    }
    private void PasswordInvalid()
    {
        PasswordBorder.Stroke = Colors.Red;
        PasswordBorder.Background = Color.FromArgb("FFFFE5E5");
        PasswordBorder.Shadow.Brush = Colors.Red;
        PasswordIcon.TextColor = Colors.Red;
        PasswordEntry.TextColor = Colors.DarkRed;
        PasswordEntry.PlaceholderColor = Colors.DarkRed;
        ShowPassIcon.TextColor = Colors.Red;
    }
    /// <summary>
    /// Mirrors PhoneNumberValid for the password field and also resets the show-password icon to
    /// gray.
    /// </summary>
    private void PasswordValid()
    {
        PasswordBorder.Stroke = Application.Current.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Light ? (Color)Application.Current.Resources["Gray100"] : (Color)Application.Current.Resources["Secondary"];
        PasswordBorder.Shadow.Brush = Colors.Black;
        PasswordBorder.Background = Application.Current.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Light ? (Color)Application.Current.Resources["White"] : (Color)Application.Current.Resources["PrimaryDarkText"];
        PasswordIcon.TextColor = Application.Current.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Light ? Color.FromArgb("#FF5D189F") : (Color)Application.Current.Resources["Secondary"];
        PasswordEntry.TextColor = Application.Current.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Light ? (Color)Application.Current.Resources["Black"] : (Color)Application.Current.Resources["White"];
        PasswordEntry.PlaceholderColor = Color.FromArgb("#999");
        ShowPassIcon.TextColor = Colors.Gray;
    }

    /// <summary>
    /// On leaving the phone field an empty value counts as valid, so a blank field is only marked
    /// red by the login tap; a non-empty value uses the same length and prefix rule as login.
    /// </summary>
    private void PhoneNumberEntry_Unfocused(object sender, FocusEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(PhoneNumberEntry.Text))
            PhoneNumberValid();

        else if (PhoneNumberEntry.Text.Length != 11 || !PhoneNumberEntry.Text.StartsWith("09"))
            PhoneNumberInvalid();
        else
            PhoneNumberValid();
    }

    private void PasswordEntry_Unfocused(object sender, FocusEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(PasswordEntry.Text))
            PasswordValid();
        else
            PasswordValid();
    }
}
