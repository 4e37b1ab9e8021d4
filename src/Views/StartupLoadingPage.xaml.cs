/*
 * Shows a startup screen with a fixed purple background and the app version, and grows the logo
 * from half to full size on appearing.
 */
namespace MobApp.Views;

public partial class StartupLoadingPage : ContentPage
{
    public StartupLoadingPage()
    {
        InitializeComponent();
        BackgroundColor = Color.FromArgb("#350066");
        VersionLabel.Text = "نسخه " + AppInfo.Current.VersionString;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Runs on each appearance, so returning to this page replays the logo animation.
        StartLogoAnimation();
    }

    private async Task StartLogoAnimation()
    {        
        LogoImage.Scale = 0.5;
        await LogoImage.ScaleTo(1, 400, Easing.CubicOut);
    }
}
