using CommunityToolkit.Maui.Extensions;
using MobApp.Services;
using MobApp.Views.Popups;
using Shared.Users;
using System.Net.Http.Json;
using System.Text.Json;


namespace MobApp.Views;

public partial class RegisterPage : ContentPage
{


    #region OtpCode
    private async void AutoFillOtpEntries(string code)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(code) || code.Length < 4)
                return;

            HiddenOtpEntry.Text = string.Empty;

            for (int i = 0; i < code.Length && i < 4; i++)
            {
                HiddenOtpEntry.Text += code[i];
                await Task.Delay(80);
            }

            await HideLoading();

            _ = Task.Delay(120).ContinueWith(_ =>
            {
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    try { await OnRegister(); }
                    catch { }
                });
            });
        }
        catch (Exception ex)
        {
            await HandleOtpUnexpectedErrorAsync(ex, nameof(AutoFillOtpEntries));
        }
    }
    #endregion
    #region OnSendSms
    private async void OnSendSms()
    {
        try
        {
            await ShowLoading();
            StartSMSTimer();

            int ResultNumber = await CheckOtpRequest();
            // تعداد درخواست > 3
            if (ResultNumber == -2)
            {
                await ShowMessageAlert(
                                "تعداد درخواست کد پیامکی بیش از حد مجاز شده است. چند دقیقه دیگه مجدد سعی کنید.");
                await HandleSmsFail();
                return;
            }
            // خطای اینترنت
            if (ResultNumber != 0)
            {
                await HideLoading();
                return;
            }
            // موفق
            UserOtpRequests model = new UserOtpRequests
            {
                Phone = PhoneNumberEntry.Text,
                OtpCode = "0",
                CreatedAt = DateTime.MaxValue
            };

            var result = await _apiService.TryPostAsync<UserOtpRequests, bool>("api/Users/userOtpRequest", model);

            if (result.Outcome != ApiCallOutcome.Success)
            {
                await HideLoading();
                await ShowMessageAlert(ApiErrorMessages.FromOutcome(result.Outcome));
                return;
            }

            if (result.Data)
            {
                OnSendCode();
                await HideLoading();
                HiddenOtpEntry?.Focus(); // ← تمرکز روی Entry
            }
            else
            {
                await HideLoading();
                await ShowMessageAlert("سرور پاسخ نداد.\nلطفاً دوباره تلاش کنید.");
            }
        }
        catch (Exception ex)
        {
            await HandleOtpUnexpectedErrorAsync(ex, "SaveToOtpRequest");
        }
    }
    #endregion
    #region CloseKeyboardAsync
    private async Task CloseKeyboardAsync()
    {
        try
        {
            NameEntry?.Unfocus();
            await Task.Delay(50); // مهم برای اندروید
#if ANDROID
            var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;

            var imm = activity?
                .GetSystemService(Android.Content.Context.InputMethodService)
                as Android.Views.InputMethods.InputMethodManager;

            var token = activity?
                .Window?.DecorView?.WindowToken;

            imm?.HideSoftInputFromWindow(token, Android.Views.InputMethods.HideSoftInputFlags.None);
#endif
        }
        catch
        {
            NameEntry?.Unfocus(); // fallback
        }
    }
    #endregion

    #region OnRegister
    /// <summary>
    /// Runs after an SMS code was typed in: its fourth digit has already started CheckVerifyCode,
    /// which checks the code and signs the user up, so only the keyboard is left to close.
    /// </summary>
    private async Task OnRegister()
    {
        HiddenOtpEntry.Unfocus();
        await CloseKeyboardAsync();
    }
    #endregion
    #region ShowHiddenOTPCode
    /// <summary>
    /// Asks the server to send the registration code (userOtpRequest) and puts the focus on the
    /// hidden entry behind the four digit boxes, so the code can be typed at once.
    /// </summary>
    private async Task ShowHiddenOTPCode()
    {
        await ShowLoading();
        await UpdateOtpCode();
        await HideLoading();
        HiddenOtpEntry.Focus();
    }
    #endregion
    #region ShowVpnWarningDialog
    private async Task ShowVpnWarningDialog()
    {
        await App.ShowVpnWarningAsync(this);
    }
    #endregion
    #region PhoneNumberFormat
    /// <summary>
    /// Turns Persian digits into English ones and drops anything else, then tells whether the
    /// number is complete: 11 digits starting with 09. An unfinished number clears the field's
    /// marks; a finished one that does not start with 09 is marked invalid. Either way the earlier
    /// availability answer no longer holds.
    /// </summary>
    private bool PhoneNumberFormat()
    {
        var text = PhoneNumberEntry.Text ?? string.Empty;
        var digits = new string(MobApp.Utilities.InputHelper.ConvertToEnglishNumbers(text).Where(char.IsAsciiDigit).ToArray());
        if (digits != text)
        {
            // Setting the text raises TextChanged again, which checks the cleaned number.
            PhoneNumberEntry.Text = digits;
            return false;
        }

        if (digits.Length == 11 && digits.StartsWith("09"))
            return true;

        CancelPhoneCheck();
        PhoneRetryCheck.IsVisible = false;
        PhoneRetryCheck.Opacity = 0;
        if (digits.Length == 11)
        {
            _phoneState = PhoneState.Invalid;
            InvalidPhoneNumber();
        }
        else
        {
            _phoneState = PhoneState.Idle;
            ClearPhoneNumberStyle();
        }
        RecalculateNextState();
        return false;
    }
    #endregion

    #region PhoneState
    private enum PhoneState
    {
        Idle,
        Unknown,
        Checking,
        Available,
        Duplicate,
        Invalid
    }
    #endregion

}

class MembeCode
{
    public int BranchCode { get; set; }
    public int Status { get; set; }
    public int LegionCode { get; set; }
    public int Sex { get; set; }
    public bool Complete { get; set; }
}
