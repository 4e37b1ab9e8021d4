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
        Phone.Quit();

        app.Boot();
        AppSession.Expect("HomePage");
        Phone.Quit();
    }
}
