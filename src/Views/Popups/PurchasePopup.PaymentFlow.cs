/*
 * Runs the payment step of a purchase popup. Tapping a balance gateway animates the choice, starts
 * a fresh cancellable flow token, asks the view model to pay and purchase, and routes the outcome
 * to animated success or failure feedback that ends in an after-action. The flags
 * _isProcessingPayment, _isShowingFeedback and _isClosing are checked before taps, back presses
 * and close requests act. _paymentFlowCts is cancelled by a confirmed exit, and _autoCloseCts by
 * the close buttons. The reset methods return the gateway borders to their untapped look.
 */
using CommunityToolkit.Maui.Views;
using MobApp.Models;
using MobApp.ViewModels;
using Shared.Products;
using System.Threading.Tasks;

namespace MobApp.Views.Popups
{
    public partial class PurchasePopup : Popup
    {
        /// <summary>
        /// Colours the chosen border and sets the other border's stroke to the value the reset
        /// methods use. Both borders are disabled before any await, so the IsEnabled checks in the
        /// tap handlers reject further taps while the animation runs. The first 100 ms group
        /// shrinks the selected border to 0.95 and fades its logo out. It also dims the other
        /// border to 0.35 opacity at 0.80 scale. The second 100 ms group restores the selected
        /// border's scale and fades the transfer label in, so the animation takes about 200 ms.
        /// </summary>
        private static async Task AnimateDirectGatewaySelectionAsync(
            Border selected,
            Border other,
            Image selectedLogo,
            Image otherLogo,
            Label selectedTransfer,
            Label otherTransfer,
            string strokeColor,
            string backgroundColor)
        {
            selected.Stroke = Color.FromArgb(strokeColor);
            selected.BackgroundColor = Color.FromArgb(backgroundColor);
            other.Stroke = Color.FromArgb("#B0B0B0");
            other.BackgroundColor = Colors.Transparent;
            other.IsEnabled = false;
            selected.IsEnabled = false;

            await Task.WhenAll(
                selected.ScaleTo(0.95, 100),
                selectedLogo.FadeTo(0, 100),
                other.FadeTo(0.35, 100),
                other.ScaleTo(0.80, 100));

            // The logo is swapped for the label only after the first group finishes, so the label
            // takes the logo's place once the logo has fully faded.
            selectedLogo.IsVisible = false;
            selectedTransfer.IsVisible = true;

            await Task.WhenAll(
                selected.ScaleTo(1.0, 100),
                selectedTransfer.FadeTo(1, 100));
        }

        private async void OnSamanBalanceTapped(object? sender, TappedEventArgs e)
        {
            // Ignored while the border is disabled (a gateway was already chosen), while feedback
            // is showing, or while a payment runs. The gateway name is stored before
            // ProcessBalancePaymentAsync, so it is already set when the view model's payment call
            // runs.
            if (!BrdSamanBalance.IsEnabled || _isShowingFeedback || _isProcessingPayment) return;
            _viewModel.SelectedGateway = "Saman";

            await ProcessBalancePaymentAsync(BrdSamanBalance, BrdMellatBalance, imgSamanLogoBalance, lblSamanTransferBalance, "#0078D7", "#E6F2FA");
        }

        private async void OnMellatBalanceTapped(object? sender, TappedEventArgs e)
        {
            if (!BrdMellatBalance.IsEnabled || _isShowingFeedback || _isProcessingPayment) return;
            _viewModel.SelectedGateway = "Mellat";

            await ProcessBalancePaymentAsync(BrdMellatBalance, BrdSamanBalance, imgMellatLogoBalance, lblMellatTransferBalance, "#C8102E", "#FAE6E8");
        }

        /// <summary>
        /// _isProcessingPayment is set only after the roughly 200 ms animation. Until then, re-taps
        /// are blocked only because both borders are disabled.
        /// </summary>
        private async Task ProcessBalancePaymentAsync(Border selectedBorder, Border otherBorder, Image selectedLogo, Label transferLabel, string strokeColor, string backgroundColor)
        {
            await AnimateDirectGatewaySelectionAsync(selectedBorder, otherBorder, selectedLogo, null!, transferLabel, null!, strokeColor, backgroundColor);

            _isProcessingPayment = true;
            // This token is the one ConfirmExitWhileProcessingPaymentAsync cancels, so a confirmed
            // exit reaches the view model's payment call through it.
            var flowToken = StartPaymentFlowToken();

            var result = await _viewModel.ProcessPaymentAndPurchaseAsync(_enteredAmount, flowToken);

            // On cancellation this method clears the processing flag and goes back without showing
            // feedback. Other outcomes go to HandlePurchaseFlowResultAsync, whose feedback methods
            // clear the flag in their finally blocks.
            if (result.Outcome == PurchasePaymentOutcome.OperationCanceled)
            {
                _isProcessingPayment = false;
                await GoBackAsync();
                return;
            }

            await HandlePurchaseFlowResultAsync(result);
        }

        /// <summary>
        /// Any previous source is cancelled and disposed before a new one is created. Starting a
        /// flow therefore cancels an earlier flow's token, and _paymentFlowCts refers to the newest
        /// flow.
        /// </summary>
        private CancellationToken StartPaymentFlowToken()
        {
            _paymentFlowCts?.Cancel();
            _paymentFlowCts?.Dispose();
            _paymentFlowCts = new CancellationTokenSource();
            return _paymentFlowCts.Token;
        }

        /// <summary>
        /// نمایش سوال و در صورت تأیید لغو عملیات جاری.
        /// </summary>
        private async Task<bool> ConfirmExitWhileProcessingPaymentAsync()
        {
            // Leaving is allowed without a dialog when no payment is running, or when there is no
            // main page to show one on.
            if (!_isProcessingPayment)
                return true;

            var page = Application.Current?.MainPage;
            if (page == null)
                return true;

            var confirm = await page.DisplayAlert(
                "خروج از انتظار پرداخت",
                "مطمئنید؟ وضعیت پرداخت بعداً از تاریخچه قابل بررسی است.",
                "خروج",
                "ادامه انتظار");

            // Only a confirmed exit cancels the flow token, and the caller then performs the back
            // step or the close. Choosing to keep waiting returns false and changes nothing.
            if (confirm)
                _paymentFlowCts?.Cancel();

            return confirm;
        }

        /// <summary>
        /// Shared by the close label path and by back presses made outside the gateway lists. It
        /// does nothing while closing or showing feedback, and asks for confirmation if a payment
        /// is running. It can pulse lblClose to 0.8 and back over 90 ms each. _isClosing is checked
        /// again after these awaits because closing may have started in the meantime.
        /// </summary>
        private async Task RequestCancelLikeCloseButtonAsync(bool animateCloseLabel)
        {
            if (_isClosing || _isShowingFeedback)
                return;

            if (!await ConfirmExitWhileProcessingPaymentAsync())
                return;

            if (animateCloseLabel)
            {
                await lblClose.ScaleTo(0.8, 90, Easing.CubicOut);
                await lblClose.ScaleTo(1.0, 90, Easing.CubicIn);
            }

            if (!_isClosing)
                await CloseAsync();
        }

        /// <summary>
        /// The flag makes attaching idempotent, so the handler is never subscribed twice. It also
        /// lets DetachHardwareBackHandler skip removal when nothing was attached.
        /// </summary>
        private void AttachHardwareBackHandler()
        {
            if (_hardwareBackAttached)
                return;
            MainActivity.HardwareBackPressed += OnHardwareBackPressed;
            _hardwareBackAttached = true;
        }

        private void DetachHardwareBackHandler()
        {
            if (!_hardwareBackAttached)
                return;
            MainActivity.HardwareBackPressed -= OnHardwareBackPressed;
            _hardwareBackAttached = false;
        }

        /// <summary>
        /// Returns true on every path. The actual work is posted to the main thread, where the
        /// flags are checked again because state may change before the posted code runs.
        /// </summary>
        private bool OnHardwareBackPressed()
        {
            if (_isClosing)
                return true;

            MainThread.BeginInvokeOnMainThread(async () =>
            {
                if (_isClosing || _isShowingFeedback)
                    return;

                // While either gateway list is visible, back returns to the previous step, with
                // confirmation first if a payment is running. Otherwise back behaves like the
                // close label, including its pulse.
                if (GatewaysContainer.IsVisible || BalanceGatewaysContainer.IsVisible)
                {
                    if (!await ConfirmExitWhileProcessingPaymentAsync())
                        return;
                    await GoBackAsync();
                }
                else
                {
                    await RequestCancelLikeCloseButtonAsync(animateCloseLabel: true);
                }
            });

            return true;
        }

        /// <summary>
        /// Outcomes not listed here, such as OperationCanceled, which the caller handles itself,
        /// show nothing. Success stores result.Purchase in _pendingPurchaseResult before its
        /// feedback. The three failure outcomes share one path with a fallback text when
        /// result.Message is null.
        /// </summary>
        private async Task HandlePurchaseFlowResultAsync(PurchasePaymentResult result)
        {
            switch (result.Outcome)
            {
                case PurchasePaymentOutcome.Success:
                    _pendingPurchaseResult = result.Purchase;
                    await ShowSuccessFeedbackAsync(result.Purchase?.Message ?? "خرید با موفقیت انجام شد.", FeedbackAfterAction.ClosePopup);
                    break;
                case PurchasePaymentOutcome.PurchaseFailed:
                case PurchasePaymentOutcome.PaymentFailed:
                case PurchasePaymentOutcome.FlowError:
                    await ShowFailureFeedbackAsync(result.Message ?? "خرید ناموفق بود.", FeedbackAfterAction.ClosePopup);
                    break;
            }
        }

        /// <summary>
        /// Returns at once if feedback is already showing or the popup is closing. Otherwise it
        /// sets _isShowingFeedback and creates _autoCloseCts before the sequence starts. On the
        /// main thread it fades the main grid out in 250 ms and shows the container, scaled from
        /// 0.8 and faded in over 300 ms. After a 2000 ms countdown, a 50 ms pause and a 250 ms
        /// fade-out, it runs the after-action, about 2850 ms in all. Cancellation is swallowed, and
        /// the finally block clears both _isShowingFeedback and _isProcessingPayment whether the
        /// sequence completes, is cancelled or throws.
        /// </summary>
        private async Task ShowSuccessFeedbackAsync(string message, FeedbackAfterAction afterAction)
        {
            if (_isShowingFeedback || _isClosing) return;
            _isShowingFeedback = true;
            _autoCloseCts = new CancellationTokenSource();

            try
            {
#pragma warning disable CA1416
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    // Fade main content OUT
                    await MainContentGrid.FadeTo(0, 250, Easing.CubicIn);
                    MainContentGrid.IsVisible = false;

                    SuccessMessageLabel.Text = message;

                    // Fade success content IN
                    SuccessContainer.IsVisible = true;
                    SuccessContainer.Opacity = 0;
                    SuccessContainer.Scale = 0.8;

                    await Task.WhenAll(
                        SuccessContainer.FadeTo(1, 300, Easing.CubicOut),
                        SuccessContainer.ScaleTo(1, 300, Easing.CubicOut)
                    );

                    // Play Lottie success animation before auto-close countdown.
                    SuccessLottie.IsAnimationEnabled = true;
                    SuccessLottie.RepeatCount = 0;
                    // The Lottie progress is reset to zero so the animation starts from its
                    // beginning each time feedback is shown.
                    SuccessLottie.Progress = TimeSpan.Zero;

                    CloseProgress.Progress = 0;
                    // This linear 0 to 1 fill over 2000 ms is the visible countdown before the
                    // container fades out and the after-action runs.
                    await CloseProgress.ProgressTo(1.0d, 2000, Easing.Linear);
                    await Task.Delay(50);

                    // Fade success content OUT
                    await Task.WhenAll(
                        SuccessContainer.FadeTo(0, 250, Easing.CubicIn),
                        SuccessContainer.ScaleTo(0.9, 250, Easing.CubicIn)
                    );
                    SuccessContainer.IsVisible = false;
                    SuccessLottie.IsAnimationEnabled = false;
                    CloseProgress.Progress = 0;

                    await ApplyFeedbackAfterActionAsync(afterAction);
                });
#pragma warning restore CA1416
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                _isShowingFeedback = false;
                _isProcessingPayment = false;
            }
        }

        /// <summary>
        /// Follows the same steps, timings and flag handling as ShowSuccessFeedbackAsync, but uses
        /// the failure container, label, Lottie view and progress bar.
        /// </summary>
        private async Task ShowFailureFeedbackAsync(string message, FeedbackAfterAction afterAction)
        {
            if (_isShowingFeedback || _isClosing) return;
            _isShowingFeedback = true;
            _autoCloseCts = new CancellationTokenSource();

            try
            {
#pragma warning disable CA1416
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    // Fade main content OUT
                    await MainContentGrid.FadeTo(0, 250, Easing.CubicIn);
                    MainContentGrid.IsVisible = false;

                    FailureMessageLabel.Text = message;

                    // Fade failure content IN
                    FailureContainer.IsVisible = true;
                    FailureContainer.Opacity = 0;
                    FailureContainer.Scale = 0.8;

                    await Task.WhenAll(
                        FailureContainer.FadeTo(1, 300, Easing.CubicOut),
                        FailureContainer.ScaleTo(1, 300, Easing.CubicOut)
                    );

                    // Play Lottie failure animation before auto-close countdown.
                    FailureLottie.IsAnimationEnabled = true;
                    FailureLottie.RepeatCount = 0;
                    FailureLottie.Progress = TimeSpan.Zero;

                    CloseProgressFailure.Progress = 0;
                    await CloseProgressFailure.ProgressTo(1.0d, 2000, Easing.Linear);
                    await Task.Delay(50);

                    // Fade failure content OUT
                    await Task.WhenAll(
                        FailureContainer.FadeTo(0, 250, Easing.CubicIn),
                        FailureContainer.ScaleTo(0.9, 250, Easing.CubicIn)
                    );
                    FailureContainer.IsVisible = false;
                    FailureLottie.IsAnimationEnabled = false;
                    CloseProgressFailure.Progress = 0;

                    await ApplyFeedbackAfterActionAsync(afterAction);
                });
#pragma warning restore CA1416
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                _isShowingFeedback = false;
                _isProcessingPayment = false;
            }
        }

        /// <summary>
        /// ClosePopup checks _isClosing first, since a close button may already have closed the
        /// popup during the countdown. It passes the auto-close token, or CancellationToken.None
        /// when no source exists.
        /// </summary>
        private async Task ApplyFeedbackAfterActionAsync(FeedbackAfterAction afterAction)
        {
            switch (afterAction)
            {
                case FeedbackAfterAction.ClosePopup:
                    if (!_isClosing)
                        await CloseAsync(_autoCloseCts?.Token ?? CancellationToken.None);
                    break;

                case FeedbackAfterAction.ReturnToInitialAfterTopUp:
                    // The grid is made visible at opacity 0 before GoBackAsync, so the previous
                    // step is in place while hidden. It then fades in over 250 ms.
                    MainContentGrid.IsVisible = true;
                    MainContentGrid.Opacity = 0;
                    await GoBackAsync();
                    await MainContentGrid.FadeTo(1, 250, Easing.CubicOut);
                    break;

                // Clears the amount, re-enables input and the back label, and resets the balance
                // gateways before the content fades back in, so a new amount can be entered.
                case FeedbackAfterAction.StayOnBalanceForm:
                    PriceEntry.Text = "";
                    PriceEntry.IsEnabled = true;
                    lblBack.Opacity = 1;
                    ResetBalanceGateways();

                    MainContentGrid.IsVisible = true;
                    MainContentGrid.Opacity = 0;
                    await MainContentGrid.FadeTo(1, 250, Easing.CubicOut);
                    break;
            }
        }

        /// <summary>
        /// Restores stroke, background, enabled state, scale and opacity on both direct gateway
        /// borders, and swaps the transfer labels back to logos. This undoes the border, logo and
        /// label changes made by AnimateDirectGatewaySelectionAsync.
        /// </summary>
        private void ResetDirectGateways()
        {
            BrdSaman.Stroke = Color.FromArgb("#B0B0B0");
            BrdSaman.BackgroundColor = Colors.Transparent;
            BrdMellat.Stroke = Color.FromArgb("#B0B0B0");
            BrdMellat.BackgroundColor = Colors.Transparent;
            BrdSaman.IsEnabled = BrdMellat.IsEnabled = true;
            BrdSaman.Scale = 1; BrdMellat.Scale = 1;
            BrdSaman.Opacity = 1; BrdMellat.Opacity = 1;
            imgSamanLogo.IsVisible = true; imgMellatLogo.IsVisible = true;
            imgSamanLogo.Opacity = 1; imgMellatLogo.Opacity = 1;
            lblSamanTransfer.IsVisible = false; lblMellatTransfer.IsVisible = false;
        }

        /// <summary>
        /// Restores the balance gateways the same way, then calls UpdateBalanceGateways last, after
        /// every property has been set back.
        /// </summary>
        private void ResetBalanceGateways()
        {
            BrdSamanBalance.Stroke = Color.FromArgb("#B0B0B0");
            BrdSamanBalance.BackgroundColor = Colors.Transparent;
            BrdMellatBalance.Stroke = Color.FromArgb("#B0B0B0");
            BrdMellatBalance.BackgroundColor = Colors.Transparent;
            BrdSamanBalance.IsEnabled = BrdMellatBalance.IsEnabled = true;
            imgSamanLogoBalance.IsVisible = true; imgMellatLogoBalance.IsVisible = true;
            imgSamanLogoBalance.Opacity = 1; imgMellatLogoBalance.Opacity = 1;
            lblSamanTransferBalance.IsVisible = false; lblMellatTransferBalance.IsVisible = false;
            BrdSamanBalance.Scale = 1; BrdMellatBalance.Scale = 1;
            BrdSamanBalance.Opacity = 1; BrdMellatBalance.Opacity = 1;
            UpdateBalanceGateways();
        }

        /// <summary>
        /// Cancels the auto-close source first, then closes unless the popup is already closing.
        /// BtnCloseFailure_Clicked behaves the same way.
        /// </summary>
        private async void BtnCloseSuccess_Clicked(object? sender, TappedEventArgs e)
        {
            _autoCloseCts?.Cancel();
            if (!_isClosing) await CloseAsync();
        }

        private async void BtnCloseFailure_Clicked(object? sender, TappedEventArgs e)
        {
            _autoCloseCts?.Cancel();
            if (!_isClosing) await CloseAsync();
        }
    }
}
