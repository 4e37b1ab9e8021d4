/*
 * Backs a profile page. It shows user details and the wallet balance cached in the user service,
 * and sends member-code and password changes to the API. Credit top-ups go through one of two
 * payment flows, chosen by SelectedGateway, which the SelectGateway command sets. IsProcessing
 * stays true while an API call or payment runs, and finally blocks reset it. After a successful
 * payment, the balance is re-read from the server and written to both the property and the user
 * service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MobApp.Models;
using MobApp.Services;
using MobApp.Utilities;
using Shared.Auth;
using System;

namespace MobApp.ViewModels;

public partial class ProfilePageViewModel : ObservableObject
{
    private readonly PaymentApiService _paymentApiService;
    private readonly MellatPaymentFlowService _mellatPaymentFlow;
    private readonly SamanPaymentFlowService _samanPaymentFlow;
    private readonly IUserService _userService;
    private readonly ApiService _apiService;

    [ObservableProperty]
    private long _walletBalance;

    [ObservableProperty]
    private string _userTitle;

    [ObservableProperty]
    private string _userMemberCode;

    [ObservableProperty]
    private string _legionSubtitle = string.Empty;

    [ObservableProperty]
    private bool _isProcessing;

    [ObservableProperty]
    private string _selectedGateway = "Saman";

    public ProfilePageViewModel(
        PaymentApiService paymentApiService,
        MellatPaymentFlowService mellatPaymentFlow,
        SamanPaymentFlowService samanPaymentFlow,
        IUserService userService,
        ApiService apiService)
    {
        _paymentApiService = paymentApiService;
        _mellatPaymentFlow = mellatPaymentFlow;
        _samanPaymentFlow = samanPaymentFlow;
        _userService = userService;
        _apiService = apiService;
    }

    /// <summary>
    /// Copies the cached values without any network call. If a getter throws, the exception is
    /// swallowed, later assignments are skipped and earlier ones stay set.
    /// </summary>
    public Task LoadUserProfileAsync()
    {
        try
        {
            UserTitle = _userService.UserTitle;
            WalletBalance = _userService.UserCredit;
            UserMemberCode = _userService.UserMemberCode;
            LegionSubtitle = _userService.LegionSubtitle;
        }
        catch
        {
        }

        return Task.CompletedTask;
    }

    public void SetLegionSubtitle(string subtitle)
    {
        // The service is updated before the bound property, so the cache and the UI both hold the
        // new subtitle.
        _userService.UpdateLegionSubtitle(subtitle);
        LegionSubtitle = subtitle;
    }

    public async Task<(bool Success, string? ErrorMessage)> UpdateMemberCodeAsync(string code)
    {
        IsProcessing = true;
        try
        {
            var request = new { memberCode = code };
            ApiGetResult<string> result = await _apiService.TryPutJsonAsync("api/Users/updateMemberCode", request);

            // A Success outcome with blank data still counts as a failure. The error text comes
            // only from the outcome.
            if (result.Outcome != ApiCallOutcome.Success || string.IsNullOrWhiteSpace(result.Data))
                return (false, ApiErrorMessages.FromOutcome(result.Outcome));

            // The cache and the property change only after the server has accepted the code.
            _userService.UpdateMemberCode(code);
            UserMemberCode = code;
            return (true, null);
        }
        finally
        {
            IsProcessing = false;
        }
    }

    public async Task<(bool Success, string? ErrorMessage)> ChangePasswordAsync(string newPassword)
    {
        IsProcessing = true;
        try
        {
            var request = new { password = newPassword };
            ApiGetResult<string> result = await _apiService.TryPutJsonAsync("api/Users/changePassword", request);

            // Same acceptance rule as the member-code update. Nothing is cached locally on
            // success.
            if (result.Outcome != ApiCallOutcome.Success || string.IsNullOrWhiteSpace(result.Data))
                return (false, ApiErrorMessages.FromOutcome(result.Outcome));

            return (true, null);
        }
        finally
        {
            IsProcessing = false;
        }
    }

    public async Task<CreditIncreaseResult> IncreaseCreditAsync(
        long amount,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // An invalid amount returns before IsProcessing is set, so the UI never shows a busy state
        // for it.
        if (!CreditAmountLimits.IsValid(amount))
            return CreditIncreaseResult.Failed("مبلغ باید بین ۱۰۰,۰۰۰ تا ۵,۰۰۰,۰۰۰ ریال باشد.");

        if (SelectedGateway == "Mellat")
            return await IncreaseCreditMellatAsync(amount, cancellationToken);

        return await IncreaseCreditSamanAsync(amount, cancellationToken);
    }

    private async Task<CreditIncreaseResult> IncreaseCreditMellatAsync(
        long amount,
        System.Threading.CancellationToken cancellationToken)
    {
        IsProcessing = true;
        try
        {
            var flow = await _mellatPaymentFlow.PayAsync(amount, "credit", null, cancellationToken);
            // Matches only a non-null Payment whose IsSuccess is false. A null Payment falls
            // through to the completion check, which reports it as a gateway error.
            if (flow.Payment is { IsSuccess: false })
                return CreditIncreaseResult.Failed("افزایش اعتبار ناموفق بود.");

            if (!flow.IsCompletedSuccessfully)
                return CreditIncreaseResult.Error(string.IsNullOrWhiteSpace(flow.ErrorMessage) ? "امکان اتصال به درگاه پرداخت وجود ندارد." : flow.ErrorMessage);

            // The new balance is fetched from the server rather than computed by adding the
            // amount. If the fetch fails, Succeeded reports the previous balance.
            await RefreshWalletFromApiAsync();
            return CreditIncreaseResult.Succeeded(WalletBalance);
        }
        finally
        {
            IsProcessing = false;
        }
    }

    private async Task<CreditIncreaseResult> IncreaseCreditSamanAsync(
        long amount,
        System.Threading.CancellationToken cancellationToken)
    {
        IsProcessing = true;
        try
        {
            var flow = await _samanPaymentFlow.PayAsync(amount, "credit", null, cancellationToken);
            // Ambiguity is checked first, so an ambiguous payment is reported as an Error even
            // when IsSuccess is false.
            if (flow.Payment?.IsAmbiguous == true)
                return CreditIncreaseResult.Error("وضعیت پرداخت نامشخص است. لطفاً سوابق تراکنش را بررسی کنید.");

            if (flow.Payment is { IsSuccess: false })
                return CreditIncreaseResult.Failed("افزایش اعتبار ناموفق بود.");

            if (!flow.IsCompletedSuccessfully)
                return CreditIncreaseResult.Error(string.IsNullOrWhiteSpace(flow.ErrorMessage) ? "امکان اتصال به درگاه پرداخت وجود ندارد." : flow.ErrorMessage);

            await RefreshWalletFromApiAsync();
            return CreditIncreaseResult.Succeeded(WalletBalance);
        }
        finally
        {
            IsProcessing = false;
        }
    }

    private async Task RefreshWalletFromApiAsync()
    {
        try
        {
            ApiGetResult<AuthUserDTO> profileResult =
                await _apiService.TryGetAsync<AuthUserDTO>("api/users/getProfile");
            // Any other outcome, null data or an exception leaves both the property and the cached
            // credit unchanged.
            if (profileResult.Outcome == ApiCallOutcome.Success && profileResult.Data is not null)
            {
                WalletBalance = profileResult.Data.UserCredit;
                _userService.UpdateCredit(profileResult.Data.UserCredit);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The generator creates SelectGatewayCommand from this method. IncreaseCreditAsync reads the
    /// selection only when it is called, so changing the gateway during a payment does not affect
    /// that payment.
    /// </summary>
    [RelayCommand]
    private void SelectGateway(string gateway)
    {
        SelectedGateway = gateway;
    }
}
