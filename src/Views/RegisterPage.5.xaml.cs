using MobApp.Services;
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

            if (result.Outcome != ApiOutcome.Success)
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

            var cm = activity?
                .GetSystemService(Android.Content.Context.InputMethodService)
                as Android.Views.InputMethods.InputMethodManager;

            var token = activity?
                .Window?.DecorView?.WindowToken;

            cm?.HideSoftInputFromWindow(token, Android.Views.InputMethods.HideSoftInputFlags.None);
#endif
        }
        catch
        {
            NameEntry?.Unfocus(); // fallback
        }
    }
    #endregion

    #region PhoneState
    private enum PhoneState
    {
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
