/*
 * Shows a popup whose XAML binds to an anonymous object holding the message text; callers fade it
 * in with AnimateOpenAsync and fade it out and dismiss it with CloseWithFadeAsync.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;

namespace MobApp.Views.Popups
{
    public partial class LoadingPopup : Popup
    {
        public LoadingPopup(string message)
        {
            InitializeComponent();
            BindingContext = new
            {
                Message = message
            };
        }

        public async Task AnimateOpenAsync()
        {
            if (Content is VisualElement ve)
            {
                // Reset to transparent so the 500 ms fade starts from invisible.
                ve.Opacity = 0;
                await Task.WhenAll(ve.FadeTo(1, 500, Easing.CubicIn));
            }
        }

        public async Task CloseWithFadeAsync()
        {
            if (Content is VisualElement ve)
            {
                await Task.WhenAll(ve.FadeTo(0, 500, Easing.CubicOut));
            }

            // Runs after the fade-out ends, so the popup is dismissed once its content is
            // invisible.
            await CloseAsync();
        }

        private void OnBlockingTapped(object sender, EventArgs e)
        {
            // Do nothing - this prevents the tap from reaching the popup's backdrop
        }
    }
}
