/*
 * Covers the profile tab and the screens reached from it: member code and legion subtitle, credit
 * top-up, legion code editing, password change, logout, purchase history, branches and system-bar
 * insets. Most tests start with OpenProfileAsync, which registers User, optionally funds the
 * account, boots the app, signs in and opens the profile tab. The history tests seed top-ups on
 * the server before booting. Offline runs steps between dropping and restoring the connection, and
 * Seen starts watching for a short-lived notice before the tap that raises it. Some tests hook
 * TransactionsPageRequested and hold the server's answers with events, forcing races between the
 * background page loader, scrolls and pulls.
 */
using System.Net;
using System.Net.Http.Json;
using Android.App;
using Shared.Payments;
using MobApp.Utilities;
using Phone = DeviceHost.Phone;

namespace MobApp.Tests;

public class ProfileTests
{
    /// <summary>
    /// The account that each test in this class registers and signs in with.
    /// </summary>
    const string User = "09121111111";

    /// <summary>Registers, boots, signs in and opens the profile tab.</summary>
    static async Task<AppSession> OpenProfileAsync(string memberCode = "A/60", long credit = 0)
    {
        var app = await AppSession.StartAsync();
        var auth = await app.RegisterAsync(User, "pass1234", memberCode);
        // The top-up is made before Boot, so the balance is already there when the profile first
        // loads.
        if (credit > 0) await app.TopUpAsync(auth.Token!, credit);
        app.Boot();
        AppSession.SignIn(User, "pass1234");
        AppSession.Expect("HomePage");
        Phone.Tap("پروفایل");
        // VersionLabel marks the profile page as loaded.
        AppSession.Expect("#VersionLabel");
        return app;
    }

    /// <summary>An account with 21 wallet top-ups, signed in with its history open on the first page.</summary>
    static async Task OpenHistoryOfTopUpsAsync(AppSession app)
    {
        var auth = await app.RegisterAsync(User, "pass1234");
        // Top-ups of 100,000 × i for i = 1 to 21, that is 100,000 up to 2,100,000. The first page
        // shows 2,100,000, while 100,000 is reached only by scrolling.
        for (var i = 1; i <= 21; i++) await app.TopUpAsync(auth.Token!, 100000 * i);
        app.Boot();
        AppSession.SignIn(User, "pass1234");
        AppSession.Expect("HomePage");
        Phone.Tap("پروفایل");
        Phone.Tap("تاریخچه خرید و تراکنش‌ها");
        AppSession.Expect("\"2,100,000 ریال\"");
    }

    /// <summary>The phone goes offline (the app's no-internet popup comes up) and back online after the steps.</summary>
    static void Offline(Action steps)
    {
        Phone.SetOnline(false);
        // finally restores the connection even when the steps fail, and the short wait lets the
        // app notice it is back online.
        try
        {
            AppSession.Expect("Popup WifiCheck");
            steps();
        }
        finally
        {
            Phone.SetOnline(true);
            Phone.Wait(500);
        }
    }

    /// <summary>Watches for a notice that shows for a moment only (the tap that starts it returns once the app is idle again).</summary>
    static Task<bool> Seen(string text) => Task.Run(() => Phone.WaitFor(text, 20000));

    /// <summary>
    /// Confirms the logout prompt with its yes button and waits for the login page.
    /// </summary>
    static void Logout()
    {
        Phone.Tap("خروج از حساب");
        AppSession.Expect("Popup CustomAlertPopup");
        Phone.Tap("بله");
        AppSession.Expect("Page LoginPage");
    }

    [Fact]
    public async Task ProfileShowsNameMemberCodeLegionSubtitleBalanceAndVersion()
    {
        // Member code 102/305 with a 250,000 credit yields the legion 5 subtitle for the branch
        // coded 102.
        await using var app = await OpenProfileAsync("102/305", 250000);
        var screen = AppSession.Expect("مسافر لژیون 5 - نمایندگی شعبه اصفهان");
        Assert.Contains("کاربر آزمون", screen);
        Assert.Contains("کد عضویت: 102/305", screen);
        Assert.Contains("اعتبار: 250,000 ریال", screen);
        Assert.Contains("نسخه اپلیکشن : 1.0", screen);

        // The next start, offline: the branch names come from the disk cache.
        Phone.Quit();
        app.Boot();
        AppSession.Expect("HomePage");
        Offline(() =>
        {
            Phone.Tap("تلاش مجدد");
            Phone.Tap("پروفایل");
            AppSession.Expect("مسافر لژیون 5 - نمایندگی شعبه اصفهان");
        });
    }

    [Fact]
    public void TopUpBoundsAndLegionSubtitleRules()
    {
        // Both bounds are inclusive: 100,000 and 5,000,000 pass, while one below and one above
        // fail.
        Assert.Equal([false, true, true, false], new long[] { 99_999, 100_000, 5_000_000, 5_000_001 }.Select(CreditAmountLimits.IsValid));

        // The branch code is written in Persian digits and must still match the 102 in the member
        // code.
        List<Shared.Branches.BranchList> branches = [new() { branchCode = "۱۰۲", branchName = "شعبه اصفهان" }];
        Assert.Equal("مسافر لژیون 5 - نمایندگی شعبه اصفهان", LegionSubtitleHelper.Build("102/105", branches));
        Assert.Equal("همسفر لژیون 32 - نمایندگی شعبه اصفهان", LegionSubtitleHelper.Build("102/232", branches));
        // Branch 103 is not in the list, so the subtitle falls back to the bare number.
        Assert.Equal("مسافر لژیون 0 - نمایندگی 103", LegionSubtitleHelper.Build("103/300", branches));
        // With no list, the explicit branch name and code are used instead.
        Assert.Equal("همسفر لژیون 7 - نمایندگی شعبه نو", LegionSubtitleHelper.Build("104/407", null, "شعبه نو", 104));
        // A letter code, out-of-range legions, a negative number, an empty code and a code with no
        // slash all give an empty subtitle.
        Assert.All(new[] { "A/60", "102/133", "102/507", "102/-105", "", "102" }, code => Assert.Equal("", LegionSubtitleHelper.Build(code, branches)));
    }

    [Fact]
    public async Task TopUpRefusesAmountsOutOfRangeAndShowsTheGatewayFailure()
    {
        await using var app = await OpenProfileAsync();
        Phone.Tap("BtnIncreaseCredit");
        AppSession.Expect("#PriceEntry");
        foreach (var amount in new[] { "99999", "5000001" })
        {
            // Type returns the screen. For both out-of-range amounts, every gateway and the pay
            // button stay disabled.
            var screen = Phone.Type("PriceEntry", amount);
            Assert.Contains("Border #BrdMellat [tap] [disabled]", screen);
            Assert.Contains("Border #BrdSaman [tap] [disabled]", screen);
            Assert.Contains("Button #BtnPay \"پرداخت\" [disabled]", screen);
        }
        Phone.Type("PriceEntry", "150000");
        Phone.Wait(600);
        Phone.Tap("درگاه ملت");
        Phone.Wait(600);
        // Nothing marks the order paid, so the top-up fails and the balance stays at 0.
        var failure = Seen("افزایش اعتبار ناموفق بود.");
        Phone.Tap("BtnPay");
        Assert.True(await failure, Phone.Screen());
        Assert.Contains("اعتبار: 0 ریال", Phone.Screen());
    }

    [Fact]
    public async Task PaidTopUpThroughSamanRaisesTheBalance()
    {
        await using var app = await OpenProfileAsync();
        app.Server.OrderInitiated += id => app.Server.MarkOrderPaid(id);
        Phone.Tap("BtnIncreaseCredit");
        AppSession.Expect("#PriceEntry");
        // The preset fills in 500,000, which then shows up as the new balance.
        Phone.Tap("Btn500k");
        Phone.Wait(600);
        Phone.Tap("درگاه سامان");
        Phone.Wait(600);
        var success = Seen("افزایش اعتبار با موفقیت انجام شد.");
        Phone.Tap("BtnPay");
        Assert.True(await success, Phone.Screen());
        AppSession.Expect("اعتبار: 500,000 ریال");
    }

    [Fact]
    public async Task LegionCodeIsEditedThroughBranchAndLegionPopupsAndRefusedOffline()
    {
        await using var app = await OpenProfileAsync();
        Phone.Tap("ویرایش کد لژیون");
        AppSession.Expect("#BtnHasLegion");
        Phone.Tap("BtnHasLegion");
        Phone.Tap("BtnLegionFemale");
        Phone.Tap("BtnLegionHamSafar");
        Phone.Tap("BtnSelectBranchLegion");
        AppSession.Expect("Popup SelectBranch");
        Phone.Tap("شعبه شیراز");
        AppSession.Expect("#BtnSelectLegionNum");
        Phone.Tap("BtnSelectLegionNum");
        AppSession.Expect("Popup SelectLegionPopup");
        // The chosen branch (103) and legion 12 combine into the member code 103/212.
        Phone.Tap("12");
        AppSession.Expect("\"103/212\"");

        Offline(() =>
        {
            Phone.Tap("تلاش مجدد");
            // Saving offline shows the no-connection message and leaves the stored code at A/60.
            Phone.Tap("BtnSaveLegionCode");
            AppSession.Expect("اتصال اینترنت برقرار نیست.");
            Assert.Contains("کد عضویت: A/60", Phone.Screen());
        });
        Phone.Tap("BtnSaveLegionCode");
        AppSession.Expect("همسفر لژیون 12 - نمایندگی شعبه شیراز");
        Assert.Contains("کد عضویت: 103/212", Phone.Screen());
    }

    [Fact]
    public async Task PasswordRulesAreCheckedAndTheNewPasswordSignsIn()
    {
        await using var app = await OpenProfileAsync();
        Phone.Tap("تغییر رمز عبور");
        Phone.Type("NewPasswordEntry", "12");
        // A two-character password is below the four-character minimum.
        Assert.Contains("رمز عبور باید حداقل ۴ کاراکتر باشد", Phone.Screen());
        Phone.Type("NewPasswordEntry", "newpass9");
        Phone.Type("ConfirmPasswordEntry", "newpass8");
        var screen = Phone.Screen();
        Assert.Contains("رمز عبور و تکرار آن یکسان نیستند", screen);
        // Mismatched entries also keep the save button disabled.
        Assert.Contains("\"ذخیره رمز عبور\" [disabled]", screen);
        Phone.Type("ConfirmPasswordEntry", "newpass9");
        Phone.Tap("BtnSavePassword");
        AppSession.Expect("#ProfileMenu");

        // Signing in again with the new password shows it was stored on the server.
        Logout();
        AppSession.SignIn(User, "newpass9");
        AppSession.Expect("HomePage");
    }

    [Fact]
    public async Task LogoutAsksFirstThenClearsTheSession()
    {
        await using var app = await OpenProfileAsync();
        Phone.Tap("خروج از حساب");
        AppSession.Expect("Popup CustomAlertPopup");
        // Answering no keeps the user on the profile page.
        Phone.Tap("خیر");
        AppSession.Expect("Page ProfilePage");

        Logout();
        // After a restart the app opens the login page, so the session was not restored.
        Phone.Quit();
        app.Boot();
        AppSession.Expect("Page LoginPage");
    }

    [Fact]
    public async Task PurchaseHistoryShowsSummaryFiltersPagesAndOfflineEmptyState()
    {
        await using var app = await AppSession.StartAsync();
        var auth = await app.RegisterAsync(User, "pass1234");
        // Eleven paid top-ups of 100,000 to 1,100,000, summing to 6,600,000, plus one unpaid
        // top-up that is listed but not added to that total.
        for (var i = 1; i <= 11; i++) await app.TopUpAsync(auth.Token!, 100000 * i);
        await UnpaidTopUpAsync(app, auth.Token!, 4321000);
        app.Boot();
        AppSession.SignIn(User, "pass1234");
        AppSession.Expect("HomePage");
        Phone.Tap("پروفایل");
        Phone.Tap("تاریخچه خرید و تراکنش‌ها");
        var screen = AppSession.Expect("6,600,000 ریال");
        Assert.Contains("Label \"1\"", screen);
        Assert.Contains("4,321,000 ریال", screen);
        // The oldest top-up is not on the first page.
        Assert.DoesNotContain("\"100,000 ریال\"", screen);

        Phone.Wait(1000); // the remaining pages come in the background while the user reads the first
        Phone.Tap("نمایش بیشتر");
        AppSession.Expect("\"100,000 ریال\"");
        Phone.Tap("ناموفق");
        // The failed filter lists only the unpaid top-up.
        screen = AppSession.Expect("\"ناموفق\"");
        Assert.Contains("4,321,000 ریال", screen);
        Assert.DoesNotContain("1,100,000 ریال", screen);
        Phone.Tap("خرید");
        AppSession.Expect("نتیجه\u200Cای برای این فیلتر یافت نشد");
        Phone.Tap("همه");
        Assert.DoesNotContain("\"100,000 ریال\"", AppSession.Expect("1,100,000 ریال")); // a new filter starts from one page
        await app.TopUpAsync(auth.Token!, 1_234_000);   // made on the server while the page is open: a pull brings it
        Phone.Pull("1,100,000 ریال");
        // The total grows to 6,600,000 + 1,234,000 = 7,834,000.
        Assert.Contains("7,834,000 ریال", AppSession.Expect("1,234,000 ریال"));

        Phone.Tap("بازگشت");
        AppSession.Expect("#ProfileMenu");
        Offline(() =>
        {
            Phone.Tap("تلاش مجدد");
            // Opening the history while offline shows the no-connection message instead of a list.
            Phone.Tap("تاریخچه خرید و تراکنش‌ها");
            AppSession.Expect("اتصال اینترنت برقرار نیست.");
        });
    }

    /// <summary>A gateway top-up left unpaid: the gateway page ends it as failed.</summary>
    static async Task UnpaidTopUpAsync(AppSession app, string token, long amount)
    {
        // Redirects are not followed, so the gateway page's own response status can be checked.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(app.Server.BaseUrl + "/") };
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        // PaymentType "credit" makes this order a top-up rather than a purchase.
        var response = await http.PostAsJsonAsync("api/mellat/initiate", new MellatInitiateRequest { Amount = amount, PaymentType = "credit" });
        var order = await response.Content.ReadFromJsonAsync<MellatInitiateResponse>();
        Assert.Equal(HttpStatusCode.Redirect, (await http.GetAsync($"gateway/mellat/pay/{order!.SaleOrderId}")).StatusCode);
    }

    [Fact]
    public async Task BranchesTabListsBranchesAndOpensDialerAndMap()
    {
        await using var app = await OpenProfileAsync();
        Phone.Tap("نمایندگی‌ها");
        AppSession.Expect("شعبه مشهد");
        Phone.Tap("شعبه شیراز");
        AppSession.Expect("07136345678");
        Phone.Tap("تماس");
        Phone.Tap("مسیریابی");
        // The dialer gets a tel URI and the map gets a geo URI with the branch's coordinates and
        // name.
        Assert.Equal(["tel:07136345678", "geo:29.5918,52.5837?q=شعبه شیراز"], Phone.Opened.TakeLast(2));
    }

    [Fact]
    public async Task SafeAreaAndSystemBarsFollowWhatTheDeviceReports()
    {
        await using var app = await AppSession.StartAsync();
        try
        {
            // The fake device's bar heights in dp must come back unchanged as the top and bottom
            // insets.
            DeviceState.StatusBarHeightDp = 30;
            DeviceState.NavigationBarHeightDp = 40;
            app.Boot();
            Assert.Equal((30d, 40d), (SafeAreaInsetsHelper.GetTopInset(), SafeAreaInsetsHelper.GetBottomInset()));
            var window = DeviceState.TopActivity!.Window!;
            Assert.True(window.LightStatusBars && window.LightNavigationBars);
            Phone.Quit();

            // An older OPPO (ColorOS 11): the Shell already shifts the content, the navigation bar is dark with light icons.
            DeviceState.Manufacturer = DeviceState.Brand = "OPPO";
            DeviceState.SdkInt = Android.OS.BuildVersionCodes.R;
            app.Boot();
            Assert.Equal((0d, 0d), (SafeAreaInsetsHelper.GetTopInset(), SafeAreaInsetsHelper.GetBottomInset()));
            window = DeviceState.TopActivity!.Window!;
            Assert.True(window.LightStatusBars);
            Assert.False(window.LightNavigationBars);
            // The dark navigation bar is drawn at alpha 179.
            Assert.Equal(Android.Graphics.Color.Argb(179, 32, 32, 32), window.NavigationBarColor);
        }
        finally
        {
            (DeviceState.StatusBarHeightDp, DeviceState.NavigationBarHeightDp) = (24, 48);
            (DeviceState.Manufacturer, DeviceState.Brand, DeviceState.SdkInt) = ("generic", "generic", Android.OS.BuildVersionCodes.UpsideDownCake);
        }
    }

    [Fact]
    public async Task BranchDetailSheetSlidesIntoItsPlace()
    {
        await using var app = await OpenProfileAsync();
        Phone.Tap("نمایندگی‌ها");
        AppSession.Expect("شعبه شیراز");
        Phone.Tap("شعبه شیراز");
        AppSession.Expect("07136345678");
        // The last popup shown is the branch sheet; a TranslationY of 0 (to three decimals) means
        // its slide has finished.
        var popup = CommunityToolkit.Maui.Views.PopupStack.Shown[^1];
        Assert.Equal(0, popup.FindByName<Microsoft.Maui.Controls.Border>("SheetContent").TranslationY, 3);
        Phone.Back();
        AppSession.Expect("Page BranchesPage");
    }

    [Fact]
    public async Task ScrollingToTheEndWhileTheRemainingPagesLoadLeavesNoPageOut()
    {
        await using var app = await AppSession.StartAsync();
        using var pageTwoAsked = new ManualResetEventSlim();
        using var pageTwoAnswered = new ManualResetEventSlim();
        app.Server.TransactionsPageRequested += page =>
        {
            // The first ask for page 2 (the background loop's) is held until the user has tapped.
            if (page == 2 && !pageTwoAsked.IsSet) { pageTwoAsked.Set(); pageTwoAnswered.Wait(10000); }
        };
        await OpenHistoryOfTopUpsAsync(app);
        // Scrolls while the background loop's page 2 is still held, so the scroll's own load
        // overlaps it.
        Assert.True(pageTwoAsked.Wait(10000));
        Phone.Scroll("2,100,000 ریال");
        pageTwoAnswered.Set();
        Phone.Wait(1000);
        Phone.Scroll("2,100,000 ریال");
        Phone.Scroll("2,100,000 ریال");
        // The oldest top-up appearing shows that every page was loaded despite the overlap.
        AppSession.Expect("\"100,000 ریال\"");
    }

    [Fact]
    public async Task NoticeRaisedAgainWhileTheLastFadesOutStaysShown()
    {
        await using var app = await OpenProfileAsync();
        Phone.Tap("تغییر رمز عبور");
        Phone.Type("NewPasswordEntry", "رمز");
        AppSession.Expect("فقط عدد و حروف انگلیسی مجاز است.");
        // Looks up the notice view on the current page to watch its opacity directly.
        var notice = Microsoft.Maui.Controls.Shell.Current.CurrentPage.FindByName<Microsoft.Maui.Controls.View>("TopSnackbar");
        Assert.True(SpinWait.SpinUntil(() => notice.Opacity < 0.9, 10000)); // fading out
        Phone.Type("ConfirmPasswordEntry", "رمز");
        // The shorter timeout requires the repeated notice to appear while the fade of the last
        // one is still under way.
        AppSession.Expect("فقط عدد و حروف انگلیسی مجاز است.", 1000);
    }

    [Fact]
    public async Task PullWhileAPageIsLoadingLeavesThatPageOut()
    {
        await using var app = await AppSession.StartAsync();
        // Held asks (page, nth ask for it): the background loop's page 2, the scroll's page 3, the pull's page 1.
        var held = new Dictionary<(int, int), ManualResetEventSlim> { [(2, 1)] = new(), [(3, 1)] = new(), [(1, 2)] = new() };
        var asks = new Dictionary<int, int>();
        using var asked = new SemaphoreSlim(0);
        app.Server.TransactionsPageRequested += page =>
        {
            int n;
            // Requests can run concurrently, so the per-page count is updated under a lock; n is
            // this request's ordinal for its page.
            lock (asks) n = asks[page] = asks.GetValueOrDefault(page) + 1;
            // Signals the test that a held request has arrived, then blocks until its gate is set.
            if (held.TryGetValue((page, n), out var gate)) { asked.Release(); gate.Wait(10000); }
        };
        await OpenHistoryOfTopUpsAsync(app);
        // The first held request is the background loop's page 2.
        Assert.True(asked.Wait(10000));
        Offline(() =>
        {
            held[(2, 1)].Set(); // page 2 comes in offline, and the background loop stops
            Phone.Wait(500);
            Phone.Tap("تلاش مجدد");
        });
        // Two scrolls ask for page 3, which is held.
        Phone.Scroll("2,100,000 ریال");
        Phone.Scroll("2,100,000 ریال");
        Assert.True(asked.Wait(10000));
        // The pull's request for page 1, its second for that page, is held as well.
        Phone.Pull("2,100,000 ریال");
        Assert.True(asked.Wait(10000));
        held[(3, 1)].Set(); // the scroll's page comes back while the pull waits for its first page
        Phone.Wait(500);
        held[(1, 2)].Set();
        Phone.Wait(1000);
        Phone.Scroll("2,100,000 ریال");
        // The last scroll must load what the pull cleared, so 1,100,000 appears only if no page
        // was left out.
        AppSession.Expect("\"1,100,000 ریال\"");
    }
}
