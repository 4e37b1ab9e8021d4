using CommunityToolkit.Maui.Extensions;
using Microsoft.Extensions.DependencyInjection;
using MobApp.Controls;
using MobApp.Models;
using MobApp.Services;
using MobApp.Utilities;
using MobApp.ViewModels;
using MobApp.Views.Popups;
using Shared.Auth;
using Shared.Users;
using SkiaSharp.Extended.UI.Controls;
using System.Net.Http.Json;

namespace MobApp.Views;

[QueryProperty(nameof(Phone), "phone")]
public partial class OtpPage : ContentPage
{
    string _phone;
    public string Phone
    {
        get => _phone;
        set => _phone = value;
    }

    TimeSpan remaining = TimeSpan.FromMinutes(2);
    Color StrokeColor = Application.Current!.RequestedTheme == AppTheme.Light ? (Color)Application.Current.Resources[$"Gray100"] : (Color)Application.Current.Resources[$"Secondary"];
    Color PlaceholderColor = Color.FromArgb("FF888888");
    Color OtpEntryBackground = Application.Current.RequestedTheme == AppTheme.Light ? (Color)Application.Current.Resources[$"Background"] : (Color)Application.Current.Resources[$"PrimaryDarkText"];
    Color OtpEntryTextColor = Application.Current.RequestedTheme == AppTheme.Light ? (Color)Application.Current.Resources[$"Black"] : (Color)Application.Current.Resources[$"White"];
    Color ValidButtonBackColor = Application.Current!.RequestedTheme == AppTheme.Light ? (Color)Application.Current.Resources[$"Primary"] : (Color)Application.Current.Resources[$"Secondary"];
    Color DisableButton = Application.Current!.RequestedTheme == AppTheme.Light ? Color.FromArgb("#FFAAAAAA") : Color.FromArgb("#FF333333");
    Color ValidButtonTextColor = Color.FromArgb("#FFFFFFFF");
    Color InValidButtonTextColor = Application.Current!.RequestedTheme == AppTheme.Light ? Color.FromArgb("#FFFFFFFF") : Color.FromArgb("#FF666666");
    IDispatcherTimer timer;
    int currentStep = 0;
    private readonly ApiService _apiService;
    private readonly Shared.Users.IDeviceService _deviceService;
    private readonly MobApp.Services.IUserService _userService;
    private bool _isOtpSubscribed = false;
    public OtpPage(ApiService apiService, Shared.Users.IDeviceService deviceService, MobApp.Services.IUserService userService)
    {
        InitializeComponent();
        _apiService = apiService;
        _deviceService = deviceService;
        _userService = userService;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (!string.IsNullOrEmpty(Phone) && Phone.Length == 11 && Phone.StartsWith("09"))
        {
            PhoneNumberEntry.Text = Phone;
        }
        await this.FadeTo(1, 500, Easing.SinIn);
    }
    protected override bool OnBackButtonPressed()
    {
        if (currentStep > 0)
        {
            BackButton();
            return true;
        }
        Dispatcher.Dispatch(async () =>
        {
            await Navigation.PopAsync();
        });
        return true;
    }
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        StopOtp();
        StopAndCleanupTimer();
        _isOtpSubscribed = false;
    }
    private async void BackButton()
    {
        if (currentStep == 1)
        {
            await NumberConfirm.FadeTo(0, 250);
            NumberConfirm.IsVisible = false;
            PhoneNumberLayout.IsVisible = true;
            await PhoneNumberLayout.FadeTo(1, 250);
            currentStep = 0;
        }
        else if (currentStep == 2)
        {
            await OtpLayout.FadeTo(0, 250);
            OtpLayout.IsVisible = false;
            NumberConfirm.IsVisible = true;
            await NumberConfirm.FadeTo(1, 250);
            currentStep = 1;
        }
    }
    private async void AnimateOnce(VisualElement v)
    {
        await v.ScaleTo(0.8, 90, Easing.CubicOut);
        await v.ScaleTo(1, 90, Easing.CubicIn);
    }
    private async void InvalidPhoneNumber()
    {
        PhoneBorder.Stroke = Colors.Red;
        PhoneBorder.Background = Colors.Pink;
        PhoneIcon.TextColor = Colors.Red;
        PhoneNumberEntry.TextColor = Colors.DarkRed;
        PhoneNumberEntry.PlaceholderColor = Colors.Red;
        AnimateOnce(PhoneNumberEntry);
        btnFirstStep.IsEnabled = false;
        btnFirstStep.Background = DisableButton;
        btnFirstStep.TextColor = InValidButtonTextColor;
    }
    private async void ClearPhoneNumberStyle()
    {
        PhoneBorder.Stroke = StrokeColor;
        PhoneBorder.Background = Application.Current!.RequestedTheme == AppTheme.Light ? (Color)Application.Current.Resources[$"White"] : (Color)Application.Current.Resources[$"PrimaryDarkText"];
        PhoneIcon.TextColor = Application.Current!.RequestedTheme == AppTheme.Light ? Color.FromArgb("#FF5D189F") : (Color)Application.Current.Resources[$"Secondary"];
        PhoneNumberEntry.TextColor = Application.Current!.RequestedTheme == AppTheme.Light ? (Color)Application.Current.Resources[$"Black"] : (Color)Application.Current.Resources[$"White"];
        PhoneNumberEntry.PlaceholderColor = PlaceholderColor;
        btnFirstStep.IsEnabled = false;
        btnFirstStep.Background = DisableButton;
        btnFirstStep.TextColor = InValidButtonTextColor;
    }
    private async void ValidPhoneNumber()
    {
        PhoneBorder.Stroke = Colors.Green;
        PhoneBorder.Background = Colors.LightGreen;
        PhoneIcon.TextColor = Colors.Green;
        PhoneNumberEntry.TextColor = Colors.DarkGreen;
        btnFirstStep.IsEnabled = true;
        btnFirstStep.Background = ValidButtonBackColor;
        btnFirstStep.TextColor = ValidButtonTextColor;
    }
    private async void PhoneNumberEntry_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Only an 11-digit number starting with 09 enables the next step; a full-length number of
        // any other shape is marked invalid.
        var phone = e.NewTextValue ?? string.Empty;
        if (phone.Length == 11 && phone.StartsWith("09") && phone.All(char.IsAsciiDigit))
            ValidPhoneNumber();
        else if (phone.Length == 11)
            InvalidPhoneNumber();
        else
            ClearPhoneNumberStyle();
    }

    private async void btnNextStepToTwo_Clicked(object sender, EventArgs e)
    {
        await DismissKeyboardAsync();
        await PhoneNumberLayout.FadeTo(0, 250);
        PhoneNumberLayout.Opacity = 0;
        PhoneNumberLayout.IsVisible = false;

        NumberConfirm.Opacity = 0;
        lblNumberConfirmation.Text = PhoneNumberEntry.Text.Insert(4, "-");

        NumberConfirm.IsVisible = true;
        await NumberConfirm.FadeTo(1, 250);
        lblNumberConfirmation.Opacity = 0;
        await lblNumberConfirmation.FadeTo(1, 500);
        await lblNumberConfirmation.ScaleTo(1.05, 200);
        await lblNumberConfirmation.ScaleTo(1.0, 200);
        currentStep = 1;
    }

    private async void btnBackToStepOne_Clicked(object sender, EventArgs e)
    {
        currentStep = 0;
        await NumberConfirm.FadeTo(0, 250);
        NumberConfirm.IsVisible = false;
        NumberConfirm.Opacity = 0;
        PhoneNumberLayout.IsVisible = true;
        await PhoneNumberLayout.FadeTo(1, 250);
    }
    private async Task DismissKeyboardAsync()
    {
        try
        {
            await Task.Delay(50);
#if ANDROID
        var imm = Platform.CurrentActivity?.GetSystemService(Android.Content.Context.InputMethodService)
            as Android.Views.InputMethods.InputMethodManager;
        var token = Platform.CurrentActivity?.Window?.DecorView?.WindowToken;
        imm?.HideSoftInputFromWindow(token, Android.Views.InputMethods.HideSoftInputFlags.None);
#endif
        }
        catch
        {
        }
    }
    private async void btnBackToStepTwo_Clicked(object sender, EventArgs e)
    {
        currentStep = 1;
        await OtpLayout.FadeTo(0, 250);
        OtpLayout.IsVisible = false;
        OtpLayout.Opacity = 0;
        NumberConfirm.IsVisible = true;
        await NumberConfirm.FadeTo(1, 250);
    }

    private async Task ShowLoading()
    {
        LoadingOverlay.IsVisible = true;
        GaldavexLoading.Progress = TimeSpan.Zero;
        GaldavexLoading.IsAnimationEnabled = false;
        GaldavexLoading.IsAnimationEnabled = true;
        await LoadingOverlay.FadeTo(1, 300);
    }
    private async Task HideLoading()
    {
        await LoadingOverlay.FadeTo(0, 300);
        GaldavexLoading.IsAnimationEnabled = false;
        LoadingOverlay.IsVisible = false;
    }

    private async void btnSendCode_Clicked(object sender, EventArgs e)
    {
        try
        {
            await NumberConfirm.FadeTo(0, 250);
            NumberConfirm.IsVisible = false;

            btnBackToStepTwo.BackgroundColor = Color.FromArgb("#FFAAAAAA");
            btnBackToStepTwo.TextColor = Color.FromArgb("#FFFFFFFF");
            OtpLayout.IsVisible = true;
            await OtpLayout.FadeTo(1, 250);
            currentStep = 2;
            ExistsUserName existUserName = new ExistsUserName();
            existUserName.UserName = PhoneNumberEntry.Text;
            await ShowLoading();
            StartSMSTimer();
            var existResult = await _apiService.TryPostAsync<ExistsUserName, ExistsUserNameResponse>(
                "api/users/ExistsUserName", existUserName, authMode: ApiService.ApiAuthMode.Anonymous);

            if (existResult.Outcome != ApiCallOutcome.Success || existResult.Data is null)
            {
                await ShowMessageAlert(ApiErrorMessages.FromOutcome(existResult.Outcome));
                PhoneNumberEntry.IsReadOnly = false;
                ClearPhoneNumberStyle();
                await HandelTimer();
            }
            else if (existResult.Data.existsUserName == true)
            {
                int otpResult = await CheckOtpRequest();
                if (otpResult == 1)
                {
                    var otpRequestSucse = await UpdateOtpCode();
                    if (otpRequestSucse)
                    {
                        OnSendCode();
                        HiddenOtpEntry.Focus();
                    }
                    else
                    {
                        await HandelTimer();
                    }
                }
                else if (otpResult == 0)
                {
                    await ShowMessageAlert("تعداد درخواست کد پیامکی بیش از حد مجاز شده است. چند دقیقه دیگه مجدد سعی کنید.");
                    await HandelTimer();
                }
            }

            await HideLoading();
        }
        catch (Exception ex)
        {
            await HandleOtpUnexpectedErrorAsync(ex, nameof(btnSendCode_Clicked));
        }
    }

    private async Task<bool> UpdateOtpCode()
    {
        VerificationCodeCheckAndUpdate vC = new VerificationCodeCheckAndUpdate
        {
            PhoneNumber = PhoneNumberEntry.Text,
            Code = "0",
            Time = DateTime.MaxValue
        };

        var updateResult = await _apiService.TryPostAsync<VerificationCodeCheckAndUpdate, bool>(
            "api/Users/updateUserVerificationCode", vC, authMode: ApiService.ApiAuthMode.Anonymous);

        if (updateResult.Outcome != ApiCallOutcome.Success)
        {
            await HideLoading();
            await ShowMessageAlert(ApiErrorMessages.FromOutcome(updateResult.Outcome));
            await HandelTimer();
            return false;
        }

        if (updateResult.Data)
            return true;

        await HideLoading();
        await ShowMessageAlert("سرور پاسخ نداد.\nلطفاً دوباره تلاش کنید.");
        await HandelTimer();
        return false;
    }

    private async Task<int> CheckOtpRequest()
    {
        var deviceId = _deviceService.GetDeviceId();

        var otpRequest = new
        {
            username = PhoneNumberEntry.Text,
            deviceId = deviceId
        };

        var requestResult = await _apiService.TryPostAsync<object, bool>(
            "api/users/otpRequest", otpRequest, authMode: ApiService.ApiAuthMode.Anonymous);

        if (requestResult.Outcome != ApiCallOutcome.Success)
        {
            await ShowMessageAlert(ApiErrorMessages.FromOutcome(requestResult.Outcome));
            await HandelTimer();
            return -1;
        }

        return requestResult.Data ? 1 : 0;
    }

    private void StartSMSTimer()
    {
        StopAndCleanupTimer();

        TimerLabel.IsEnabled = false;
        TimerLabel.TextColor = Color.FromArgb("FFAAAAAA");
        remaining = TimeSpan.FromMinutes(2);
        TimerLabel.Text = "ارسال مجدد کد تا " + remaining.ToString(@"mm\:ss");
        timer = Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(1);
        timer.Tick += OnTimerTick;
        timer.Start();
    }
    private async void OnSendCode()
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
    }
    private async void AutoFillOtpEntries(string code)
    {
        try
        {
            if (code.Length == 4)
            {
                await DismissKeyboardAsync();
                await ShowLoading();
                HiddenOtpEntry.Text = string.Empty;

                for (int i = 0; i < code.Length && i < 4; i++)
                {
                    HiddenOtpEntry.Text += code[i];
                    await Task.Delay(80);
                }
                await HideLoading();
            }
            StopOtp();
        }
        catch (Exception ex)
        {
            await HandleOtpUnexpectedErrorAsync(ex, nameof(AutoFillOtpEntries));
        }
    }
    private async void CheckVerifyCode(string otp)
    {
        try
        {
            if (otp.Length == 4)
            {
                await DismissKeyboardAsync();
                await ShowLoading();
                if (int.TryParse(HiddenOtpEntry.Text, out int code))
                {
                    VerificationCodeCheckAndUpdate vC = new VerificationCodeCheckAndUpdate();
                    vC.PhoneNumber = PhoneNumberEntry.Text;
                    vC.Code = code.ToString("D4");
                    vC.Time = DateTime.MaxValue;

                    var verificationCodeResult = await _apiService.TryPostAsync<VerificationCodeCheckAndUpdate, bool>(
                        "api/Users/checkUserVerificationCode", vC, authMode: ApiService.ApiAuthMode.Anonymous);

                    if (verificationCodeResult.Outcome != ApiCallOutcome.Success)
                    {
                        await HideLoading();
                        await ShowMessageAlert(ApiErrorMessages.FromOutcome(verificationCodeResult.Outcome));
                        return;
                    }

                    if (verificationCodeResult.Data)
                    {
                        SmsEntryChangeStyle(true);

                        await HideLoading();
                        IsVerifyUser isVerifyUser = new IsVerifyUser()
                        {
                            SystemUserName = PhoneNumberEntry.Text,
                        };

                        var response = await _apiService.TryPostAsync<IsVerifyUser, AuthResponse>(
                            "api/Users/isVerifyUser", isVerifyUser, authMode: ApiService.ApiAuthMode.Anonymous);

                        if (response.Outcome != ApiCallOutcome.Success || response.Data == null)
                        {
                            await ShowMessageAlert(ApiErrorMessages.FromOutcome(response.Outcome));
                            return;
                        }
                        var authResult = response.Data;
                        {
                            if (authResult.IsSuccess)
                            {
                                HiddenOtpEntry.Unfocus();
                                await OtpLayout.FadeTo(0, 300);
                                OtpLayout.IsVisible = false;

                                SuccessLottie.IsAnimationEnabled = false;
                                SuccessLottie.Progress = TimeSpan.Zero;
                                SuccessAlert.Opacity = 0;
                                SuccessAlert.IsVisible = true;
                                SuccessLottie.IsAnimationEnabled = true;
                                SuccessAlert.InputTransparent = false;
                                await SuccessAlert.FadeTo(1, 500);

                                LoginProgress.Progress = 0;
                                await LoginProgress.ProgressTo(1, 4000, Easing.Linear);

                                await SecureStorage.Default.SetAsync("jwt", response.Data.Token);
                                JwtAccess.SetCached(response.Data.Token);
                                _userService.SetUser(authResult.userId, authResult.userTitle, authResult.userCredit, authResult.userMemberCode, authResult.userName);
                                App.SchedulePurchasedCacheSync(authResult.userId);
                                await App.SwitchMainPageWithFadeAsync(App.Services.GetRequiredService<AppShell>(), 300);
                                return; // SUCCESS
                            }
                            await ShowMessageAlert(string.IsNullOrWhiteSpace(authResult.Message)
                                ? "سرور پاسخ نداد.\nلطفاً دوباره تلاش کنید."
                                : authResult.Message);
                        }
                    }
                    else
                    {
                        SmsEntryChangeStyle(false);
                        await HideLoading();
                    }
                }
                else
                {
                    await HideLoading();
                }
            }
        }
        catch (Exception ex)
        {
            await HandleOtpUnexpectedErrorAsync(ex, nameof(CheckVerifyCode));
        }
    }
    private void OnOtpChanged(object sender, TextChangedEventArgs e)
    {
        var current = e.NewTextValue ?? "";
        var previous = e.OldTextValue ?? "";
        bool isDeleting = current.Length < previous.Length;

        D1.Text = current.Length > 0 ? current[0].ToString() : "";
        D2.Text = current.Length > 1 ? current[1].ToString() : "";
        D3.Text = current.Length > 2 ? current[2].ToString() : "";
        D4.Text = current.Length > 3 ? current[3].ToString() : "";

        if (isDeleting)
        {
            E1Border.Background = OtpEntryBackground;
            D1.TextColor = OtpEntryTextColor;
            E2Border.Background = OtpEntryBackground;
            D2.TextColor = OtpEntryTextColor;
            E3Border.Background = OtpEntryBackground;
            D3.TextColor = OtpEntryTextColor;
            E4Border.Background = OtpEntryBackground;
            D4.TextColor = OtpEntryTextColor;
        }

        int index = Math.Min(current.Length, 3);
        HighlightActiveBox(index, isDeleting);

        if (current.Length == 4)
        {
            CheckVerifyCode(current);
        }
    }
    private async void OtpContainerTapped(object sender, TappedEventArgs e)
    {
        await OtpEntries.ScaleTo(0.9, 50, Easing.CubicOut);
        await OtpEntries.ScaleTo(1, 50, Easing.CubicIn);
        if (string.IsNullOrEmpty(HiddenOtpEntry.Text))
        {
            E1Border.StrokeThickness = 3;
            E1Border.Stroke = Color.FromArgb("#FF8A2BE2");
            E1Border.Background = OtpEntryBackground;
            D1.TextColor = OtpEntryTextColor;
            HiddenOtpEntry.Focus();
        }
        else
        {
            E1Border.StrokeThickness = 1;
            E2Border.StrokeThickness = 1;
            E3Border.StrokeThickness = 1;
            if (HiddenOtpEntry.Text.Length == 4)
                E4Border.StrokeThickness = 3;
            E1Border.Stroke = Color.FromArgb("#FF8A2BE2");
            E1Border.Background = OtpEntryBackground;
            D1.TextColor = OtpEntryTextColor;
            E2Border.Stroke = Color.FromArgb("#FF8A2BE2");
            E2Border.Background = OtpEntryBackground;
            D2.TextColor = OtpEntryTextColor;
            E3Border.Stroke = Color.FromArgb("#FF8A2BE2");
            E3Border.Background = OtpEntryBackground;
            D3.TextColor = OtpEntryTextColor;
            E4Border.Stroke = Color.FromArgb("#FF8A2BE2");
            E4Border.Background = OtpEntryBackground;
            D4.TextColor = OtpEntryTextColor;
            HiddenOtpEntry.Focus();
        }
    }
    private async void HighlightActiveBox(int index, bool isEditing)
    {
        Color activeColor = isEditing ? Color.FromArgb("#FFDDDDDD") : Color.FromArgb("#FF8A2BE2");

        if (index == 0)
            activeColor = Color.FromArgb("#FF8A2BE2");

        if (!isEditing)
        {
            GetBox(index).Stroke = activeColor;
        }
        else
        {
            GetBox(index).Stroke = activeColor;
        }

        foreach (var (border, boxIndex) in new[] {
        (E1Border, 0), (E2Border, 1), (E3Border, 2), (E4Border, 3)
    })
        {
            if (!isEditing)
            {
                border.StrokeThickness = (boxIndex == index ? 3 : 1);
            }
            else
            {
                // وقتی پاک می‌کنی، استروک رو روی جعبه قبلی نگه دار
                if (index != 0)
                    border.StrokeThickness = (boxIndex == index - 1 ? 3 : 1);
            }
        }

        await GetBox(index).ScaleTo(0.8, 90, Easing.CubicOut);
        await GetBox(index).ScaleTo(1, 90, Easing.CubicIn);
    }

    private Border GetBox(int index) => index switch
    {
        0 => E1Border,
        1 => E2Border,
        2 => E3Border,
        3 => E4Border,
        _ => E4Border
    };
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
        E1Border.StrokeThickness = 3;
        E2Border.StrokeThickness = 3;
        E3Border.StrokeThickness = 3;
        E4Border.StrokeThickness = 3;
    }
    private void OnTimerTick(object sender, EventArgs e)
    {
        remaining = remaining.Subtract(TimeSpan.FromSeconds(1));
        TimerLabel.Text = "ارسال مجدد کد تا " + remaining.ToString(@"mm\:ss");

        if (remaining.TotalSeconds <= 0)
        {
            StopAndCleanupTimer();
            TimerLabel.Text = "درخواست مجدد ارسال کد";
            TimerLabel.IsEnabled = true;
            TimerLabel.TextColor = Color.FromArgb("FF8A2BE2");
        }
    }
    private void StopAndCleanupTimer()
    {
        if (timer is not null)
        {
            timer.Stop();
            timer.Tick -= OnTimerTick; // ✅ ضروری
            timer = null;
        }
    }
    private async void TimerLabel_Tapped(object sender, TappedEventArgs e)
    {
        try
        {
            await ShowLoading();
            StartSMSTimer();
            int otpResult = await CheckOtpRequest();
            if (otpResult == 1)
            {
                var otpRequestSucse = await UpdateOtpCode();
                if (otpRequestSucse)
                {
                    OnSendCode();
                    HiddenOtpEntry.Focus();
                    await HideLoading();
                }
            }
            else if (otpResult == 0)
            {
                await ShowMessageAlert("تعداد درخواست کد پیامکی بیش از حد مجاز شده است. چند دقیقه دیگه مجدد سعی کنید."); await HandleSmsFail();
            }
            else
            {
                await HideLoading();
            }
        }
        catch (Exception ex)
        {
            await HandleOtpUnexpectedErrorAsync(ex, nameof(TimerLabel_Tapped));
        }
    }
    private async Task HandleSmsFail()
    {
        await HideLoading();
        timer?.Stop();

        TimerLabel.IsEnabled = false;
        TimerLabel.TextColor = Color.FromArgb("#FF777777");
        TimerLabel.Text = "درخواست مجدد ارسال کد\nتا 5 دقیقه دیگر";

        StopOtp();

        await Task.Delay(TimeSpan.FromMinutes(5));

        TimerLabel.Text = "درخواست مجدد ارسال کد";
        TimerLabel.TextColor = Color.FromArgb("FF8A2BE2");
        TimerLabel.IsEnabled = true;
    }
    private async Task HandelTimer()
    {
        TimerLabel.Text = "ارسال کد با مشکل مواجه شد";
        TimerLabel.TextColor = Colors.Red;
        StopAndCleanupTimer();

        btnBackToStepTwo.BackgroundColor = Color.FromArgb("#FF555555");
        btnBackToStepTwo.TextColor = Color.FromArgb("#FFFFFFFF");
    }

    public void StopOtp()
    {
        MainActivity.StopOtpListener();
        MessagingCenter.Unsubscribe<object, string>(this, "OtpReceived");
        _isOtpSubscribed = false;
    }

    private async Task HandleOtpUnexpectedErrorAsync(Exception ex, string context)
    {
        try { await HideLoading(); } catch { }
        try { await ShowMessageAlert("خطایی رخ داد. لطفاً دوباره تلاش کنید."); } catch { }
    }

    private async Task ShowMessageAlert(string msg)
    {
        var popup = new CustomAlertPopup(
                "خطا",
                 $"{msg}",
                 true,
                 false,
                 "باشه",
                 "خیر",
                 Colors.DarkRed,
                 yesColor: Color.FromArgb("#FFC62828"));
        await this.ShowPopupAsync(popup, new CommunityToolkit.Maui.PopupOptions
        {
            PageOverlayColor = Colors.Black.WithAlpha(0.7f)
        });
    }
}
