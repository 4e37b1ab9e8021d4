/*
 * Runs one bank-gateway payment through to a final status. It asks the server to start a payment
 * and saves a pending session. It then opens the returned gateway address in an external browser
 * and races a redirect wait against server polling. PayAsync drives the flow, and PollStatusAsync
 * queries the status endpoint every few seconds; both gateway calls go through two virtual
 * methods. One linked token joins the caller's token, a fixed flow timeout and the end of either
 * task, and the in-progress flag stays set while the flow waits. Every result carries either a
 * payment outcome or an error message.
 */
using Android.App;
using Android.Content;
using Microsoft.Maui.ApplicationModel;
using MobApp.Models;
using Shared.Payments;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MobApp.Services;

public class MellatPaymentFlowService
{
    private readonly PaymentApiService _paymentApiService;

    /// <summary>
    /// Polling waits this long before each status call, so the 120 second poll window allows at
    /// most 40 calls.
    /// </summary>
    private const int PollIntervalMs = 3000;
    private const int PollTimeoutMs = 120000;
    /// <summary>
    /// Longer than the poll window, so after polling gives up the redirect wait still has about
    /// another minute.
    /// </summary>
    private const int FlowTimeoutMs = 180000;
    private const string PaymentWaitTimeoutMessage =
        "نتیجه پرداخت دریافت نشد؛ لطفاً وضعیت را در تاریخچه خرید یا اعتبار بررسی کنید";

    public MellatPaymentFlowService(PaymentApiService paymentApiService)
    {
        _paymentApiService = paymentApiService;
    }

    public async Task<MellatPaymentFlowResult> PayAsync(
        long amount,
        string paymentType,
        IReadOnlyList<int>? productIds = null,
        CancellationToken cancellationToken = default)
    {
        var initiateResult = await InitiateAsync(
            amount,
            paymentType,
            productIds?.ToList(),
            cancellationToken);

        // A failed call or an empty body ends the flow with the message for that outcome, before
        // anything is saved or opened.
        if (initiateResult.Outcome != ApiCallOutcome.Success || initiateResult.Data is null)
        {
            return new MellatPaymentFlowResult
            {
                ErrorMessage = ApiErrorMessages.FromOutcome(initiateResult.Outcome)
            };
        }

        var initiateResponse = initiateResult.Data;

        if (!initiateResponse.IsSuccess)
        {
            var error = string.IsNullOrWhiteSpace(initiateResponse.ErrorMessage)
                ? "خطا در آغاز پرداخت از درگاه بانک."
                : initiateResponse.ErrorMessage;

            return new MellatPaymentFlowResult { ErrorMessage = error };
        }

        if (string.IsNullOrWhiteSpace(initiateResponse.PaymentUrl))
        {
            return new MellatPaymentFlowResult
            {
                ErrorMessage = "آدرس درگاه پرداخت از سرور دریافت نشد."
            };
        }

        var saleOrderId = initiateResponse.SaleOrderId!;

        // Saved before the browser opens. It is cleared only on a final result or a browser
        // failure, so a flow that times out leaves it to be found later by order id. With product
        // ids 4 and 9 the CSV is "4,9"; with none it is empty.
        PendingPaymentStore.Save(new PendingPaymentSession
        {
            SaleOrderId = saleOrderId,
            PaymentType = paymentType,
            Amount = amount,
            ProductIdsCsv = productIds is not null ? string.Join(",", productIds) : string.Empty,
            StartedUtc = DateTime.UtcNow
        });

        using var timeoutCts = new CancellationTokenSource(FlowTimeoutMs);
        // Either the caller cancelling or the 180 second timer cancels flowToken, which both tasks
        // below observe.
        using var flowCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
        var flowToken = flowCts.Token;

        // Both tasks start before the browser opens; whichever supplies the result first wins, and
        // the later flowCts.Cancel stops the other.
        var waitTask = App.WaitForPaymentDeepLinkAsync(saleOrderId, flowToken);
        var pollTask = PollStatusAsync(saleOrderId, paymentType, flowToken);

        var flowCompleted = false;
        AppStartupState.SetPaymentInProgress(true);
        try
        {
            // OpenPaymentUrlAsync throws synchronously, so a failure to start the browser lands in
            // the catch below.
            await OpenPaymentUrlAsync(initiateResponse.PaymentUrl);
        }
        catch (Exception ex)
        {
            // The browser never opened, so no result can come back: the wait and the polling stop,
            // and the pending session is dropped at once.
            flowCts.Cancel();
            // This path returns before the try/finally below is entered, so it must clear the
            // in-progress flag itself.
            AppStartupState.SetPaymentInProgress(false);
            PendingPaymentStore.Clear();
            return new MellatPaymentFlowResult
            {
                ErrorMessage = "امکان باز کردن مرورگر برای پرداخت وجود ندارد: " + ex.Message
            };
        }

        try
        {
            var completed = await Task.WhenAny(waitTask, pollTask);

            PaymentDeepLinkResult? deepLink;
            try
            {
                // A poll that runs out of time returns null rather than throwing; the redirect
                // wait then goes on until the flow timeout, which cancels it.
                deepLink = await completed ?? await waitTask;
            }
            catch (OperationCanceledException)
            {
                // Reached when the caller cancels, or the flow timeout fires, while a task is
                // still being awaited.
                flowCts.Cancel();
                return new MellatPaymentFlowResult
                {
                    ErrorMessage = PaymentWaitTimeoutMessage
                };
            }

            // A null means neither the poll nor the redirect gave a final status.
            if (deepLink is not null)
            {
                flowCts.Cancel();
                // Only a received result marks the flow complete, so the finally block clears the
                // pending session just in that case.
                flowCompleted = true;
                return new MellatPaymentFlowResult { Payment = deepLink };
            }

            flowCts.Cancel();
            return new MellatPaymentFlowResult
            {
                ErrorMessage = PaymentWaitTimeoutMessage
            };
        }
        catch (OperationCanceledException)
        {
            return new MellatPaymentFlowResult
            {
                ErrorMessage = PaymentWaitTimeoutMessage
            };
        }
        finally
        {
            AppStartupState.SetPaymentInProgress(false);
            if (flowCompleted)
            {
                PendingPaymentStore.Clear();
            }
        }
    }

    /// <summary>
    /// Returns a result only for a final "success" or "failed" status. Any other status, an
    /// unsuccessful call or a non-cancellation exception moves on to the next round. Null means the
    /// window ran out or the token was cancelled.
    /// </summary>
    private async Task<PaymentDeepLinkResult?> PollStatusAsync(
        string saleOrderId,
        string paymentType,
        CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(PollTimeoutMs);

        while (DateTime.UtcNow < deadline && !cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The delay comes before the query, so the first status call is made about three
                // seconds after the flow starts.
                await Task.Delay(PollIntervalMs, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return null;
            }

            PaymentStatusResponse? status;
            try
            {
                var statusResult = await GetStatusAsync(saleOrderId, cancellationToken);
                if (statusResult.Outcome != ApiCallOutcome.Success)
                    continue;

                status = statusResult.Data;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception)
            {
                continue;
            }

            // Wrapped in the same type as a redirect result, so the caller treats both alike; a
            // missing result code becomes 0.
            if (status?.Status is "success" or "failed")
            {
                return new PaymentDeepLinkResult
                {
                    Status = status.Status,
                    SaleOrderId = saleOrderId,
                    Amount = status.Amount,
                    Code = status.ResultCode ?? 0,
                    PaymentType = paymentType
                };
            }
        }

        return null;
    }

    /// <summary>The gateway's initiate call; the Saman flow overrides it.</summary>
    protected virtual Task<ApiGetResult<MellatInitiateResponse>> InitiateAsync(
        long amount, string paymentType, List<int>? productIds, CancellationToken cancellationToken) =>
        _paymentApiService.InitiateMellatPaymentAsync(amount, paymentType, productIds, cancellationToken);

    /// <summary>The gateway's status call; the Saman flow overrides it.</summary>
    protected virtual Task<ApiGetResult<PaymentStatusResponse>> GetStatusAsync(string saleOrderId, CancellationToken cancellationToken) =>
        _paymentApiService.GetPaymentStatusAsync(saleOrderId, cancellationToken);

    /// <summary>
    /// Opens the address with an Android view intent. From a current activity it starts directly;
    /// from the application context Android requires the new-task flag added below.
    /// </summary>
    private static Task OpenPaymentUrlAsync(string paymentUrl)
    {
        var uri = Android.Net.Uri.Parse(paymentUrl);
        var intent = new Intent(Intent.ActionView, uri);

        var activity = Platform.CurrentActivity;
        if (activity is not null)
        {
            activity.StartActivity(intent);
            return Task.CompletedTask;
        }

        intent.AddFlags(ActivityFlags.NewTask);
        Android.App.Application.Context.StartActivity(intent);
        return Task.CompletedTask;
    }
}
