/*
 * Drives the four-box one-time-code input, the resend countdown and the four-step registration
 * wizard. A hidden entry holds the typed digits, and each change is mirrored into the D1–D4 labels
 * and their E1–E4 borders. A full four-digit code is handed to CheckVerifyCode. The timer
 * handlers, HandleSmsFail and StopOtp share the timer, remaining and the code listener. The step
 * handlers keep currentStep, the visible step view and the progress bar in step. The loading
 * overlay and the error popup helpers are shared by both flows.
 */
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Dispatching;
using MobApp.Services;
using MobApp.Views.Popups;
using Shared;
using SkiaSharp.Extended.UI.Controls;

namespace MobApp.Views
{
    public partial class RegisterPage : ContentPage
    {
        #region OTP

        #region OTP functions

        /// <summary>
        /// Mirrors the hidden entry's text into the four digit labels and moves the highlight. For
        /// example, going from "12" to "123" fills D1–D3, clears D4 and thickens box index 3.
        /// Deleting back to "12" resets every box's colors and calls HighlightActiveBox(2, true).
        /// </summary>
        private void OnOtpChanged(object sender, TextChangedEventArgs e)
        {
            string newVal = e.NewTextValue ?? "";
            string oldVal = e.OldTextValue ?? "";
            // A shorter new value means a deletion. Only deletions reset the box backgrounds and
            // text colors.
            bool isRemoving = newVal.Length < oldVal.Length;


            D1.Text = newVal.Length > 0 ? newVal[0].ToString() : "";
            D2.Text = newVal.Length > 1 ? newVal[1].ToString() : "";
            D3.Text = newVal.Length > 2 ? newVal[2].ToString() : "";
            D4.Text = newVal.Length > 3 ? newVal[3].ToString() : "";

            if (isRemoving)
            {
                E1Border.Background = OtpEntryBackground;
                D1.TextColor = OtpEntryTextColor;
                E2Border.Background = OtpEntryBackground;
                D2.TextColor = OtpEntryTextColor;
                E3Border.Background = OtpEntryBackground;
                D3.TextColor = OtpEntryTextColor;
                E4Border.Background = OtpEntryBackground;
                D4.TextColor = OtpEntryTextColor;
            }

            // Clamped to 3 because there are only four boxes. A complete code still highlights the
            // last box, index 3.
            int currentLength = Math.Min(newVal.Length, 3);
            HighlightActiveBox(currentLength, isRemoving);

            // Runs the verification only when exactly four characters are present. Shorter input
            // only updates the display.
            if (newVal.Length == 4)
            {
                CheckVerifyCode(newVal);
            }
        }
        /// <summary>
        /// Sets the stroke color of the box at index and its stroke thickness. While typing, the
        /// box at index gets thickness 3. While deleting, the box before it, index - 1, gets
        /// thickness 3. The box at index then gets a short 180 ms shrink-and-restore pulse.
        /// </summary>
        private async void HighlightActiveBox(int index, bool isEditing)
        {
            Color targetColor = isEditing ? Color.FromArgb("#FFDDDDDD") : Color.FromArgb("#FF8A2BE2");
            // Index 0 always uses the accent color, even when deleting back to an empty code.
            if (index == 0) targetColor = Color.FromArgb("#FF8A2BE2");

            if (!isEditing)
            {
                GetBox(index).Stroke = targetColor;
            }
            else
            {
                GetBox(index).Stroke = targetColor;
            }
            Border[] borders = { E1Border, E2Border, E3Border, E4Border };
            for (int i = 0; i < borders.Length; i++)
            {
                if (!isEditing)
                {
                    borders[i].StrokeThickness = (i == index) ? 3 : 1;
                }
                else
                {
                    // When deleting reaches the first box, the loop stops at once, so all stroke
                    // thicknesses stay as they were.
                    if (index == 0) break;
                    borders[i].StrokeThickness = (i == index - 1) ? 3 : 1;
                }
            }

            await GetBox(index).ScaleTo(0.8, 90, Easing.CubicOut);
            await GetBox(index).ScaleTo(1, 90, Easing.CubicIn);
        }
        /// <summary>
        /// Maps 0–3 to the four borders. Any other index, including negatives, falls back to the
        /// last box.
        /// </summary>
        private Border GetBox(int index)
        {
            switch (index)
            {
                case 0: return E1Border;
                case 1: return E2Border;
                case 2: return E3Border;
                case 3: return E4Border;
                default: return E4Border;
            }
        }
        /// <summary>
        /// Pulses the whole code row and gives focus back to the hidden entry. With no text, only
        /// the first box is highlighted. Otherwise the first three boxes get thin strokes and the
        /// fourth is thickened only when all four digits are present.
        /// </summary>
        private async void OtpContainerTapped(object sender, TappedEventArgs e)
        {
            await OtpEntries.ScaleTo(0.9, 50, Easing.CubicOut);
            await OtpEntries.ScaleTo(1, 50, Easing.CubicIn);

            if (string.IsNullOrEmpty(HiddenOtpEntry.Text))
            {
                E1Border.StrokeThickness = 3;
                E1Border.Stroke = Color.FromArgb("#FF8A2BE2");
                E1Border.Background = OtpEntryBackground;
                D1.TextColor = OtpEntryTextColor;
                HiddenOtpEntry.Focus();
            }
            else
            {
                E1Border.StrokeThickness = 1;
                E2Border.StrokeThickness = 1;
                E3Border.StrokeThickness = 1;
                if (HiddenOtpEntry.Text.Length == 4)
                    E4Border.StrokeThickness = 3;



                E1Border.Stroke = Color.FromArgb("#FF8A2BE2");
                E1Border.Background = OtpEntryBackground;
                D1.TextColor = OtpEntryTextColor;

                E2Border.Stroke = Color.FromArgb("#FF8A2BE2");
                E2Border.Background = OtpEntryBackground;
                D2.TextColor = OtpEntryTextColor;

                E3Border.Stroke = Color.FromArgb("#FF8A2BE2");
                E3Border.Background = OtpEntryBackground;
                D3.TextColor = OtpEntryTextColor;

                E4Border.Stroke = Color.FromArgb("#FF8A2BE2");
                E4Border.Background = OtpEntryBackground;
                D4.TextColor = OtpEntryTextColor;


                HiddenOtpEntry.Focus();
            }
        }
        /// <summary>
        /// Resend handler. It starts the countdown before asking whether another code may be
        /// requested. A result of 1 sends the code and refocuses the entry. A result of 0 shows an
        /// alert and enters the five-minute lockout. Any other result just hides the loading
        /// overlay.
        /// </summary>
        private async void TimerLabel_Tapped(object sender, TappedEventArgs e)
        {
            try
            {
                await ShowLoading();
                StartSMSTimer();

                int resultOfRequest = await CheckOtpRequest();
                if (resultOfRequest == 1)
                {
                    // The loading overlay is hidden whether or not updating the code succeeds.
                    if (await UpdateOtpCode())
                    {
                        OnSendCode();
                        HiddenOtpEntry?.Focus();
                        await HideLoading();
                    }
                    else
                        await HideLoading();

                }
                else if (resultOfRequest == 0)
                {
                    await ShowMessageAlert("تعداد درخواست کد پیامکی بیش از حد مجاز شده است. چند دقیقه دیگه مجدد سعی کنید.");
                    await HandleSmsFail();
                }
                else // -1
                {
                    await HideLoading();
                }


            }

            catch (Exception ex)
            {
                await HandleOtpUnexpectedErrorAsync(ex, "TimerLabel_Tapped");
            }
        }

        /// <summary>
        /// Each tick counts as exactly one second. A remaining time of 90 seconds is shown as
        /// 01:30.
        /// </summary>
        private void OnTimerTick(object sender, EventArgs e)
        {
            remaining -= TimeSpan.FromSeconds(1);
            TimerLabel.Text = "ارسال مجدد کد تا " + remaining.ToString(@"mm\:ss");

            // At zero or below, the timer is torn down and the label becomes tappable again so the
            // user can request another code.
            if (remaining.TotalSeconds <= 0)
            {
                StopAndCleanupTimer();
                TimerLabel.Text = "درخواست مجدد ارسال کد";
                TimerLabel.IsEnabled = true;
                TimerLabel.TextColor = Color.FromArgb("FF8A2BE2");
            }
        }

        /// <summary>
        /// Unhooks the tick handler and drops the timer. A second call finds it null and does
        /// nothing.
        /// </summary>
        private void StopAndCleanupTimer()
        {
            if (timer != null)
            {
                timer.Stop();
                timer.Tick -= OnTimerTick;
                timer = null;
            }
        }
        /// <summary>
        /// Locks the resend label for five minutes. The overlay is hidden and the countdown
        /// stopped, then code listening is shut down. The label is restored after the awaited
        /// delay.
        /// </summary>
        private async Task HandleSmsFail()
        {
            await HideLoading();
            timer?.Stop();
            TimerLabel.IsEnabled = false;
            TimerLabel.TextColor = Color.FromArgb("#FF777777");
            TimerLabel.Text = "درخواست مجدد ارسال کد\nتا 5 دقیقه دیگر";

            StopOtp();
            // This delay runs on the caller's async path. The label stays disabled until it
            // completes.
            await Task.Delay(TimeSpan.FromMinutes(5));
            TimerLabel.Text = "درخواست مجدد ارسال کد";
            TimerLabel.TextColor = Color.FromArgb("FF8A2BE2");
            TimerLabel.IsEnabled = true;
        }

        /// <summary>
        /// Stops the platform code listener and removes the OtpReceived subscription. It then
        /// clears _isOtpSubscribed.
        /// </summary>
        public void StopOtp()
        {
            MainActivity.StopOtpListener();
            MessagingCenter.Unsubscribe<object, string>(this, "OtpReceived");
            _isOtpSubscribed = false;

        }
        /// <summary>
        /// Each step has its own try/catch, so a failure while hiding the overlay does not stop the
        /// alert from showing.
        /// </summary>
        private async Task HandleOtpUnexpectedErrorAsync(Exception ex, string context)
        {
            try { await HideLoading(); } catch { }
            try { await ShowMessageAlert($"خطایی رخ داد. لطفاً دوباره تلاش کنید."); } catch { }
        }
        #endregion


        #endregion


        #region Next/Previous


        /// <summary>
        /// Moves the wizard forward by one step. Each move fades the views, updates currentStep,
        /// dismisses the keyboard and animates the progress bar.
        /// </summary>
        private async void NextStep_Clicked(object sender, EventArgs e)
        {
            if (currentStep == 1)
            {
                await FadeSteps(Step1, Step2);
                currentStep = 2;
                // Reset when entering step 2, the step this flag belongs to.
                _nameAnimatedOnce = false;
                await DismissKeyboardAsync();
                UpdateProgressBar();
            }

            else if (currentStep == 2)
            {
                await FadeSteps(Step2, Step3);
                currentStep = 3;
                await DismissKeyboardAsync();
                UpdateProgressBar();
            }

            else if (currentStep == 3)
            {
                if (currentStep == 3)
                {
                    // Leaving step 3 needs explicit confirmation. The wizard advances only when
                    // the popup's Result is true.
                    var popup = new CustomAlertPopup(
                                                    title: "بررسی نهایی",
                                                    message: "اطلاعات وارد شده آماده ثبت هستن.\nتأیید می‌کنید؟",
                                                    showYes: true,
                                                    showNo: true,
                                                    yesText: "بله",
                                                    noText: "خیر"
                                                    );

                    await this.ShowPopupAsync(popup, new PopupOptions
                    {
                        PageOverlayColor = Colors.Black.WithAlpha(0.7f)
                    });

                    if (popup.Result)
                    {
                        await DismissKeyboardAsync();
                        await FadeSteps(Step3, Step4);
                        currentStep = 4;
                        await Task.Delay(50);
                        UpdateProgressBar();
                        // Called only after the move to step 4 has finished.
                        SaveToOtpRequest();

                    }
                }




            }
        }
        /// <summary>
        /// Moves back one step. Leaving step 4 clears the phone number entry. On step 1 the
        /// progress bar is still refreshed but stays at 0.25.
        /// </summary>
        private async void PrevStep_Clicked(object sender, EventArgs e)
        {
            if (currentStep == 2)
            {
                await FadeSteps(Step2, Step1);
                currentStep = 1;
            }
            else if (currentStep == 3)
            {
                await FadeSteps(Step3, Step2);
                currentStep = 2;
            }
            else if (currentStep == 4)
            {
                PhoneNumberEntry.Text = "";
                await FadeSteps(Step4, Step3);
                currentStep = 3;
            }
            UpdateProgressBar();
        }


        #endregion


        #region Validation & Animation

        // By using Task.Delay, this fixes the issue of the soft keyboard not going away when we switch step.
        private async Task DismissKeyboardAsync()
        {
            // A tiny invisible entry that exists only to take focus and release it.
            var entry = new Entry
            {
                Opacity = 0,
                WidthRequest = 1,
                HeightRequest = 1,
                IsEnabled = true,
                InputTransparent = true,
                Keyboard = Keyboard.Default
            };

            // The entry is attached only when the page content is a Layout. Otherwise focus and
            // unfocus act on a detached entry.
            var layout = this.Content as Layout;
            layout?.Children.Add(entry);

            entry.Focus();
            await Task.Delay(12);
            entry.Unfocus();
            layout?.Children.Remove(entry);


        }
        /// <summary>
        /// Runs the two 250 ms fades one after the other, so a step change takes about 500 ms. The
        /// old view is hidden only after it has faded out.
        /// </summary>
        private async Task FadeSteps(View from, View to)
        {
            await from.FadeTo(0, 250);
            from.IsVisible = false;
            to.IsVisible = true;
            await to.FadeTo(1, 250);
        }

        /// <summary>
        /// Each step is one quarter of the bar. A step outside 1–4 resets it to 0. The animation is
        /// not awaited.
        /// </summary>
        private void UpdateProgressBar()
        {
            double progress = currentStep switch
            {
                1 => 0.25,
                2 => 0.50,
                3 => 0.75,
                4 => 1.00,
                _ => 0.00
            };
            ProgressBar.ProgressTo(progress, 250, Easing.Linear);
        }
        /// <summary>
        /// The same 180 ms shrink-and-restore pulse used for the code boxes, for any element.
        /// </summary>
        private async void AnimateOnce(VisualElement v)
        {
            await v.ScaleTo(0.8, 90, Easing.CubicOut);
            await v.ScaleTo(1, 90, Easing.CubicIn);
        }
        /// <summary>
        /// Widens the next button to 176 and keeps the back button at 132, each over 300 ms.
        /// Starting the "WidthAnim" animation again on the same element replaces the running one.
        /// </summary>
        private void BtnActiveAnimation(VisualElement BackBtn, VisualElement NextBnt)
        {
            BackBtn.BackgroundColor = Color.FromArgb("FFAAAAAA");
            NextBnt.Animate("WidthAnim", w => NextBnt.WidthRequest = w, NextBnt.WidthRequest, 176, 16, 300, Easing.CubicInOut);
            BackBtn.Animate("WidthAnim", w => BackBtn.WidthRequest = w, BackBtn.WidthRequest, 132, 16, 300, Easing.CubicInOut);
        }
        /// <summary>
        /// Returns both buttons to a width of 132 and sets the back button to the darker
        /// background.
        /// </summary>
        private void BtnDeactiveAnimation(VisualElement BackBtn, VisualElement NextBnt)
        {
            BackBtn.BackgroundColor = Color.FromArgb("FF555555");
            NextBnt.Animate("WidthAnim", w => NextBnt.WidthRequest = w, NextBnt.WidthRequest, 132, 16, 300, Easing.CubicInOut);
            BackBtn.Animate("WidthAnim", w => BackBtn.WidthRequest = w, BackBtn.WidthRequest, 132, 16, 300, Easing.CubicInOut);
        }

        /// <summary>
        /// Resetting Progress to zero and turning animation off and then on again makes the loading
        /// animation start from its beginning each time it is shown.
        /// </summary>
        private async Task ShowLoading()
        {
            LoadingOverlay.IsVisible = true;
            GaldavexLoading.Progress = TimeSpan.Zero;
            GaldavexLoading.IsAnimationEnabled = false;
            GaldavexLoading.IsAnimationEnabled = true;
            await LoadingOverlay.FadeTo(1, 300);
        }
        /// <summary>
        /// Fades out before hiding, so the fade can be seen. The animation is then stopped while
        /// hidden.
        /// </summary>
        private async Task HideLoading()
        {
            await LoadingOverlay.FadeTo(0, 300);
            GaldavexLoading.IsAnimationEnabled = false;
            LoadingOverlay.IsVisible = false;
        }
        /// <summary>
        /// An error popup with a single confirm button. The backdrop is darker, 0.7 opacity, in the
        /// light theme than in other themes, 0.4 opacity.
        /// </summary>
        private async Task ShowMessageAlert(string msg)
        {
            var popup = new CustomAlertPopup(
            title: "خطا",
            message: msg,
            showYes: true,
            showNo: false,
            yesText: "باشه",
            noText: "خیر",
            messageColor: Colors.DarkRed,
            noColor: null,
            titleColor: Color.FromArgb("#FFC62828"),
            yesColor: null);

            var theme = App.Current.RequestedTheme;
            await this.ShowPopupAsync(popup, new PopupOptions
            {
                PageOverlayColor = theme == AppTheme.Light ? Colors.Black.WithAlpha(0.7f) : Colors.Black.WithAlpha(0.4f)
            });
        }
        #endregion

    }
}
