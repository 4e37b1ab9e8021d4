/*
 * Plays the animated transitions that end a credit top-up attempt on the profile page. One path
 * returns to the profile menu, one shows a success panel and then updates the wallet balance, one
 * shows a failure message, and one sends the user back to the credit form when the amount is out
 * of range. Each result panel uses a 2-second progress bar as its auto-close countdown. The
 * success, failure and back paths share the same steps to restore the increase-credit button, the
 * nav bar and the profile menu. The payment and range-feedback flags control which flows may run.
 */
using CommunityToolkit.Maui.Views;
using MobApp.ViewModels;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Controls;

using CommunityToolkit.Maui.Extensions;



namespace MobApp.Views;

public partial class ProfilePage : BannerContentPage
{
    /// <summary>
    /// Hides the credit form, then restores the button and nav bar, and finally slides the profile
    /// menu in. The form is moved down 20 units while it fades, so its TranslationY is reset after
    /// it is hidden, ready for the next time it opens.
    /// </summary>
    private async Task GoBackToProfileMenu()
    {
        await Task.WhenAll(
            CreditUIContainer.FadeTo(0, 250, Easing.CubicIn),
            CreditUIContainer.ScaleTo(0.9, 250, Easing.CubicIn),
            CreditUIContainer.TranslateTo(0, 20, 250, Easing.CubicIn)
        );

        BtnIncreaseCredit.IsEnabled = true; 

        // Animates from the button's current width to 150, whatever size the credit flow left it
        // at. Each tick is 16 ms, over 250 ms.
        new Animation(v => BtnIncreaseCredit.WidthRequest = v, BtnIncreaseCredit.WidthRequest, 150).Commit(
            BtnIncreaseCredit, "WidthAnimOut", 16, 250, Easing.CubicOut
        );

        new Animation(v => BtnIncreaseCredit.FontSize = v, BtnIncreaseCredit.FontSize, 16).Commit(
            BtnIncreaseCredit, "FontAnimOut", 16, 250, Easing.CubicOut
        );

        AnimateCreditLabelFont(CreditFontNormal, "FontCraditSizeOut");

        // These are not awaited, so the nav bar fades back in while the button colour animation
        // runs.
        NavBar.FadeTo(1, 250);
        NavBar.ScaleTo(1, 250);

        await BtnIncreaseCredit.BackgroundColorTo(
            (Color)Application.Current.Resources["PrimaryDark"],
            16,
            250
        );

        CreditUIContainer.IsVisible = false;
        CreditUIContainer.TranslationY = 0;

        // The menu is given its start state (transparent, 90% scale, 20 units lower) before it
        // becomes visible, so it animates in instead of flashing at full size.
        ProfileMenu.IsVisible = true;
        ProfileMenu.Opacity = 0;
        ProfileMenu.Scale = 0.9;
        ProfileMenu.TranslationY = 20;

        await Task.WhenAll(
            ProfileMenu.FadeTo(1, 250, Easing.CubicOut),
            ProfileMenu.ScaleTo(1, 250, Easing.CubicOut),
            ProfileMenu.TranslateTo(0, 0, 250, Easing.CubicOut)
        );
    }




    /// <summary>
    /// The wallet balance is only applied after the success panel closes. Before that, the form
    /// fade-out, panel fade-in, countdown, 50 ms pause and panel fade-out take 250+300+2000+50+250
    /// = 2850 ms.
    /// </summary>
    private async Task ShowAndAutoHideSuccessAsync(long newBalance)
    {

        await Task.WhenAll(
            CreditUIContainer.FadeTo(0, 250, Easing.CubicIn),
            CreditUIContainer.ScaleTo(0.9, 250, Easing.CubicIn)
        );
        CreditUIContainer.IsVisible = false;


        // The payment flag is cleared as soon as the form is hidden, before the panel sequence
        // runs.
        _isProcessingPayment = false;
        SuccessMessageLabel.Text = "افزایش اعتبار با موفقیت انجام شد.";
        SuccessContainer.IsVisible = true;
        SuccessContainer.Opacity = 0;
        SuccessContainer.Scale = 0.8;

        await Task.WhenAll(
            SuccessContainer.FadeTo(1, 300, Easing.CubicOut),
            SuccessContainer.ScaleTo(1, 300, Easing.CubicOut)
        );

        // The Lottie animation is rewound to its start and the countdown bar is zeroed, so a
        // second result shows its full sequence.
        SuccessLottie.IsAnimationEnabled = true;
        SuccessLottie.RepeatCount = 0;
        SuccessLottie.Progress = TimeSpan.Zero;
        CloseProgressSuccess.Progress = 0;
        // Awaiting the 2000 ms linear fill is what holds the panel on screen. The bar doubles as
        // the visible auto-close timer.
        await CloseProgressSuccess.ProgressTo(1, 2000, Easing.Linear);
        await Task.Delay(50);

        await Task.WhenAll(
            SuccessContainer.FadeTo(0, 250, Easing.CubicIn),
            SuccessContainer.ScaleTo(0.9, 250, Easing.CubicIn)
        );
        SuccessContainer.IsVisible = false;
        SuccessLottie.IsAnimationEnabled = false;


        _viewModel2.WalletBalance = newBalance;
        // A quick pulse (up to 120% in 120 ms, then back with a spring over 250 ms) draws the eye
        // to the new balance.
        await CraditlblStatus.ScaleTo(1.2, 120, Easing.CubicIn);
        await CraditlblStatus.ScaleTo(1.0, 250, Easing.SpringOut);


        BtnIncreaseCredit.IsEnabled = true;

        new Animation(v => BtnIncreaseCredit.WidthRequest = v, BtnIncreaseCredit.WidthRequest, 150).Commit(
            BtnIncreaseCredit, "WidthAnimOut", 16, 250, Easing.CubicOut
        );
        new Animation(v => BtnIncreaseCredit.FontSize = v, BtnIncreaseCredit.FontSize, 16).Commit(
            BtnIncreaseCredit, "FontAnimOut", 16, 250, Easing.CubicOut
        );
        AnimateCreditLabelFont(CreditFontNormal, "FontCraditSizeOut");

        NavBar.FadeTo(1, 250);
        NavBar.ScaleTo(1, 250);

        await BtnIncreaseCredit.BackgroundColorTo(
            (Color)Application.Current.Resources["PrimaryDark"], 16, 250
        );

        ProfileMenu.IsVisible = true;
        ProfileMenu.Opacity = 0;
        ProfileMenu.Scale = 0.9;
        ProfileMenu.TranslationY = 20;

        await Task.WhenAll(
            ProfileMenu.FadeTo(1, 250, Easing.CubicOut),
            ProfileMenu.ScaleTo(1, 250, Easing.CubicOut),
            ProfileMenu.TranslateTo(0, 0, 250, Easing.CubicOut)
        );

        // Zeroing again after the menu is shown leaves the bar empty for the next time.
        CloseProgressSuccess.Progress = 0;
    }




    /// <summary>
    /// Works like the success path, but shows the caller's message, leaves the balance unchanged
    /// and calls ResetCreditForm before the button and menu are restored.
    /// </summary>
    private async Task ShowAndAutoHideFailureAsync(string message)
    {

        await Task.WhenAll(
            CreditUIContainer.FadeTo(0, 250, Easing.CubicIn),
            CreditUIContainer.ScaleTo(0.9, 250, Easing.CubicIn)
        );
        CreditUIContainer.IsVisible = false;


        _isProcessingPayment = false;
        FailureMessageLabel.Text = message;
        FailureContainer.IsVisible = true;
        FailureContainer.Opacity = 0;
        FailureContainer.Scale = 0.8;

        await Task.WhenAll(
            FailureContainer.FadeTo(1, 300, Easing.CubicOut),
            FailureContainer.ScaleTo(1, 300, Easing.CubicOut)
        );

        FailureLottie.IsAnimationEnabled = true;
        FailureLottie.RepeatCount = 0;
        FailureLottie.Progress = TimeSpan.Zero;
        CloseProgressFailure.Progress = 0;
        await CloseProgressFailure.ProgressTo(1, 2000, Easing.Linear);
        await Task.Delay(50);

        await Task.WhenAll(
            FailureContainer.FadeTo(0, 250, Easing.CubicIn),
            FailureContainer.ScaleTo(0.9, 250, Easing.CubicIn)
        );
        FailureContainer.IsVisible = false;
        FailureLottie.IsAnimationEnabled = false;

        // Runs after the failure panel is hidden and before the profile menu comes back.
        ResetCreditForm();


        BtnIncreaseCredit.IsEnabled = true;

        new Animation(v => BtnIncreaseCredit.WidthRequest = v, BtnIncreaseCredit.WidthRequest, 150).Commit(
            BtnIncreaseCredit, "WidthAnimOut", 16, 250, Easing.CubicOut);

        new Animation(v => BtnIncreaseCredit.FontSize = v, BtnIncreaseCredit.FontSize, 16).Commit(
            BtnIncreaseCredit, "FontAnimOut", 16, 250, Easing.CubicOut);

        AnimateCreditLabelFont(CreditFontNormal, "FontCraditSizeOut");

        NavBar.FadeTo(1, 250);
        NavBar.ScaleTo(1, 250);

        await BtnIncreaseCredit.BackgroundColorTo(
            (Color)Application.Current.Resources["PrimaryDark"],
            16,
            250);

        ProfileMenu.IsVisible = true;
        ProfileMenu.Opacity = 0;
        ProfileMenu.Scale = 0.9;
        ProfileMenu.TranslationY = 20;

        await Task.WhenAll(
            ProfileMenu.FadeTo(1, 250, Easing.CubicOut),
            ProfileMenu.ScaleTo(1, 250, Easing.CubicOut),
            ProfileMenu.TranslateTo(0, 0, 250, Easing.CubicOut));

        CloseProgressFailure.Progress = 0;
    }




    /// <summary>
    /// Unlike the other result flows, this one returns to the credit form, not the profile menu,
    /// and leaves the button and nav bar as they are.
    /// </summary>
    private async Task ShowAmountRangeFeedbackAndReturnToCreditAsync()
    {
        // Skips the call if feedback is already on screen or a payment is in progress. This stops
        // two feedback sequences from overlapping and keeps the form in place during a payment.
        if (_isShowingAmountRangeFeedback || _isProcessingPayment)
        {
            return;
        }

        _isShowingAmountRangeFeedback = true;

        try
        {
            // Clear invalid amount and restore button states.
            PriceEntry.Text = "";
            // The quick-amount buttons, gateways and pay button are updated after the amount is
            // set to zero, so they see the cleared value.
            _enteredAmount = 0;
            ResetQuickAmountButtons();
            UpdateGatewaysState();
            UpdatePayButtonState();

            // Hide form first, then show failure alert.
            await Task.WhenAll(
                CreditUIContainer.FadeTo(0, 250, Easing.CubicIn),
                CreditUIContainer.ScaleTo(0.9, 250, Easing.CubicIn));
            CreditUIContainer.IsVisible = false;

            // The message is fixed here and is not built from the entered amount.
            FailureMessageLabel.Text = "مبلغ باید بین ۱۰۰,۰۰۰ تا ۵,۰۰۰,۰۰۰ ریال باشد.";
            FailureContainer.IsVisible = true;
            FailureContainer.Opacity = 0;
            FailureContainer.Scale = 0.8;

            await Task.WhenAll(
                FailureContainer.FadeTo(1, 300, Easing.CubicOut),
                FailureContainer.ScaleTo(1, 300, Easing.CubicOut));

            FailureLottie.IsAnimationEnabled = true;
            FailureLottie.RepeatCount = 0;
            FailureLottie.Progress = TimeSpan.Zero;
            CloseProgressFailure.Progress = 0;
            await CloseProgressFailure.ProgressTo(1, 2000, Easing.Linear);
            await Task.Delay(50);

            await Task.WhenAll(
                FailureContainer.FadeTo(0, 250, Easing.CubicIn),
                FailureContainer.ScaleTo(0.9, 250, Easing.CubicIn));
            FailureContainer.IsVisible = false;
            FailureLottie.IsAnimationEnabled = false;
            CloseProgressFailure.Progress = 0;

            // Return user to credit input form.
            CreditUIContainer.IsVisible = true;
            // The form is made visible at zero opacity and 90% scale so it fades and grows back
            // in.
            CreditUIContainer.Opacity = 0;
            CreditUIContainer.Scale = 0.9;
            await Task.WhenAll(
                CreditUIContainer.FadeTo(1, 300, Easing.CubicOut),
                CreditUIContainer.ScaleTo(1, 300, Easing.CubicOut));
        }
        finally
        {
            // Clearing the flag in finally means a failed animation cannot leave further range
            // feedback blocked for good.
            _isShowingAmountRangeFeedback = false;
        }
    }
}
