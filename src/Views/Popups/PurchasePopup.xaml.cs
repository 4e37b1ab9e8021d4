using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Graphics;
using MobApp.ViewModels;
using System.ComponentModel;
using MobApp.Models;
using Microsoft.Maui.Devices;
using Shared.Products;
using SkiaSharp.Extended.UI.Controls;

namespace MobApp.Views.Popups;

public partial class PurchasePopup : Popup
{
    private const double CoverTargetOpacity = 0.6;
    private const uint CoverFadeInMs = 1000;
    private PayViewStatus _payView;
    private readonly PurchasePopupViewModel _viewModel;
    private CancellationTokenSource? _autoCloseCts;
    private bool _isClosing;
    private bool _isShowingFeedback;
    private bool _isProcessingPayment;
    private bool _coverFadeStarted;
    private CancellationTokenSource? _paymentFlowCts;
    private PurchaseProductResponse? _pendingPurchaseResult;
    private bool _hardwareBackAttached;
    public PurchasePopup(PurchasePopupViewModel viewModel)
    {
        InitializeComponent();

        MainGrid.WidthRequest = DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density;
        MainGrid.HeightRequest = DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density;
        MainBorder.WidthRequest = DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density * 0.7;
        _viewModel = viewModel;
        BindingContext = viewModel;

        viewModel.OnShowBalanceGatewaysRequested += HandleShowBalanceGateways;
        Opened += OnPopupOpened;
        // Cover stays hidden until the product image has loaded
        ProductImage.Opacity = 0;
        AttachHardwareBackHandler();
    }

    private void OnPopupOpened(object? sender, EventArgs e)
    {
        _ = FadeInCoverAsync();
    }

    private async Task FadeInCoverAsync()
    {
        if (_coverFadeStarted || _isClosing)
            return;

        if (ProductImage.IsLoading)
        {
            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            void OnLoadingChanged(object? s, PropertyChangedEventArgs args)
            {
                if (args.PropertyName != nameof(ProductImage.IsLoading) || ProductImage.IsLoading)
                    return;
                ProductImage.PropertyChanged -= OnLoadingChanged;
                tcs.TrySetResult();
            }

            ProductImage.PropertyChanged += OnLoadingChanged;

            if (!ProductImage.IsLoading)
            {
                ProductImage.PropertyChanged -= OnLoadingChanged;
                tcs.TrySetResult();
            }

            await tcs.Task.ConfigureAwait(true);
        }

        if (_coverFadeStarted || _isClosing)
            return;

        _coverFadeStarted = true;

        ProductImage.Opacity = 0;
        await Task.Delay(80);

        if (_isClosing)
            return;

        try
        {
            await ProductImage.FadeTo(CoverTargetOpacity, CoverFadeInMs, Easing.SinIn);
        }
        catch
        {
            if (!_isClosing)
                ProductImage.Opacity = CoverTargetOpacity;
        }
    }

    private async void Popup_Closed(object? sender, EventArgs e)
    {
        // این تابع زمانی اجرا می‌شود که پاپ‌آپ به طور کامل بسته شده باشد.
        
        // بازگرداندن دکمه فیزیکی بازگشت (Back) در اندروید
        HandlePopupClosing();

        if (_isClosing)
        {
            return;
        }

        await RequestCancelLikeCloseButtonAsync(true);
    }

#region "button"

    private async void TapGestureRecognizer_Tapped(object sender, TappedEventArgs e)
    {
        await RequestCancelLikeCloseButtonAsync(true);
    }

    private async void OnWalletActionTapped(object sender, TappedEventArgs e)
    {
        if (_viewModel.IsBusy || _isShowingFeedback || _isProcessingPayment)
            return;

        var result = await _viewModel.ExecuteActionAsync();
        if (result is null)
        {
            return;
        }

        await HandlePurchaseFlowResultAsync(result);
    }

    private async void BtnDirectPay_Clicked(object sender, EventArgs e)
    {
        if (_isShowingFeedback)
            return;

        await Task.WhenAll(
            InitialButtonsContainer.FadeTo(0, 200),
            lblClose.FadeTo(0, 200));
        InitialButtonsContainer.IsVisible = false;
        lblClose.IsVisible = false;

        GatewaysContainer.IsVisible = true;
        lblSeparate.IsVisible = true;
        lblBack.IsVisible = true;
        lblClose.IsVisible = true;
        ResetDirectGateways();
        await Task.WhenAll(
            GatewaysContainer.FadeTo(1, 200),
            lblSeparate.FadeTo(1, 200),
            lblBack.FadeTo(1, 200),
            lblClose.FadeTo(1, 200));
        _payView = PayViewStatus.DirectPay;
    }

    private async void TapBack_Tapped(object sender, TappedEventArgs e)
    {
        if (_isShowingFeedback)
            return;

        if (!await ConfirmExitWhileProcessingPaymentAsync())
            return;

        await GoBackAsync();
    }

    private async Task GoBackAsync()
    {
        if (_payView == PayViewStatus.DirectPay)
        {
            await Task.WhenAll(
                    GatewaysContainer.FadeTo(0, 200),
                    lblSeparate.FadeTo(0, 200),
                    lblBack.FadeTo(0, 200),
                    lblClose.FadeTo(0, 200));
            GatewaysContainer.IsVisible = false;
            lblSeparate.IsVisible = false;
            lblBack.IsVisible = false;
            lblClose.IsVisible = false;
            ResetDirectGateways();
        }
        else
        {
            await Task.WhenAll(
                BalanceGatewaysContainer.FadeTo(0, 200),
                lblSeparate.FadeTo(0, 200),
                lblBack.FadeTo(0, 200),
                lblClose.FadeTo(0, 200));
            BalanceGatewaysContainer.IsVisible = false;
            lblSeparate.IsVisible = false;
            lblBack.IsVisible = false;
            lblClose.IsVisible = false;
            ResetBalanceGateways();
            PriceEntry.IsEnabled = true;
            lblBack.Opacity = 1;
        }

        InitialButtonsContainer.IsVisible = true;
        lblClose.IsVisible = true;
        if (_payView == PayViewStatus.AddBalancePay)
        {
            BalanceStatusContainer.IsVisible = true;
            await Task.WhenAll(
                InitialButtonsContainer.FadeTo(1, 200),
                lblClose.FadeTo(1, 200),
                BalanceStatusContainer.FadeTo(1, 200));
        }
        else
        {
            await Task.WhenAll(
                InitialButtonsContainer.FadeTo(1, 200),
                lblClose.FadeTo(1, 200));
        }
    }

    /// <summary>
    /// Switches container to balance gateway-only layout.
    /// </summary>
    private async void HandleShowBalanceGateways()
    {
        await Task.WhenAll(
                InitialButtonsContainer.FadeTo(0, 200),
                BalanceStatusContainer.FadeTo(0, 200),
                lblClose.FadeTo(0, 200));
        InitialButtonsContainer.IsVisible = false;
        BalanceStatusContainer.IsVisible = false;
        lblClose.IsVisible = false;

        lblSeparate.IsVisible = true;
        lblBack.IsVisible = true;
        lblClose.IsVisible = true;
        ResetBalanceGateways();
        PriceEntry.Text = "";
        BalanceGatewaysContainer.Opacity = 0;
        BalanceGatewaysContainer.IsVisible = true;
        await Task.WhenAll(
            lblSeparate.FadeTo(1, 200),
            lblBack.FadeTo(1, 200),
            lblClose.FadeTo(1, 200),
            BalanceGatewaysContainer.FadeTo(1, 250));
        _payView = PayViewStatus.AddBalancePay;
        PriceEntry.Focus();

        UpdateBalanceGateways();
    }

    private async void OnSamanTapped(object? sender, TappedEventArgs e)
    {
        if (_isShowingFeedback || _isProcessingPayment)
            return;
        _viewModel.SelectedGateway = "Saman";

        await AnimateDirectGatewaySelectionAsync(
            BrdSaman, BrdMellat, imgSamanLogo, imgMellatLogo, lblSamanTransfer, lblMellatTransfer,
            "#0078D7", "#E6F2FA");

        try
        {
            _isProcessingPayment = true;
            var ct = StartPaymentFlowToken();
            var result = await _viewModel.DirectPayAsync(ct);
            await HandlePurchaseFlowResultAsync(result);
        }
        finally
        {
            _paymentFlowCts?.Dispose();
            _paymentFlowCts = null;
            ResetDirectGateways();
        }
    }

    private async void OnMellatTapped(object? sender, TappedEventArgs e)
    {
        if (_isShowingFeedback || _isProcessingPayment)
            return;
        _viewModel.SelectedGateway = "Mellat";

        await AnimateDirectGatewaySelectionAsync(
            BrdMellat, BrdSaman, imgMellatLogo, imgSamanLogo, lblMellatTransfer, lblSamanTransfer,
            "#C8102E", "#FAE6E8");

        try
        {
            _isProcessingPayment = true;
            var ct = StartPaymentFlowToken();
            var result = await _viewModel.DirectPayAsync(ct);
            await HandlePurchaseFlowResultAsync(result);
        }
        finally
        {
            _paymentFlowCts?.Dispose();
            _paymentFlowCts = null;
            ResetDirectGateways();
        }
    }

#endregion
}
