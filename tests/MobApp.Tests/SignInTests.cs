/*
 * Drives the app's sign-in and sign-up screens on a simulated phone against a test server that
 * AppSession starts for each test. Each test starts a session, registers an account on the server
 * where it needs one, boots the app, then types and taps on controls found by name or visible text
 * and asserts on what the screen shows. RequestCodeAsync holds the shared steps that reach the
 * one-time code entry. Static DeviceState flags changed by a test are reset in a finally block so
 * later tests start from the defaults.
 */
using Android.App;
using Phone = DeviceHost.Phone;

namespace MobApp.Tests;

public class SignInTests
{
    /// <summary>
    /// Phone number of the account that most tests register, then sign in with or reuse.
    /// </summary>
    private const string User = "09123333333";

    [Fact]
    public async Task PasswordSignInRefusesBadPhoneAndWrongPasswordThenOpensShell()
    {
        await using var app = await AppSession.StartAsync();
        await app.RegisterAsync(User, "pass1234");
        app.Boot();

        // A seven-digit number is rejected on the page itself, with no account behind it.
        AppSession.SignIn("0912333", "pass1234");
        AppSession.Expect("شماره صحیح نیست");
        // After the rejection, the phone entry still holds the short number that was typed.
        AppSession.Expect("#PhoneNumberEntry \"0912333\"");

        Phone.Type("PhoneNumberEntry", User);
        Phone.Type("PasswordEntry", "wrong-pass");
        Phone.Tap("ورود");
        // A wrong password opens a popup that offers one-time code sign-in, and the test follows
        // that offer and comes back.
        AppSession.Expect("Popup InvalidLoginPopup");
        Phone.Tap("btnLoginWithOtp");
        AppSession.Expect("Page OtpPage");
        Phone.Back();

        AppSession.SignIn(User, "pass1234");
        AppSession.Expect("Page HomePage");
    }

    [Fact]
    public async Task OneTimeCodeSignInRefusesWrongCodeAndTakesTheSmsOnTheDevice()
    {
        await using var app = await AppSession.StartAsync();
        await RequestCodeAsync(app);
        // Waits for the countdown label, which shows once the code has been requested, before the
        // test reads the code from the server.
        Assert.True(Phone.WaitFor("#TimerLabel"));

        var code = app.LastCode(User);
        // Types a code that surely differs from the real one: if the server sent 1111, it types
        // 2222, otherwise 1111.
        Phone.Type("HiddenOtpEntry", code == "1111" ? "2222" : "1111");
        Assert.False(Phone.WaitFor("Page HomePage", 3000));

        // Hands the last sent SMS text to the device, and the app fills in the code from it.
        Phone.DeliverSms(app.Server.SentSms.Last().Text);
        AppSession.Expect("Page HomePage");
    }

    [Fact]
    public async Task OneTimeCodeStartingWithZeroSignsIn()
    {
        await using var app = await AppSession.StartAsync();
        await RequestCodeAsync(app);

        // Replaces the first stored code with one that has a leading zero, to check that the zero
        // is kept all the way to sign-in.
        await app.EditServerDataAsync(data => data["Codes"]![0]!["Code"] = "0123");
        Phone.Type("HiddenOtpEntry", "0123");
        AppSession.Expect("Page HomePage");
    }

    /// <summary>An account, and the OTP page asking for its sign-in code.</summary>
    private static async Task RequestCodeAsync(AppSession app)
    {
        await app.RegisterAsync(User, "pass1234");
        app.Boot();
        Phone.Tap("lblOtp");
        AppSession.Expect("Page OtpPage");
        Phone.Type("PhoneNumberEntry", User);
        Phone.Tap("btnFirstStep");
        Phone.Tap("btnConfirm");
        AppSession.Expect("#HiddenOtpEntry");
    }

    [Fact]
    public async Task RegisterWithLegionMembershipFlagsTakenPhoneAndSignsUpWithTheBuiltMemberCode()
    {
        await using var app = await AppSession.StartAsync();
        await app.RegisterAsync(User, "pass1234");
        app.Boot();
        Phone.Tap("lblRegister");
        Phone.Type("NameEntry", "علی رضایی");
        Phone.Tap("BtnFirstStep");
        Phone.Tap("btnWithCongress");
        Phone.Tap("btnMen");
        Phone.Tap("btnTraveler");
        Phone.Tap("btnSelectBranch");
        AppSession.Expect("Popup SelectBranch");
        Phone.Tap("شعبه شیراز");
        Phone.Tap("btnSelectLegion");
        AppSession.Expect("Popup SelectLegionPopup");
        Phone.Tap("5");
        Phone.Tap("btnSecondNext");

        Phone.Type("PhoneNumberEntry", User);
        Phone.Type("PasswordEntry", "pass5678");
        AppSession.Expect("#btnSignup \"مرحله بعد\" [disabled]");
        Phone.Type("PhoneNumberEntry", "09124444444");
        // The trailing newline makes the match end right after the label, so it only passes once
        // no disabled marker follows the button.
        AppSession.Expect("#btnSignup \"مرحله بعد\"\n");
        Phone.Tap("btnSignup");
        Phone.Tap("بله");
        AppSession.Expect("#HiddenOtpEntry");
        Assert.True(Phone.WaitFor("#TimerLabel"));
        Phone.Type("HiddenOtpEntry", app.LastCode("09124444444"));
        AppSession.Expect("Page HomePage");

        // Signs in through the API as a separate check, then asserts on the member code the
        // account was given.
        var account = await app.LoginAsync("09124444444", "pass5678");
        Assert.Equal("103/105", account.userMemberCode);
    }

    [Fact]
    public async Task VpnOnTheDeviceShowsTheWarning()
    {
        await using var app = await AppSession.StartAsync();
        // The VPN flag is static device state, so it is cleared in finally even when the
        // expectation fails.
        DeviceState.VpnActive = true;
        try
        {
            app.Boot();
            AppSession.Expect("Popup CustomAlertPopup");
        }
        finally
        {
            DeviceState.VpnActive = false;
        }
    }
}
