/*
 * Checks app start-up and what follows it: cold starts with and without a saved token, the offline
 * fallback, the update popup and its hash-checked download, API error alerts, cover image
 * downsampling, and home refreshing with new news. Each test starts its own AppSession server.
 * Some tests quit and boot the phone again on the same DeviceDir, so the saved token and cached
 * profile carry over between starts. Others take services from App.Services and call them
 * directly, without the UI.
 */
using System.Net.Http.Json;
using Android.App;
using Microsoft.Extensions.DependencyInjection;
using MobApp.Services;
using Shared.AppUpdate;
using Phone = DeviceHost.Phone;

namespace MobApp.Tests;

public class StartTests
{
    [Fact]
    public async Task ColdStartWithoutTokenShowsLoginPage()
    {
        await using var app = await AppSession.StartAsync();
        app.Boot();
        AppSession.Expect("Page LoginPage");
    }

    [Fact]
    public async Task ColdStartWithSavedTokenOpensShellOnlineOfflineAndSignsOutWhenRefused()
    {
        await using var app = await AppSession.StartAsync();
        await app.RegisterAsync("09121111111", "pass1234");
        app.Boot();
        AppSession.SignIn("09121111111", "pass1234");
        AppSession.Expect("HomePage");
        // Quitting and booting again checks that the token saved by the sign-in opens the shell
        // without a new login.
        Phone.Quit();

        app.Boot();
        AppSession.Expect("HomePage");
        Phone.Quit();

        // The server is gone: the shell opens offline from the last-known profile, with the no-internet popup.
        Environment.SetEnvironmentVariable("MOBAPP_API_BASE_URL", "http://127.0.0.1:9/");
        // Booting with the same DeviceDir keeps the saved token and the last-known profile while
        // the base URL is changed.
        Phone.Boot(app.DeviceDir, typeof(MainApplication).Assembly);
        AppSession.Expect("Popup WifiCheck");
        Phone.Tap("تلاش مجدد");
        AppSession.Expect("HomePage");
        Phone.Quit();

        // A server that does not know the token (new data file) refuses it: back to the login page.
        await using var other = await AppSession.StartAsync();
        // The device folder is still the first session's, so the app starts with a token that the
        // new server never issued.
        Phone.Boot(app.DeviceDir, typeof(MainApplication).Assembly);
        // The update offer has to be put off before the login page can be checked.
        PutOffUpdate();
        AppSession.Expect("Page LoginPage");
        Assert.Empty(Phone.Crashes);
    }

    [Fact]
    public async Task UpdatePopupDownloadsAndInstallsAfterUnknownSourcesAreAllowed()
    {
        await using var app = await AppSession.StartAsync();
        // With unknown sources disallowed, tapping update leads to the guide popup instead of
        // installing.
        DeviceState.UnknownSourcesAllowed = false;
        try
        {
            Phone.Boot(app.DeviceDir, typeof(MainApplication).Assembly);
            AppSession.Expect("#UpdateButton");
            Phone.Tap("UpdateButton");
            AppSession.Expect("Popup UnknownSourcesGuidePopup");
            Phone.Tap("باز کردن تنظیمات");
            // Opening settings must start the system intent for managing unknown app sources.
            Assert.Contains(DeviceState.StartedIntents, i => i.Action == Android.Provider.Settings.ActionManageUnknownAppSources);
            DeviceState.UnknownSourcesAllowed = true;
            Phone.Back();
            // Waits up to 15000 ms for the login page with no popup left, and puts the screen text
            // in the failure message.
            Assert.True(Phone.WaitFor("Page LoginPage", 15000) && !Phone.Screen().Contains("Popup"), Phone.Screen());
            Assert.NotNull(DeviceState.InstalledPackagePath);
            Assert.True(File.Exists(DeviceState.InstalledPackagePath));
        }
        finally
        {
            DeviceState.UnknownSourcesAllowed = false;
        }
    }

    [Fact]
    public async Task UpdateDownloadIsRefusedWhenTheHashDiffers()
    {
        await using var app = await AppSession.StartAsync();
        app.Boot();
        using var http = new HttpClient();
        var update = await http.GetFromJsonAsync<AppUpdateCheckResponse>(app.Server.BaseUrl + "/api/AppUpdate/check?versionName=1.0");
        var downloads = App.Services.GetRequiredService<AppUpdateDownloadService>();

        // A hash of 64 zeros has the length of a SHA-256 hex digest but does not match the file,
        // so the download fails and leaves no file behind.
        var wrong = await downloads.DownloadAndVerifyAsync(update!.ApkUrl, new string('0', 64), null);
        Assert.False(wrong.Success);
        // When ApkPath is null the test checks an empty path instead, which File.Exists reports as
        // absent.
        Assert.False(File.Exists(wrong.ApkPath ?? ""));

        // The upper-cased hash must still be accepted, so the hex comparison does not depend on
        // case.
        var right = await downloads.DownloadAndVerifyAsync(update.ApkUrl, update.ApkSha256.ToUpperInvariant(), null);
        Assert.True(right.Success, right.ErrorMessage);
        Assert.True(File.Exists(right.ApkPath));
    }

    [Fact]
    public async Task GoingOfflineShowsNoInternetPopupAndOfflineBanner()
    {
        await using var app = await AppSession.StartAsync();
        await app.RegisterAsync("09122222222", "pass1234");
        app.Boot();
        AppSession.SignIn("09122222222", "pass1234");
        AppSession.Expect("HomePage");

        // Going offline while signed in brings up the no-internet popup, and retrying while still
        // offline shows the offline banner text.
        Phone.SetOnline(false);
        AppSession.Expect("Popup WifiCheck");
        Phone.Tap("تلاش مجدد");
        AppSession.Expect("حالت آفلاین");

        Phone.SetOnline(true);
        // Once back online, home must come back with the no-internet popup gone.
        Assert.True(Phone.WaitFor("Page HomePage") && !Phone.Screen().Contains("Popup WifiCheck"), Phone.Screen());
        Assert.Empty(Phone.Crashes);
    }

    /// <summary>The server offers an update at every start; the user puts it off.</summary>
    private static void PutOffUpdate()
    {
        AppSession.Expect("#LaterButton");
        Phone.Tap("LaterButton");
    }

    [Fact]
    public async Task ApiErrorShowsItsAlert()
    {
        await using var app = await AppSession.StartAsync();
        // Pointing the base URL at a path that does not exist on the server makes API calls fail
        // with not-found errors.
        Environment.SetEnvironmentVariable("MOBAPP_API_BASE_URL", app.Server.BaseUrl + "/missing/");
        Phone.Boot(app.DeviceDir, typeof(MainApplication).Assembly);
        AppSession.Expect("Page LoginPage");
        Phone.Wait(3000);
        AppSession.SignIn("09121111111", "pass1234");
        // Two alerts appear in turn, and the second shows the not-found message text before the
        // login page returns.
        AppSession.Expect("Popup CustomAlertPopup");
        Phone.Tap("باشه");
        AppSession.Expect("سرویس مورد نظر پیدا نشد.");
        Phone.Tap("باشه");
        AppSession.Expect("Page LoginPage");
    }

    [Fact]
    public async Task ALargePngCoverIsDecodedDownsampled()
    {
        await using var app = await AppSession.StartAsync();
        app.Boot();
        var path = Path.Combine(app.DeviceDir, "cache", "product_99_cover.png");
        // Writes a 2000 by 1500 PNG into the device cache for the image cache service to read
        // back.
        using (var cover = new SkiaSharp.SKBitmap(2000, 1500))
        using (var png = cover.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
            await File.WriteAllBytesAsync(path, png.ToArray());

        var source = await new ProductImageCacheService().GetImageSourceAsync(path, 160);
        var bitmap = Assert.IsType<SkiaSharp.Views.Maui.Controls.SKBitmapImageSource>(source).Bitmap!;
        // 500 by 375 keeps the 4:3 ratio of the source, a quarter of each side.
        Assert.Equal((500, 375), (bitmap.Width, bitmap.Height));   // 160 dip at 2.5 px per dip
    }

    [Fact]
    public async Task NewsPublishedMeanwhileShowWhenHomeAppearsAgain()
    {
        await using var app = await AppSession.StartAsync();
        await app.SignedInAsync("09121111111");
        AppSession.Expect("افتتاح شعبه مشهد");
        // The news is published while home is already showing, so it can only appear once home is
        // shown again.
        app.Server.PublishNews("ساعات کاری تابستان", "شعبه‌ها از ساعت ۸ تا ۱۴ باز هستند.");
        // Switching to the profile tab and back makes home appear again.
        Phone.Tap("پروفایل");
        Phone.Tap("خانه");
        // Expect returns the screen text, which is then checked to still hold the older news item.
        var home = AppSession.Expect("ساعات کاری تابستان");
        Assert.Contains("افتتاح شعبه مشهد", home);
        MobApp.Utilities.JwtAccess.Invalidate(); // the app's in-memory token ends with its process
    }
}
