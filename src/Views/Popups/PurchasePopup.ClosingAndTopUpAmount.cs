/*
 * Handles the purchase popup's closing and the validation of a typed top-up amount. Closing
 * unsubscribes events, cancels pending work and then reports any stored purchase result to the
 * view model once. Each edit to the price entry is parsed into a number that decides whether the
 * balance gateway options are enabled.
 */
using CommunityToolkit.Maui.Views;
using MobApp.Models;
using MobApp.Services;
using MobApp.Utilities;
using MobApp.ViewModels;
using Microsoft.Maui.Graphics;
using Shared.Products;


namespace MobApp.Views.Popups;

public partial class PurchasePopup : Popup
{
    /// <summary>
    /// Completes once ProductImage reports that it is no longer loading, whether that happens
    /// before or after the call.
    /// </summary>
    private async Task WaitForImageLoadingCompletedAsync()
    {
        var tcs = new TaskCompletionSource();

        void Handler(object? s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The current IsLoading value is checked as well as the property name, so a change
            // that sets it to true does not complete the wait.
            if (e.PropertyName == nameof(Image.IsLoading) && !ProductImage.IsLoading)
            {
                ProductImage.PropertyChanged -= Handler;
                tcs.TrySetResult();
            }
        }

        ProductImage.PropertyChanged += Handler;
        // An image that has already finished loading raises no further change.
        if (!ProductImage.IsLoading)
            tcs.TrySetResult();
        try
        {
            await tcs.Task;
        }
        finally
        {
            // Also covers the already-loaded case, where Handler never ran and so never removed
            // itself.
            ProductImage.PropertyChanged -= Handler;
        }
    }

    private async void HandlePopupClosing()
    {
        _isClosing = true;
        _viewModel.OnShowBalanceGatewaysRequested -= HandleShowBalanceGateways;
        Opened -= OnPopupOpened;

        _autoCloseCts?.Cancel();
        _paymentFlowCts?.Cancel();
        _paymentFlowCts?.Dispose();
        _paymentFlowCts = null;

        DetachHardwareBackHandler();

        // The result is cleared before the await, so it is reported only once.
        var pendingResult = _pendingPurchaseResult;
        _pendingPurchaseResult = null;
        if (pendingResult != null)
        {
            await _viewModel.NotifyPurchaseCompletedAsync(pendingResult);
        }
    }

    private long _enteredAmount;

    private void OnPriceEntryTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Only ASCII digits are kept, so "12,500 T" gives 12500; an empty or too-long digit string
        // leaves the amount at 0.
        var digits = new string(InputHelper.ConvertToEnglishNumbers(e.NewTextValue ?? "").Where(char.IsAsciiDigit).ToArray());
        if (!long.TryParse(digits, out _enteredAmount))
            _enteredAmount = 0;

        UpdateBalanceGateways();
    }

    /// <summary>
    /// The balance gateways can be chosen only for a top-up amount within the credit limits and
    /// while no payment is running.
    /// </summary>
    private void UpdateBalanceGateways()
    {
        var enabled = CreditAmountLimits.IsValid(_enteredAmount) && !_isProcessingPayment;
        BrdSamanBalance.IsEnabled = enabled;
        BrdMellatBalance.IsEnabled = enabled;
        BrdSamanBalance.Opacity = enabled ? 1 : 0.3;
        BrdMellatBalance.Opacity = enabled ? 1 : 0.3;
    }

    private enum FeedbackAfterAction
    {
        ClosePopup,
        ReturnToInitialAfterTopUp,
        StayOnBalanceForm
    }

    private enum PayViewStatus
    {
        DirectPay,
        AddBalancePay
    }
}
