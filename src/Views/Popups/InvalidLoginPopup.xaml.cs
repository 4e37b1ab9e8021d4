/*
 * Popup shown after a failed login: its close button only dismisses it, while its one-time-code
 * button dismisses it, then pushes an OtpPage carrying the stored phone number.
 */
using System;
using CommunityToolkit.Maui.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace MobApp.Views.Popups
{
    public partial class InvalidLoginPopup : Popup
    {
        private string _phone;
        /// <summary>
        /// Copied to the OtpPage when the one-time-code button is used.
        /// </summary>
        public string Phone
        {
            get => _phone;
            set
            {
                _phone = value;
            }
        }

        public InvalidLoginPopup()
        {
            InitializeComponent();
        }

        private void OnCloseClicked(object sender, EventArgs e)
        {
            CloseAsync();
        }

        private async void btnLoginWithOtp_Clicked(object sender, EventArgs e)
        {
            await CloseAsync();
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                // Only a NavigationPage root can push the OtpPage; with any other root the popup
                // is closed and nothing else happens.
                if (Microsoft.Maui.Controls.Application.Current.MainPage is not NavigationPage nav)
                    return;

                var otp = App.Services.GetRequiredService<OtpPage>();
                otp.Phone = Phone;
                await nav.PushAsync(otp);
            });
        }
    }
}
