/*
 * Settles a payment after the app resumes from a bank redirect, preferring the server's status to
 * what the link itself claims. TryRecoverFromDeepLinkAsync readies the API client, waits for the
 * shell and finds this order's pending session. It asks the Saman status endpoint, then the Mellat
 * one, and turns the answer into success, failure or ambiguity. It then refreshes credit on
 * success, shows a popup and clears the matching session. A static lock lets one recovery run at a
 * time, and all failures are swallowed.
 */
using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using MobApp.Models;
using MobApp.Views.Popups;
using Shared.Auth;
using Shared.Payments;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MobApp.Services;

/// <summary>
/// Validates payment result via API when the bank deep link is delayed on Android.
/// </summary>
public class PaymentRecoveryService
{
    /// <summary>
    /// Static, so the lock spans every instance of the service.
    /// </summary>
    private static readonly SemaphoreSlim RecoveryLock = new(1, 1);

    private readonly PaymentApiService _paymentApiService;
    private readonly ApiService _apiService;
    private readonly ConfigService _configService;
    private readonly IUserService _userService;

    public PaymentRecoveryService(
        PaymentApiService paymentApiService,
        ApiService apiService,
        ConfigService configService,
        IUserService userService)
    {
        _paymentApiService = paymentApiService;
        _apiService = apiService;
        _configService = configService;
        _userService = userService;
    }

    /// <summary>
    /// Call when Android resumes the app — even if launchUrl was delayed or missing.
    /// </summary>
    public async Task TryRecoverFromDeepLinkAsync(PaymentDeepLinkResult deepLink)
    {
        if (string.IsNullOrWhiteSpace(deepLink.SaleOrderId))
        {
            return;
        }

        // A zero timeout does not wait: a call arriving while another recovery runs returns at
        // once and is dropped, not queued.
        if (!await RecoveryLock.WaitAsync(0))
        {
            return;
        }

        try
        {
            await EnsureApiReadyAsync();
            await WaitForShellReadyAsync();

            // Only this order's pending session gives the payment type and products; another
            // order's session stays for its own link.
            var session = PendingPaymentStore.LoadForOrder(deepLink.SaleOrderId);

            // The link's own type wins and the saved session fills it in. With neither, it is
            // empty, which the messages treat as a purchase.
            var paymentType = string.IsNullOrWhiteSpace(deepLink.PaymentType)
                ? session?.PaymentType ?? string.Empty
                : deepLink.PaymentType;

            var isSuccess = false;
            var isAmbiguous = deepLink.IsAmbiguous;

            // Only a successful call counts; a failed Saman lookup, or one with no data, falls
            // through to the Mellat endpoint.
            var statusResult = await _paymentApiService.GetSamanPaymentStatusAsync(deepLink.SaleOrderId);
            var status = statusResult.Outcome == ApiCallOutcome.Success ? statusResult.Data : null;
            if (status is null)
            {
                var fallbackResult = await _paymentApiService.GetPaymentStatusAsync(deepLink.SaleOrderId);
                if (fallbackResult.Outcome == ApiCallOutcome.Success)
                {
                    status = fallbackResult.Data;
                }
            }

            // A server status decides the result. With no usable status, a link reporting success
            // is shown as ambiguous rather than trusted. Any other link stays a failure unless it
            // was already marked ambiguous.
            if (status?.Status == "success")
            {
                isSuccess = true;
            }
            else if (status?.Status == "ambiguous")
            {
                isSuccess = false;
                isAmbiguous = true;
            }
            else if (status?.Status == "failed")
            {
                isSuccess = false;
            }
            else if (deepLink.IsSuccess)
            {
                isAmbiguous = true;
            }

            if (isSuccess)
            {
                // Runs before the popup, so the refreshed credit is in place when the message
                // shows.
                await ApplySuccessSideEffectsAsync();
            }

            var message = ResolveMessage(isSuccess, isAmbiguous, paymentType);

            await Task.Delay(400);
            await ShowFeedbackAsync(isSuccess, isAmbiguous, message);

            // Products are announced only for a successful purchase whose session for this order
            // listed ids.
            if (isSuccess && string.Equals(paymentType, "purchase", StringComparison.OrdinalIgnoreCase))
            {
                var productIds = session?.GetProductIds() ?? Array.Empty<int>();
                if (productIds.Count > 0)
                {
                    MessagingCenter.Send(this, "ProductPurchaseRecovered", productIds.ToArray());
                }
            }

            // Only a session that matched this order is cleared.
            if (session is not null)
                PendingPaymentStore.Clear();
        }
        catch
        {
            // Never crash MainActivity.OnResume
        }
        finally
        {
            // Released even after a swallowed error, so the next resume can recover again.
            RecoveryLock.Release();
        }
    }

    private async Task EnsureApiReadyAsync()
    {
        try
        {
            await _apiService.InitializeAsync(_configService, true);
        }
        catch
        {
            // Offline is OK
        }
    }

    /// <summary>
    /// Ambiguity outranks success. The credit wording is used only for a "credit" type, ignoring
    /// case; every other type gets the purchase wording.
    /// </summary>
    private static string ResolveMessage(bool isSuccess, bool isAmbiguous, string paymentType)
    {
        if (isAmbiguous)
        {
            return "وضعیت پرداخت نامشخص است. ممکن است مبلغ کسر شده باشد — لطفاً سوابق تراکنش را بررسی کنید.";
        }

        if (isSuccess)
        {
            return string.Equals(paymentType, "credit", StringComparison.OrdinalIgnoreCase)
                ? "افزایش اعتبار با موفقیت انجام شد."
                : "خرید با موفقیت انجام شد.";
        }

        return string.Equals(paymentType, "credit", StringComparison.OrdinalIgnoreCase)
            ? "افزایش اعتبار ناموفق بود."
            : "خرید ناموفق بود.";
    }

    private async Task ApplySuccessSideEffectsAsync()
    {
        try
        {
            var userResult = await _apiService.TryGetAsync<AuthUserDTO>(
                "api/users/getProfile",
                showErrors: false,
                authMode: ApiService.ApiAuthMode.Authorized);

            if (userResult.Outcome == ApiCallOutcome.Success && userResult.Data is not null)
            {
                var user = userResult.Data;
                _userService.UpdateCredit(user.UserCredit);
            }
        }
        catch
        {
            // Non-fatal
        }
    }

    /// <summary>
    /// Checks every 100 ms up to 100 times, about ten seconds, then returns whether or not the
    /// shell is ready.
    /// </summary>
    private static async Task WaitForShellReadyAsync()
    {
        for (var i = 0; i < 100; i++)
        {
            if (Shell.Current is not null
                && Application.Current?.MainPage is Shell
                && Shell.Current.CurrentPage is not null)
            {
                return;
            }

            await Task.Delay(100);
        }
    }

    /// <summary>
    /// The popup shows success only when the result is both successful and unambiguous. The method
    /// waits for it to close, so the recovery lock stays held until the user dismisses it.
    /// </summary>
    private static async Task ShowFeedbackAsync(bool isSuccess, bool isAmbiguous, string message)
    {
        var page = Shell.Current?.CurrentPage ?? Application.Current?.MainPage;
        if (page is null)
        {
            return;
        }

        var popup = new PaymentFeedbackPopup(isSuccess && !isAmbiguous, message);
        await page.ShowPopupAsync(popup, new CommunityToolkit.Maui.PopupOptions
        {
            PageOverlayColor = Colors.Black.WithAlpha(0.55f)
        });

        await popup.WaitForCloseAsync();
    }
}
