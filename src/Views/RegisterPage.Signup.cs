/*
 * Runs the later signup steps of the registration page: choosing a legion to build the member
 * code, checking that the phone number is not already registered, validating the password,
 * requesting and verifying an SMS code, and creating the account. The phone check holds its
 * in-flight request in _phoneCheckCts so that a newer check cancels the older one, and it records
 * the result in _phoneState. RecalculateNextState combines _phoneState with _validPassword to
 * enable or disable the signup button. SaveToOtpRequest starts the code timer and the OTP
 * listener, and CheckVerifyCode later sends the four-digit code. Only after the server accepts the
 * code does SaveUserToDB create the account, using the memberCodeResult that CreateMemberCode
 * built when the legion was chosen.
 */
using MobApp.Services;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui.ApplicationModel;
using Shared.Users;
using Shared.Auth;

namespace MobApp.Views;
public partial class RegisterPage : ContentPage
{
    /// <summary>
    /// Shows the legion popup on the main thread; the page is updated only when the popup returns a
    /// selection.
    /// </summary>
    private async void btnSelectLegion_Clicked(object sender, EventArgs e)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var popup = new Popups.SelectLegionPopup();

            // The overlay colour is black at 70% alpha; the popup's typed result carries the
            // chosen legion.
            var result = await this.ShowPopupAsync<Models.LegionSelectionResult>(popup, new CommunityToolkit.Maui.PopupOptions
            {
                PageOverlayColor = Colors.Black.WithAlpha(0.70f),
            });

            // The result is null when the popup closes without a selection, and then nothing on
            // the page changes.
            var selected = result?.Result;

            if (selected != null)
            {
                btnSelectLegion.ImageSource = new FontImageSource
                {
                    Glyph = "\ue86c",
                    FontFamily = "MaterialIcons-Regular",
                    Size = 20,
                    Color = Colors.White
                };

                btnSelectLegion.Text = $"لژیون شماره {selected.LegionNumber}";
                btnSelectLegion.BackgroundColor = LightColor;
                btnSecondNext.BackgroundColor = ActiveButtonColor;
                btnSecondNext.TextColor = WhiteColor;

                btnSecondNext.IsEnabled = true;

                // _nameAnimatedOnce keeps the activation animation of the next button to the first
                // selection, so choosing a different legion later only updates the text and the
                // code.
                if (!_nameAnimatedOnce)
                {
                    AnimateOnce(btnSecondNext);
                    BtnActiveAnimation(btnSecondBack, btnSecondNext);
                }

                _nameAnimatedOnce = true;
                // The legion number is stored before CreateMemberCode runs because that method
                // reads memberCode.LegionCode.
                memberCode.Complete = true;
                memberCode.LegionCode = selected.LegionNumber;
                CreateMemberCode();
            }

        });

    }

    /// <summary>
    /// Builds memberCodeResult as "BranchCode/status", where a base of 100, 200, 300 or 400 is
    /// chosen from Sex and Status and the legion number is added to it. For example, Sex 0, Status
    /// 0 and LegionCode 7 give 207, so a branch code of 12 yields "12/207".
    /// </summary>
    private void CreateMemberCode()
    {
        int status = 0;
        // A Sex value other than 0 or 1 matches no case, so status stays 0 and the code ends in
        // "/0".
        switch (memberCode.Sex)
        {
            case 0:
                if (memberCode.Status == 0)
                {
                    status = 200 + memberCode.LegionCode;
                }
                else
                {
                    status = 300 + memberCode.LegionCode;
                }
                break;
            case 1:
                if (memberCode.Status == 0)
                {
                    status = 400 + memberCode.LegionCode;
                }
                else
                {
                    status = 100 + memberCode.LegionCode;
                }
                break;
        }

        memberCodeResult = $"{memberCode.BranchCode}/{status}";
    }

    /// <summary>
    /// Flips password masking, then sets the tapped label's glyph from the new IsPassword value so
    /// the icon always matches the current state.
    /// </summary>
    private void OnShowPasswordTapped(object sender, EventArgs e)
    {
        PasswordEntry.IsPassword = !PasswordEntry.IsPassword;

        if (sender is Label lbl)
        {
            lbl.Text = PasswordEntry.IsPassword
                ? "\ue417"
                : "\uf042";
        }
    }

    /// <summary>
    /// Marks the phone field as rejected: the icon, border and text turn red and signup is locked
    /// until a later check succeeds.
    /// </summary>
    private async void InvalidPhoneNumber()
    {
        // Cancelling first sends any pending availability check down its cancelled path rather
        // than applying a result on top of this red state.
        CancelPhoneCheck();
        LoadingPhoneCheck.Opacity = 1;
        LoadingPhoneCheck.TextColor = Colors.Red;
        LoadingPhoneCheck.Text = "\ue5cd";
        PhoneBorder.Stroke = Colors.Red;
        PhoneBorder.Background = Colors.Pink;
        PhoneIcon.TextColor = Colors.Red;
        PhoneNumberEntry.TextColor = Colors.DarkRed;
        PhoneNumberEntry.PlaceholderColor = Colors.Red;

        AnimateOnce(PhoneNumberEntry);

        // _phoneState is left unchanged here; only the button and _validPhoneNumber are reset.
        btnSignup.IsEnabled = false;
        btnSignup.BackgroundColor = InactiveButtonColor;
        _validPhoneNumber = false;
    }

    /// <summary>
    /// Restores the neutral password styling, picking the background and text colours from theme
    /// resources: White and Black in the light theme, PrimaryDarkText and White otherwise.
    /// </summary>
    private async void ClearPasswordStyle()
    {
        PasswordBorder.Stroke = StrokeColor;
        PasswordBorder.Background = Application.Current.RequestedTheme == AppTheme.Light ? (Color)Application.Current.Resources["White"] : (Color)Application.Current.Resources["PrimaryDarkText"];
        PasswordIcon.TextColor = selectedColor;
        ShowPassworIcon.TextColor = Colors.Gray;
        PasswordEntry.TextColor = Application.Current.RequestedTheme == AppTheme.Light ? (Color)Application.Current.Resources["Black"] : (Color)Application.Current.Resources["White"];
        PasswordEntry.PlaceholderColor = PlaceholderColor;
    }

    /// <summary>
    /// Restores the neutral phone styling with the same theme rule as the password field, and hides
    /// the status indicator by setting its opacity to 0.
    /// </summary>
    private async void ClearPhoneNumberStyle()
    {
        LoadingPhoneCheck.Opacity = 0;
        LoadingPhoneCheck.TextColor = selectedColor;
        PhoneBorder.Stroke = StrokeColor;
        PhoneBorder.Background = Application.Current.RequestedTheme == AppTheme.Light ? (Color)Application.Current.Resources["White"] : (Color)Application.Current.Resources["PrimaryDarkText"];
        PhoneIcon.TextColor = selectedColor;
        PhoneNumberEntry.TextColor = Application.Current.RequestedTheme == AppTheme.Light ? (Color)Application.Current.Resources["Black"] : (Color)Application.Current.Resources["White"];
        PhoneNumberEntry.PlaceholderColor = PlaceholderColor;
    }

    /// <summary>
    /// Spins the indicator 0 to 360 degrees every 800 ms at a 16 ms frame rate, repeating for as
    /// long as _loadingRotate stays true.
    /// </summary>
    private void StartRotation()
    {
        // Committing a second animation named "rotate" would replace the running one, so a spin
        // already in progress is kept as it is.
        if (LoadingPhoneCheck.AnimationIsRunning("rotate"))
            return;

        _loadingRotate = true;
        new Animation(v => LoadingPhoneCheck.Rotation = v, 0, 360)
            .Commit(
                LoadingPhoneCheck,
                "rotate",
                16,
                800,
                Easing.Linear,
                null,
                () => _loadingRotate
            );
    }

    private void StopRotation()
    {
        // The flag is cleared before the abort so that the repeat callback cannot start another
        // cycle.
        _loadingRotate = false;
        LoadingPhoneCheck.AbortAnimation("rotate");
        LoadingPhoneCheck.Rotation = 0; // بازگشت به حالت صاف
    }

    /// <summary>
    /// A check runs only when PhoneNumberFormat accepts the text; text it rejects triggers no
    /// request and no red styling here.
    /// </summary>
    private async void PhoneNumberEntry_TextChanged(object sender, TextChangedEventArgs e)
    {
        _isUserTyping = true;

        if (PhoneNumberFormat())
        {
            await PhoneNumberCalculate();
        }
    }

    /// <summary>
    /// Focus is set through the main-thread queue after a 30 ms delay, and the cursor is placed
    /// after the last character so the user can edit the number that was rejected.
    /// </summary>
    private void EnsurePhoneFocus()
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Task.Delay(30);
            PhoneNumberEntry.Focus();
            PhoneNumberEntry.CursorPosition = PhoneNumberEntry.Text.Length;
        });
    }

    /// <summary>
    /// Asks the server whether the phone number is already registered and moves _phoneState from
    /// Checking to Available, Duplicate or Unknown. Each exit path passes through the finally
    /// block, which unlocks the entry, stops the spinner and re-evaluates the signup button.
    /// </summary>
    private async Task PhoneNumberCalculate()
    {
        var phone = PhoneNumberEntry.Text;

        // اگر همان شماره قبلاً چک شده و نتیجه مشخص داشته
        if (phone == _lastCheckedPhone)
        {
            if (_phoneState == PhoneState.Available || _phoneState == PhoneState.Duplicate)
                return;
        }

        // Cancels the previous request so that only the newest check owns _phoneCheckCts and its
        // token.
        CancelPhoneCheck();

        _phoneCheckCts = new CancellationTokenSource();
        var token = _phoneCheckCts.Token;

        // حالت Checking
        _phoneState = PhoneState.Checking;
        // The button stays locked while the answer is pending, so an earlier Available result
        // cannot carry over to a new number.
        DeActiveSignupButton();

        LoadingPhoneCheck.Opacity = 1;
        LoadingPhoneCheck.Text = "\ue41a";

        // The entry is read-only during the request, so the number cannot change while its answer
        // is outstanding.
        PhoneNumberEntry.IsReadOnly = true;
        StartRotation();

        try
        {
            var model = new ExistsUserName { UserName = phone };

            var apiRes = await _apiService.TryPostAsync<ExistsUserName, Models.ExistsUserNameResponse>(
                "api/users/ExistsUserName",
                model,
                showErrors: false,
                ct: token,
                ApiService.ApiAuthMode.Anonymous,
                attachDeviceHeader: false);

            // The token is cancelled when a newer check or InvalidPhoneNumber replaced this one.
            // While _isUserTyping is set, only the indicator is hidden and the newer flow decides
            // the state.
            if (token.IsCancellationRequested && _isUserTyping)
            {
                LoadingPhoneCheck.Opacity = 0;
                return;
            }

            // A cancellation outside typing leaves the answer unknown, so a retry button is
            // offered and the field returns to its neutral style.
            if (token.IsCancellationRequested)
            {
                _phoneState = PhoneState.Unknown;
                PhoneRetryCheck.IsVisible = true;
                PhoneRetryCheck.Opacity = 1;
                ClearPhoneNumberStyle();
                RecalculateNextState();
                LoadingPhoneCheck.Opacity = 0;
                return;
            }

            // A failed call and a successful call without data are both treated as Unknown, but
            // the snackbar appears only when the outcome itself is a failure.
            if (apiRes.Outcome != ApiCallOutcome.Success || apiRes.Data is null)
            {
                _phoneState = PhoneState.Unknown;
                PhoneRetryCheck.IsVisible = true;
                PhoneRetryCheck.Opacity = 1;
                ClearPhoneNumberStyle();
                RecalculateNextState();
                LoadingPhoneCheck.Opacity = 0;

                if (apiRes.Outcome != ApiCallOutcome.Success)
                    await TopSnackbar.Show(ApiErrorMessages.FromOutcome(apiRes.Outcome), 2500, LayoutOptions.Center);

                return;
            }

            // A usable answer arrived, so the retry button from an earlier failure is hidden.
            PhoneRetryCheck.IsVisible = false;
            PhoneRetryCheck.Opacity = 0;

            // حالت Duplicate / Available
            if (apiRes.Data.existsUserName)
            {
                _phoneState = PhoneState.Duplicate;
                // The snackbar is awaited first, then the field turns red and focus returns to the
                // entry.
                await TopSnackbar.Show("شماره وارد شده موجود است.", 2000, LayoutOptions.Center);
                InvalidPhoneNumber();
                EnsurePhoneFocus();
            }
            else
            {
                // Available is one of the two conditions RecalculateNextState needs before it
                // enables signup.
                _phoneState = PhoneState.Available;

                LoadingPhoneCheck.TextColor = Colors.Green;
                LoadingPhoneCheck.Text = "\ue5ca";
                PhoneBorder.Stroke = Colors.Green;
                PhoneBorder.Background = Colors.LightGreen;
                PhoneIcon.TextColor = Colors.Green;
                PhoneNumberEntry.TextColor = Colors.DarkGreen;

                AnimateOnce(PhoneNumberEntry);
            }
        }
        finally
        {
            // This also runs after the early returns above, so the entry is never left read-only
            // and the spinner never keeps running.
            PhoneNumberEntry.IsReadOnly = false;
            StopRotation();
            RecalculateNextState();
        }
    }

    /// <summary>
    /// A tap runs the check again when the format is accepted, and marks the number invalid
    /// otherwise.
    /// </summary>
    private async void TapGestureRecognizer_Tapped(object sender, TappedEventArgs e)
    {
        if (PhoneNumberFormat())
        {
            await PhoneNumberCalculate();
        }
        else
        {
            InvalidPhoneNumber();
        }
    }

    private void RecalculateNextState()
    {
        // فقط وقتی می‌توانیم دکمه بعدی را فعال کنیم که:
        // 1) شماره Available باشد
        // 2) پسورد معتبر باشد
        if (_phoneState == PhoneState.Available && _validPassword)
        {
            ActiveSignupButton();
        }
        else
        {
            DeActiveSignupButton();
        }
    }

    /// <summary>
    /// Uses null-conditional calls so it can run when no check has started; the field is cleared so
    /// that later calls do not touch the disposed source.
    /// </summary>
    private void CancelPhoneCheck()
    {
        _phoneCheckCts?.Cancel();
        _phoneCheckCts?.Dispose();
        _phoneCheckCts = null;
    }

    /// <summary>
    /// Validates the password as it is typed, and keeps _validPassword and the field colours in
    /// step with the text.
    /// </summary>
    private async void PasswordEntry_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Empty text always resets to the neutral style and invalid state, whatever
        // _firstEnterPass holds.
        if (string.IsNullOrEmpty(PasswordEntry.Text))
        {
            _validPassword = false;
            ClearPasswordStyle();
            RecalculateNextState();
            return;
        }

        string raw = e.NewTextValue ?? string.Empty;

        // ۱) حروف فارسی
        if (MobApp.Utilities.InputHelper.ContainsPersianLetter(raw))
        {
            // Setting Text raises TextChanged again, and the flag lets that nested call return at
            // the _isInternalPassChange check instead of restyling. The text reverts to its
            // previous value, so the rejected letter never stays in the field.
            _isInternalPassChange = true;
            PasswordEntry.Text = e.OldTextValue ?? string.Empty;
            PasswordEntry.CursorPosition = PasswordEntry.Text.Length;
            _isInternalPassChange = false;

            await TopSnackbar.Show("فقط عدد و حروف انگلیسی مجاز است.", 2000, LayoutOptions.Center);
            return;
        }

        // ۲) وقتی لازم نیست تبدیل اعداد فارسی انجام بدیم
        if (PasswordEntry.Text?.Length >= 4)
            _firstEnterPass = true;

        // _firstEnterPass becomes true once the text first reaches four characters and is not
        // reset here. Before that, typing "12" shows no colours; afterwards, deleting down to "12"
        // turns the field red.
        if (!_firstEnterPass)
            return;

        if (_isInternalPassChange)
            return;

        // تبدیل موقت عدد فارسی به عدد استاندارد
        string converted = MobApp.Utilities.InputHelper.ConvertToEnglishNumbers(raw);

        // The entry is rewritten only when the helper changed something, which avoids a needless
        // TextChanged event.
        if (converted != raw)
        {
            _isInternalPassChange = true;
            PasswordEntry.Text = converted;
            PasswordEntry.CursorPosition = converted.Length;
            _isInternalPassChange = false;
        }

        // ۳) بررسی طول پسورد
        if (PasswordEntry.Text?.Length < 4)
        {
            // حالت ناموفق
            if (PasswordEntry.Text?.Length > 0)
            {
                // The red state is set only for one to three characters, because empty text was
                // already handled at the top.
                PasswordBorder.Stroke = Colors.Red;
                PasswordBorder.Background = Colors.Pink;
                PasswordIcon.TextColor = Colors.Red;
                ShowPassworIcon.TextColor = Colors.Red;
                PasswordEntry.TextColor = Colors.DarkRed;
                _validPassword = false;
            }
        }

        else if (PasswordEntry.Text?.Length >= 4)
        {
            // حالت موفق
            PasswordBorder.Stroke = Colors.Green;
            PasswordBorder.Background = Colors.LightGreen;
            PasswordIcon.TextColor = Colors.Green;
            ShowPassworIcon.TextColor = Colors.Green;
            PasswordEntry.TextColor = Colors.DarkGreen;
            // Four or more characters are the only rule for a valid password.
            _validPassword = true;
        }

        // Each path that reaches this point re-checks the signup button, because the password can
        // turn valid before or after the phone check finishes.
        RecalculateNextState();
    }

    /// <summary>
    /// Locks signup and clears _activeSignupEffect so that the next activation plays its animation
    /// again.
    /// </summary>
    private void DeActiveSignupButton()
    {
        btnSignup.BackgroundColor = InactiveButtonColor;
        btnSignup.TextColor = InactiveButtonTextColor;
        btnSignup.IsEnabled = false;
        _activeSignupEffect = false;

        // برگرداندن به حالت deactive
        BtnDeactiveAnimation(btnBack, btnSignup);
    }

    private void ActiveSignupButton()
    {
        btnSignup.BackgroundColor = ActiveButtonColor;
        btnSignup.TextColor = WhiteColor;
        btnSignup.IsEnabled = true;

        // The pulse and the button-pair animation run once per change from locked to active, not
        // on every call while the button is already active.
        if (!_activeSignupEffect)
        {
            AnimateOnce(btnSignup);
            _activeSignupEffect = true;
            BtnActiveAnimation(btnBack, btnSignup);
        }
    }
    /// <summary>
    /// Asks the server to send a code. On 1 it reveals the code entry, starts the resend timer and
    /// begins listening for the SMS; on 0 it warns about a VPN; on -1 the alert has already been
    /// shown.
    /// </summary>
    private async void SaveToOtpRequest()
    {
        var otpResult = await CheckOtpRequest();

        if (otpResult == 1)
        {
            await ShowHiddenOTPCode();
            StartSMSTimer();
            // Resetting the flag makes OnSendCode subscribe to OTP messages again for this
            // request.
            _isOtpSubscribed = false;
            MainActivity.StartOtpListener();
            OnSendCode();
        }
        else if (otpResult == 0)
        {
            await ShowVpnWarningDialog();
        }
    }

    /// <summary>
    /// Maps the call to 1 or 0 from the server's bool, and to -1 when the call itself fails, after
    /// showing the error message.
    /// </summary>
    private async Task<int> CheckOtpRequest()
    {
        var deviceId = _deviceService.GetDeviceId();

        var model = new
        {
            phone = PhoneNumberEntry.Text,
            deviceId = deviceId
        };

        var otpRes = await _apiService.TryPostAsync<object, bool>(
            "api/users/otpRequest",
            model,
            showErrors: false,
            ct: default,
            ApiService.ApiAuthMode.Anonymous,
            attachDeviceHeader: false);

        if (otpRes.Outcome != ApiCallOutcome.Success)
        {
            await ShowMessageAlert(ApiErrorMessages.FromOutcome(otpRes.Outcome));
            return -1;
        }

        return otpRes.Data ? 1 : 0;
    }

    /// <summary>
    /// Stops any earlier timer first so that two timers never count down together, then disables
    /// the resend label for two minutes, first shown as "02:00".
    /// </summary>
    private void StartSMSTimer()
    {
        StopAndCleanupTimer();

        TimerLabel.IsEnabled = false;
        TimerLabel.TextColor = Color.FromArgb("FFAAAAAA");

        remaining = TimeSpan.FromMinutes(2);
        TimerLabel.Text = "ارسال مجدد کد تا " + remaining.ToString(@"mm\:ss");

        // A dispatcher timer ticks on the UI thread, so OnTimerTick can update the label directly.
        timer = Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(1);
        timer.Tick += OnTimerTick;
        timer.Start();
    }


    /// <summary>
    /// Subscribes once per request to "OtpReceived" messages and passes each received code to
    /// AutoFillOtpEntries on the main thread; any exception goes to HandleOtpUnexpectedErrorAsync.
    /// </summary>
    private async void OnSendCode()
    {
        try
        {
            if (!_isOtpSubscribed)
            {
                MainActivity.StartOtpListener();
                MessagingCenter.Subscribe<object, string>(this, "OtpReceived", (sender, otpCode) =>
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        AutoFillOtpEntries(otpCode);
                    });
                });
                _isOtpSubscribed = true;
            }

            MainActivity.StartOtpListener();
        }
        catch (Exception ex)
        {
            await HandleOtpUnexpectedErrorAsync(ex, nameof(OnSendCode));
        }
    }
    private async void CheckVerifyCode(string otp)
    {
        try
        {
            // A code of any length other than four does nothing, so partial input sends no
            // request.
            if (otp.Length == 4)
            {
                await DismissKeyboardAsync();
                await ShowLoading();

                // Input that does not parse hides the loader and stops, without a red style.
                if (!int.TryParse(HiddenOtpEntry.Text, out int verificationCode))
                {
                    await HideLoading();
                    return;
                }

                // "D4" restores leading zeros that the int parse dropped: the text "0123" parses
                // to 123 and is sent back as "0123".
                var userOtpRequests = new UserOtpRequests
                {
                    Phone = PhoneNumberEntry.Text,
                    OtpCode = verificationCode.ToString("D4"),
                    CreatedAt = DateTime.MaxValue
                };

                var verificationCodeResult = await _apiService.TryPostAsync<UserOtpRequests, bool>(
                    "api/Users/checkUserOtpRequests",
                    userOtpRequests,
                    showErrors: false,
                    ct: default,
                    ApiService.ApiAuthMode.Anonymous,
                    attachDeviceHeader: false);

                if (verificationCodeResult.Outcome != ApiCallOutcome.Success)
                {
                    await HideLoading();
                    await ShowMessageAlert(ApiErrorMessages.FromOutcome(verificationCodeResult.Outcome));
                    return;
                }

                // A true result means the server accepted the code; only then is the account
                // created.
                if (verificationCodeResult.Data)
                {
                    btnLastBack.IsVisible = false;

                    SmsEntryChangeStyle(true);
                    // When SaveUserToDB fails it has already shown its own alert, so this branch
                    // only hides the loader.
                    if (await SaveUserToDB())
                    {
                        await HideLoading();

                        //set MainPage to AppShell 
                        HiddenOtpEntry.Unfocus();
                        await Step4Content.FadeTo(0, 300);
                        TimerLabel.IsVisible = false;
                        Step4Content.IsVisible = false;
                        // The Lottie animation is disabled and rewound to zero before it is
                        // enabled again, so the success animation replays from the start.
                        SuccessLottie.IsAnimationEnabled = false;
                        SuccessLottie.Progress = TimeSpan.Zero;
                        SuccessAlert.Opacity = 0;
                        SuccessAlert.IsVisible = true;
                        SuccessLottie.IsAnimationEnabled = true;
                        SuccessAlert.InputTransparent = false;
                        await SuccessAlert.FadeTo(1, 500);
                        
                        LoginProgress.Progress = 0;
                        // The four-second progress bar runs to the end before MainPage is replaced
                        // with AppShell from the service container.
                        await LoginProgress.ProgressTo(1.0, 4000, Easing.Linear);

                        Application.Current.MainPage = App.Services.GetRequiredService<AppShell>();
                    }
                    else
                    {
                        await HideLoading();
                    }
                }
                else
                {
                    // A rejected code turns all four digit boxes red and leaves the user on the
                    // code step.
                    SmsEntryChangeStyle(false);
                    await HideLoading();
                }
            }
        }
        catch (Exception ex)
        {
            await HandleOtpUnexpectedErrorAsync(ex, nameof(CheckVerifyCode));
        }
    }

    /// <summary>
    /// Creates the account from the entered name, phone and password together with
    /// memberCodeResult, so a legion must have been selected before this runs.
    /// </summary>
    private async Task<bool> SaveUserToDB()
    {
        var userObj = new User
        {
            SystemUserTitle = NameEntry.Text,
            SystemUserName = PhoneNumberEntry.Text,
            SystemUserPassword = PasswordEntry.Text,
            SystemUserMemberCode = memberCodeResult,
            VerificationCode = "0",
            VerificationCodeDateTime = DateTime.MaxValue,
            IsVerified = false,
            UserCredit = 0
        };

        var response = await _apiService.TryPostAsync<User, AuthResponse>(
            "api/Users/SignupUser",
            userObj,
            showErrors: false,
            ct: default,
            ApiService.ApiAuthMode.Anonymous,
            attachDeviceHeader: false);

        // A failed call or missing data shows the outcome message and returns false.
        if (response.Outcome != ApiCallOutcome.Success || response.Data is null)
        {
            await ShowMessageAlert(ApiErrorMessages.FromOutcome(response.Outcome));
            return false;
        }

        // On success the token is written to SecureStorage under "jwt" and also cached in memory,
        // and then the user details are passed to _userService.
        if (response.Data.IsSuccess)
        {
            await SecureStorage.Default.SetAsync("jwt", response.Data.Token);
            MobApp.Utilities.JwtAccess.SetCached(response.Data.Token);

            _userService.SetUser(
                response.Data.userId,
                response.Data.userTitle,
                response.Data.userCredit,
                response.Data.userMemberCode,
                response.Data.userName);

            return true;
        }

        // A server refusal shows the server's message, or a fixed retry message when the server's
        // message is blank.
        await ShowMessageAlert(string.IsNullOrWhiteSpace(response.Data.Message)
            ? "سرور پاسخ نداد.\nلطفاً دوباره تلاش کنید."
            : response.Data.Message);

        return false;
    }

    /// <summary>
    /// Posts the phone number with an OtpCode of "0" and returns the server's bool, or false after
    /// an alert when the call fails.
    /// </summary>
    private async Task<bool> UpdateOtpCode()
    {
        var userRequests = new UserOtpRequests
        {
            Phone = PhoneNumberEntry.Text,
            OtpCode = "0",
            CreatedAt = DateTime.MaxValue
        };

        var otpRes = await _apiService.TryPostAsync<UserOtpRequests, bool>(
            "api/Users/userOtpRequest",
            userRequests,
            showErrors: false,
            ct: default,
            ApiService.ApiAuthMode.Anonymous,
            attachDeviceHeader: false);

        if (otpRes.Outcome != ApiCallOutcome.Success)
        {
            await ShowMessageAlert(ApiErrorMessages.FromOutcome(otpRes.Outcome));
            return false;
        }

        return otpRes.Data;
    }

    /// <summary>
    /// Colours all four code boxes green for a valid code or red for an invalid one.
    /// </summary>
    private async void SmsEntryChangeStyle(bool valid)
    {
        if (valid)
        {
            E1Border.Stroke = Colors.Green;
            E1Border.Background = Colors.LightGreen;
            D1.TextColor = Colors.DarkGreen;

            E2Border.Stroke = Colors.Green;
            E2Border.Background = Colors.LightGreen;
            D2.TextColor = Colors.DarkGreen;

            E3Border.Stroke = Colors.Green;
            E3Border.Background = Colors.LightGreen;
            D3.TextColor = Colors.DarkGreen;

            E4Border.Stroke = Colors.Green;
            E4Border.Background = Colors.LightGreen;
            D4.TextColor = Colors.DarkGreen;
        }
        else
        {
            E1Border.Stroke = Colors.Red;
            E1Border.Background = Colors.Pink;
            D1.TextColor = Colors.DarkRed;

            E2Border.Stroke = Colors.Red;
            E2Border.Background = Colors.Pink;
            D2.TextColor = Colors.DarkRed;

            E3Border.Stroke = Colors.Red;
            E3Border.Background = Colors.Pink;
            D3.TextColor = Colors.DarkRed;

            E4Border.Stroke = Colors.Red;
            E4Border.Background = Colors.Pink;
            E4Border.StrokeThickness = 1;
            D4.TextColor = Colors.DarkRed;
        }
        // These lines run after either branch, so all four borders end with a thickness of 3.
        E1Border.StrokeThickness = 3;
        E2Border.StrokeThickness = 3;
        E3Border.StrokeThickness = 3;
        E4Border.StrokeThickness = 3;
    }
}
