using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Shared.Branches;
using System;
using Microsoft.Maui.Devices.Sensors;

namespace MobApp.Controls;

public partial class BranchDetailPopup : Popup
{
    private const double SheetHiddenTranslationY = 400;

    private BranchDetail _branchInfo;

    public BranchDetailPopup(BranchDetail branchInfo)
    {
        InitializeComponent();

        // Initialize the branch details and set the popup BindingContext
        _branchInfo = branchInfo;
        BindingContext = branchInfo;

        // Converts the display width from pixels to device-independent units; the sheet then takes
        // 85% of it, e.g. 1080 px at density 2.5 gives 432, so 367.2.
        double width = DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density;

        SheetContent.WidthRequest = width * 0.85;

        SheetContent.TranslationY = SheetHiddenTranslationY;
    }

    public void UpdateBranchInfo(BranchDetail branchInfo)
    {
        _branchInfo = branchInfo;
        BindingContext = branchInfo;
    }

    private async void Popup_Opened(object sender, EventArgs e)
    {
        // Slides the sheet from its hidden offset of 400 up to 0, where it sits fully in its layout
        // position.
        await SheetContent.TranslateTo(0, 0, easing: Easing.SinIn);
    }

    private void Popup_Closed(object sender, EventArgs e)
    {
        SheetContent.CancelAnimations();
        // Stops any slide still running, then puts the sheet back at the hidden offset so the next
        // open starts from the same place.
        SheetContent.TranslationY = SheetHiddenTranslationY;
    }

    private async void OnNavigation_Tapped(object sender, TappedEventArgs e)
    {
        // Without a latitude and longitude there is no place to give directions to, so the tap does
        // nothing.
        if (_branchInfo.Latitude is not double latitude || _branchInfo.Longitude is not double longitude)
            return;

        var location = new Location(latitude, longitude);
        var options = new MapLaunchOptions { Name = _branchInfo.BranchName };

        await Map.Default.OpenAsync(location,options);
    }

    private void OnCall_Tapped(object sender, TappedEventArgs e)
    {
        // On a device without a dialer the tap does nothing.
        if (PhoneDialer.Default.IsSupported)
        {
            PhoneDialer.Default.Open(_branchInfo.BranchPhoneNumber);
        }
    }
}
