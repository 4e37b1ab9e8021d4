/*
 * Handles the hardware back button for a profile page whose panels (credit top-up, legion code,
 * password change, success and failure views) overlay its main menu, and plays the success
 * sequence after a password change. OnBackButtonPressed swallows the press while any panel is open
 * or a payment is pending, then queues HandleHardwareBackAsync on the main thread, which closes
 * one panel in a fixed priority order. Leaving a pending payment needs confirmation and cancels
 * the shared payment token source.
 */
using CommunityToolkit.Maui.Views;
using MobApp.Services;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Extensions;
using MobApp.Models;

namespace MobApp.Views
{
    public partial class ProfilePage
    {
        /// <summary>
        /// Each stage awaits the one before, so the call takes about 3.15 seconds: 250 ms hide, 300
        /// ms show, 2000 ms countdown, 50 ms pause, 250 ms fade, then 300 ms for the menu and
        /// button.
        /// </summary>
        private async Task ShowChangePasswordSuccessAsync()
{
    // 1) Fade out و جمع کردن UI تغییر رمز
    await Task.WhenAll(
        ChangePasswordUIContainer.FadeTo(0, 250, Easing.CubicIn),
        ChangePasswordUIContainer.ScaleTo(0.9, 250, Easing.CubicIn)
    );

    // Opacity and Scale stay at 0 and 0.9 after this, so the panel needs them restored before it
    // can be seen again.
    ChangePasswordUIContainer.IsVisible = false;
    ChangePasswordUIContainer.TranslationY = 0;

    // 2) آماده‌سازی و نمایش SuccessContainer
    SuccessMessageLabel.Text = "رمز عبور با موفقیت تغییر کرد.";
    SuccessContainer.IsVisible = true;
    // Starting from opacity 0 and scale 0.8 lets the next fade and scale grow the view from hidden
    // to full size.
    SuccessContainer.Opacity = 0;
    SuccessContainer.Scale = 0.8;

    await Task.WhenAll(
        SuccessContainer.FadeTo(1, 300, Easing.CubicOut),
        SuccessContainer.ScaleTo(1, 300, Easing.CubicOut)
    );

    // 3) پخش انیمیشن Lottie
    SuccessLottie.IsAnimationEnabled = true;
    SuccessLottie.RepeatCount = 0;
    // Rewinding to zero makes the animation start from its first frame on every success.
    SuccessLottie.Progress = TimeSpan.Zero;

    // 4) نمایش ProgressBar در حالت 0
    CloseProgressSuccess.Progress = 0;

    // 5) انیمیشن بستن به طول 2 ثانیه
    await CloseProgressSuccess.ProgressTo(1.0, 2000, Easing.Linear);

    await Task.Delay(50);

    // 6) Fade out و پایان انیمیشن
    await Task.WhenAll(
        SuccessContainer.FadeTo(0, 250, Easing.CubicIn),
        SuccessContainer.ScaleTo(0.9, 250, Easing.CubicIn)
    );

    SuccessContainer.IsVisible = false;
    // The Lottie animation is switched off as its container hides.
    SuccessLottie.IsAnimationEnabled = false;

    // 7) نمایش مجدد منو و دکمه‌ها
    BtnIncreaseCredit.IsEnabled = true;
    BtnIncreaseCredit.IsVisible = true;

    ProfileMenu.IsVisible = true;
    ProfileMenu.Opacity = 0;
    ProfileMenu.Scale = 0.9;
    // The menu starts 20 units lower, faded and shrunk, and all parts settle together while the
    // credit label font returns to CreditFontNormal.
    ProfileMenu.TranslationY = 20;

    await Task.WhenAll(
        ProfileMenu.FadeTo(1, 250, Easing.CubicOut),
        ProfileMenu.ScaleTo(1, 250, Easing.CubicOut),
        ProfileMenu.TranslateTo(0, 0, 250, Easing.CubicOut),
        BtnIncreaseCredit.ScaleTo(1, 300, Easing.SpringOut),
        BtnIncreaseCredit.FadeTo(1, 250, Easing.CubicOut),
        AnimateCreditLabelFontAsync(CreditFontNormal, "FontCraditSizeOut")
    );
}
        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the press as handled so the page is not popped; the async work
            // is queued because this override must return at once.
            if (ShouldInterceptBack())
            {
                MainThread.BeginInvokeOnMainThread(async () => await HandleHardwareBackAsync());
                return true;
            }

            return base.OnBackButtonPressed();
        }

        private bool ShouldInterceptBack() =>
            _isProcessingPayment ||
            CreditUIContainer.IsVisible ||
            LegionCodeUIContainer.IsVisible ||
            ChangePasswordUIContainer.IsVisible ||
            SuccessContainer.IsVisible ||
            FailureContainer.IsVisible;

        /// <summary>
        /// A pending payment with the credit panel open is checked first so it gets the
        /// confirmation popup. During a password change the press is ignored, and if no branch
        /// matches, such as a payment pending with the credit panel hidden, the press is consumed
        /// with no action.
        /// </summary>
        private async Task HandleHardwareBackAsync()
        {
            if (_isProcessingPayment && CreditUIContainer.IsVisible)
            {
                await HandleBackFromCreditUiAsync();
                return;
            }

            if (LegionCodeUIContainer.IsVisible)
            {
                await GoBackFromLegionPanel();
                return;
            }

            if (ChangePasswordUIContainer.IsVisible)
            {
                if (_isChangingPassword)
                    return;
                await GoBackFromChangePasswordPanel();
                return;
            }

            if (CreditUIContainer.IsVisible)
            {
                ResetCreditForm();
                await GoBackToProfileMenu();
                return;
            }

            // Both views are hidden since either may be the one showing.
            if (SuccessContainer.IsVisible || FailureContainer.IsVisible)
            {
                SuccessContainer.IsVisible = false;
                FailureContainer.IsVisible = false;
                ResetCreditForm();
                await GoBackToProfileMenu();
            }
        }

        /// <summary>
        /// Choosing to keep waiting leaves everything unchanged. On exit, the token source may be
        /// null because of the null-conditional call, and the pay button is restored before the
        /// form resets.
        /// </summary>
        private async Task HandleBackFromCreditUiAsync()
        {
            if (_isProcessingPayment)
            {
                var confirmPopup = new Views.Popups.CustomAlertPopup(
                    "خروج از انتظار پرداخت",
                    "مطمئنید؟ وضعیت پرداخت بعداً از تاریخچه قابل بررسی است.",
                    true,
                    true,
                    "خروج",
                    "ادامه انتظار",
                    null,
                    null,
                    Color.FromArgb("#FFC62828"),
                    null,
                    null);

                await this.ShowPopupAsync(confirmPopup, new PopupOptions
                {
                    PageOverlayColor = Colors.Black.WithAlpha(0.7f)
                });
                if (!confirmPopup.Result)
                    return;

                _userCancelledPaymentFlow = true;
                _creditPaymentCts?.Cancel();
                _isProcessingPayment = false;
                SetPayButtonLoading(false);
                UpdatePayButtonState();
            }

            ResetCreditForm();
            await GoBackToProfileMenu();
        }
        /// <summary>
        /// Aborting the same-named animation first stops two font animations from fighting; it runs
        /// 250 ms at 16 ms steps.
        /// </summary>
        private void AnimateCreditLabelFont(double toSize, string animationName)
{
    CraditlblStatus.AbortAnimation(animationName);
    CraditlblStatus.Scale = 1; // ← جلوگیری از freeze شدن Scale در 0.8

    new Animation(v => CraditlblStatus.FontSize = v,
        CraditlblStatus.FontSize, toSize)
        .Commit(CraditlblStatus, animationName, 16, 250, Easing.CubicOut);
}
        private Task AnimateCreditLabelFontAsync(double toSize, string animationName)
{
    CraditlblStatus.AbortAnimation(animationName);
    CraditlblStatus.Scale = 1; // ← جلوگیری از freeze شدن Scale در 0.8

    // TrySetResult in the finished callback completes the task without throwing if it is called
    // again.
    var tcs = new TaskCompletionSource();

    new Animation(
        v => CraditlblStatus.FontSize = v,
        CraditlblStatus.FontSize,
        toSize)
        .Commit(
            CraditlblStatus,
            animationName,
            16,
            250,
            Easing.CubicOut,
            (v, c) => tcs.TrySetResult());

    return tcs.Task;
}
    }
}
