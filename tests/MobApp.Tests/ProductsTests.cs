/*
 * Exercises the product catalogue and purchase flows end to end. Each test starts its own
 * AppSession, signs in through SignedInAsync, then drives the app with DeviceHost.Phone and reads
 * the text dump that Phone.Screen returns. SignedInAsync can also take a credit amount and an
 * owned product id. The server hooks OrderInitiated and MarkOrderPaid decide whether a bank order
 * counts as paid. The helpers at the end wrap the two ways of waiting: Until polls the screen for
 * a condition, and SeeAsync starts watching before an action, because the action returns only once
 * the app is idle and a short notice may be gone by then.
 */
using System.Net.Http.Json;
using Phone = DeviceHost.Phone;

namespace MobApp.Tests;

public class ProductsTests
{
    [Fact]
    public async Task HomeFeedShowsLatestRecentAndNewsAndLeadsToCatalogue()
    {
        await using var app = await AppSession.StartAsync();
        await app.SignedInAsync("09121230001");
        // Expect returns the screen dump once the text appears, so the asserts below all read the
        // same snapshot of the home feed.
        var home = AppSession.Expect("جدیدترین عنوان");
        Assert.Contains("Label \"نور امید\"", home);
        foreach (var recent in new[] { "بازگشت به خود", "همسفر", "صدای سکوت" })
            Assert.Contains(recent, home);
        // The recent strip is bounded: three names must be there and this one must not.
        Assert.DoesNotContain("راه رهایی", home);
        Assert.Contains("افتتاح شعبه مشهد", home);

        // Phone.Opened records the URIs handed to the system, so opening the news item is checked
        // by the path suffix alone.
        Phone.Tap("NewsItem#2");
        Assert.Contains(Phone.Opened, u => u.EndsWith("/news/2"));

        Phone.Tap("MoreButton");
        AppSession.Expect("سفر به درون");

        // From the purchased tab, an unbought product on the home page brings back the newest tab.
        Phone.Tap("SortPurchasedTab");
        // Waiting until the unbought product has left the list proves the purchased tab is active,
        // so the later Expect passes only if tapping the home card switched back to the newest
        // tab.
        Until(s => !s.Contains("سفر به درون"));
        Phone.Tap("خانه");
        Phone.Tap("LatestProductView");
        AppSession.Expect("سفر به درون");
    }

    [Fact]
    public async Task CatalogueTabsSearchViewModeAndOffline()
    {
        await using var app = await AppSession.StartAsync();
        // Credit 200,000 and product 5 already owned, which is why product 5's card is the one
        // left in the purchased tab.
        await app.SignedInAsync("09121230005", 200_000, 5);
        OpenCatalogue();

        Phone.Type("SearchEntry", "سکوت");
        // The filter applies asynchronously, so the test waits until the non-matching card has
        // gone as well as for the match to appear.
        Until(s => !s.Contains("نور امید") && s.Contains("صدای سکوت"));
        Phone.Tap("ClearIcon");
        AppSession.Expect("نور امید");

        Phone.Tap("SortPurchasedTab");
        var purchased = Until(s => !s.Contains("نور امید") && s.Contains("صدای سکوت"));
        Assert.Contains("#PurchasedBadge \"خریداری شده\"", purchased);
        // Counting the lines that carry #ProductName proves exactly one card is bound.
        Assert.Single(purchased.Split('\n'), l => l.Contains("#ProductName"));
        Phone.Tap("SortDownloadedTab");
        // No product has been downloaded, so the downloaded tab binds no card at all.
        Assert.DoesNotContain("#ProductName", Until(s => !s.Contains("#ProductName")));

        Phone.Tap("SortNewestTab");
        // The list and grid layouts end with different spacers, so the toggle is checked by which
        // spacer is present.
        AppSession.Expect("#NewestListScrollEndSpacer");
        Phone.Tap("ViewModeToggle");
        AppSession.Expect("#NewestGridScrollEndSpacer");

        // Retrying while still offline switches to offline mode, which still lists the cached
        // catalogue together with the purchased badge.
        Phone.SetOnline(false);
        AppSession.Expect("Popup WifiCheck");
        Phone.Tap("تلاش مجدد");
        var offline = AppSession.Expect("حالت آفلاین");
        Assert.Contains("نور امید", offline);
        Assert.Contains("#PurchasedBadge", offline);
    }

    [Fact]
    public async Task WalletBuysWhenCreditSufficesAndServerRefusesWithItsBalance()
    {
        await using var app = await AppSession.StartAsync();
        // The token is kept so that the test can spend credit on the server behind the app's back.
        var token = await app.SignedInAsync("09121230002", 300_000);
        OpenCatalogue();

        OpenProduct("صدای سکوت");
        AppSession.Expect("موجودی اعتبار شما: 300,000 ریال");
        // The success notice is short-lived, so it is watched from before the tap.
        await TapAndSeeAsync("BtnWalletAction", "خرید با موفقیت انجام شد");
        AppSession.Expect("#PurchasedBadge");
        Phone.Tap("SortPurchasedTab");
        AppSession.Expect("#PurchasedBadge");
        // Screen is read directly because the Expect above already waited for the purchased tab.
        Assert.DoesNotContain("نور امید", Phone.Screen());
        Phone.Tap("SortNewestTab");
        AppSession.Expect("نور امید");

        // Credit spent elsewhere: the app still counts 180,000; the server refuses with 30,000.
        await app.BuyAsync(token, 1);
        OpenProduct("گام‌های نخست");
        // The app still shows its own figure, 300,000 less the first purchase; nothing has told it
        // about the server-side purchase.
        AppSession.Expect("موجودی اعتبار شما: 180,000 ریال");
        await TapAndSeeAsync("BtnWalletAction", "اعتبار کیف پول کافی نیست");
        // The refusal closes the popup. On reopening, the popup shows the balance the server
        // reported: 180,000 less product 1's price leaves 30,000.
        AppSession.Expect("Page ProductsPage");
        OpenProduct("گام‌های نخست");
        AppSession.Expect("اعتبار شما کافی نیست (30,000 ریال)");
        Phone.Tap("lblClose");
        AppSession.Expect("Page ProductsPage");
    }

    [Fact]
    public async Task GatewayUnpaidShowsFailureAndPaidOrderIsPurchased()
    {
        await using var app = await AppSession.StartAsync();
        await app.SignedInAsync("09121230003");
        OpenCatalogue();

        OpenProduct("صدای سکوت");
        Phone.Tap("BtnDirectPay");
        // No handler marks the order paid yet, so the gateway round trip ends in the failure
        // notice.
        await TapAndSeeAsync("BrdMellat", "خرید ناموفق بود");
        AppSession.Expect("Page ProductsPage");
        // StartedIntents holds the intents the app launched; one of them must target the gateway
        // pay route.
        Assert.Contains(Android.App.DeviceState.StartedIntents, i => i.Data?.ToString()?.Contains("/gateway/mellat/pay/") == true);
        Assert.DoesNotContain("PurchasedBadge", Phone.Screen());

        // From here on, every initiated order is settled at once, so the second attempt succeeds.
        app.Server.OrderInitiated += id => app.Server.MarkOrderPaid(id);
        OpenProduct("صدای سکوت");
        Phone.Tap("BtnDirectPay");
        await TapAndSeeAsync("BrdSaman", "خرید با موفقیت انجام شد");
        AppSession.Expect("#PurchasedBadge");
    }

    [Fact]
    public async Task LateBankConfirmationIsRecoveredFromTheReturnLink()
    {
        await using var app = await AppSession.StartAsync();
        await app.SignedInAsync("09121230004");
        // Order ids are collected in initiation order, so orders[0] is the BrdMellat attempt.
        var orders = new List<string>();
        app.Server.OrderInitiated += orders.Add;
        OpenCatalogue();
        foreach (var gateway in new[] { "BrdMellat", "BrdSaman" })
        {
            OpenProduct("سفر به درون");
            Phone.Tap("BtnDirectPay");
            await TapAndSeeAsync(gateway, "خرید ناموفق بود");
            AppSession.Expect("Page ProductsPage");
        }

        // The bank settles the first order later and its return link comes back then.
        Assert.True(app.Server.MarkOrderPaid(orders[0]));
        await SeeAsync(() => Phone.OpenLink($"fenrovia://paymentresult?status=success&saleOrderId={orders[0]}&type=purchase"), "خرید با موفقیت انجام شد");
        AppSession.Expect("Page ProductsPage");
        Phone.Tap("SortPurchasedTab");
        // Expect returns the screen only once a badge is shown, and that screen must name the
        // settled product.
        Assert.Contains("سفر به درون", AppSession.Expect("#PurchasedBadge"));
    }

    [Fact]
    public async Task CatalogueScrollsToItsSecondPageAndAPullRefreshesPurchases()
    {
        await using var app = await AppSession.StartAsync();
        var token = await app.SignedInAsync("09121230006", 500_000, 5);
        OpenCatalogue();
        // Counts bound cards by their #ProductName lines.
        static int Cards(string screen) => screen.Split('\n').Count(l => l.Contains("#ProductName"));
        Assert.Equal(30, Cards(Phone.Screen()));    // the first page of the newest tab binds 30
        Phone.Scroll("سفر به درون");       // a swipe on a card scrolls its list
        // Scrolling to the end loads the second page, which adds four cards to the 30, giving 34
        // in all.
        Assert.Equal(34, Cards(Until(s => s.Contains("\"جلسه 26\""))));

        // Bought on the server after the purchased list loaded: a pull brings it in.
        Phone.Tap("SortPurchasedTab");
        // Only product 5, owned from sign-in, is purchased at this point.
        Until(s => Cards(s) == 1 && s.Contains("صدای سکوت"));
        // Buys product 3 on the server with the 500,000 credit, out of the app's sight.
        await app.BuyAsync(token, 3);
        Phone.Pull("MainRefreshView");
        Assert.Contains("گام‌های نخست", Until(s => Cards(s) == 2));
    }

    [Fact]
    public async Task LeavingTheBankWaitBringsTheGatewayLogoBack()
    {
        await using var app = await AppSession.StartAsync();
        await app.SignedInAsync("09121230007");
        using var bank = new ManualResetEventSlim();
        // Each initiate request blocks the server for up to 10 s until the event is set.
        app.Server.OrderInitiated += _ => bank.Wait(10000);   // the bank is slow to answer
        OpenCatalogue();
        OpenProduct("صدای سکوت");
        Phone.Tap("BtnWalletAction");
        Phone.Type("PriceEntry", "150000");
        // The tap runs on another task because it returns only once the app is idle, which cannot
        // happen while the server is held.
        var tap = Task.Run(() => Phone.Tap("BrdSamanBalance"));
        Until(s => s.Contains("در حال انتقال به درگاه سامان"));
        // The pause lets the payment actually start before Back interrupts the wait.
        Thread.Sleep(300);   // the gateway's selection animation ends and the payment starts
        Phone.Back();
        AppSession.Expect("خروج از انتظار پرداخت");
        Phone.Tap("خروج");
        // The bank is released only after the user has left the wait, so the pending tap can
        // finish.
        bank.Set();
        await tap;
        AppSession.Expect("#BtnWalletAction");

        Phone.Tap("BtnWalletAction");
        // The gateway logo Image must be back inside its border after the interrupted payment.
        Assert.Contains("Image #imgSamanLogoBalance", AppSession.Expect("#BrdSamanBalance"));
        Phone.Tap("lblClose");
        AppSession.Expect("Page ProductsPage");
    }

    /// <summary>Taps and watches the screen meanwhile: a tap returns only once the app is idle, after short-lived feedback.</summary>
    private static Task<string> TapAndSeeAsync(string name, string text) => SeeAsync(() => Phone.Tap(name), text);

    /// <summary>
    /// Starts WaitFor on a pool thread before running the action, so text that shows and vanishes
    /// during the action is still caught. If the text is never seen, the failure message includes
    /// the screen the action returned.
    /// </summary>
    private static async Task<string> SeeAsync(Func<string> act, string text)
    {
        // Yields the screen at the moment the text is seen, or null after 15 s.
        var seen = Task.Run(() => Phone.WaitFor(text, 15000) ? Phone.Screen() : null);
        var after = act();
        Assert.True(await seen is not null, $"'{text}' never shown; now:\n{after}");
        return (await seen)!;
    }

    /// <summary>
    /// SpinUntil polls for up to 10 s. The captured screen is updated on every poll, so a failure
    /// message shows the last dump and a success returns the matching one.
    /// </summary>
    private static string Until(Func<string, bool> condition)
    {
        string screen = "";
        Assert.True(SpinWait.SpinUntil(() => condition(screen = Phone.Screen()), 10000), screen);
        return screen;
    }

    /// <summary>
    /// Waits for the tab and a known card, so the list has loaded before the test taps on it.
    /// </summary>
    private static void OpenCatalogue()
    {
        Phone.Tap("محصولات");
        AppSession.Expect("#SortNewestTab");
        AppSession.Expect("سفر به درون");
    }

    /// <summary>
    /// Tapping a card by its name opens the purchase popup.
    /// </summary>
    private static void OpenProduct(string name)
    {
        Phone.Tap(name);
        AppSession.Expect("Popup PurchasePopup");
    }

    [Fact]
    public async Task ReturnLinkOfOneOrderLeavesAnotherOrdersPendingSessionAlone()
    {
        await using var app = await AppSession.StartAsync();
        var token = await app.SignedInAsync("09121230007");
        OpenCatalogue();

        // An earlier order for صدای سکوت (5) is settled late, while the app waits on another order, for گام‌های نخست (3).
        using var http = new HttpClient { BaseAddress = new Uri(app.Server.BaseUrl + "/") };
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        // Initiates and settles a 120,000 order for product 5 directly on the server.
        var earlier = await (await http.PostAsJsonAsync("api/mellat/initiate", new Shared.Payments.MellatInitiateRequest { Amount = 120_000, PaymentType = "purchase", ProductIds = [5] }))
            .Content.ReadFromJsonAsync<Shared.Payments.MellatInitiateResponse>();
        Assert.True(app.Server.MarkOrderPaid(earlier!.SaleOrderId!));
        // Saves a pending session for another order (product 3) as the one the app is waiting on.
        Services.PendingPaymentStore.Save(new Models.PendingPaymentSession { SaleOrderId = "999999", PaymentType = "purchase", ProductIdsCsv = "3", StartedUtc = DateTime.UtcNow });

        await SeeAsync(() => Phone.OpenLink($"fenrovia://paymentresult?status=success&saleOrderId={earlier.SaleOrderId}&type=purchase"), "خرید با موفقیت انجام شد");
        // Product 3's card must not be followed by a purchased badge.
        Assert.DoesNotMatch("\"گام‌های نخست\"\\s*Label #PurchasedBadge", AppSession.Expect("Page ProductsPage"));
        // Handling the other order's return link leaves the saved pending session untouched.
        Assert.Equal("999999", Services.PendingPaymentStore.Load()?.SaleOrderId);
    }

    [Fact]
    public async Task CancelledPaymentLinkWaitEndsAndLeavesTheNewerWaiterOfItsOrder()
    {
        await using var app = await AppSession.StartAsync();
        // Only deep-link handling is needed, so the app is booted without signing in.
        app.Boot();
        using var cts = new CancellationTokenSource();
        // Two waiters on the same order; only the first can be cancelled.
        var first = App.WaitForPaymentDeepLinkAsync("700001", cts.Token);
        var newer = App.WaitForPaymentDeepLinkAsync("700001");
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first.WaitAsync(TimeSpan.FromSeconds(5)));
        // After the first waiter is cancelled, the link reaches the newer waiter, which reports
        // the failed status.
        Phone.OpenLink("fenrovia://paymentresult?status=failed&saleOrderId=700001&type=purchase");
        Assert.Equal("failed", (await newer.WaitAsync(TimeSpan.FromSeconds(5))).Status);
    }

    [Fact]
    public async Task ImageQueuedDuringAStaggeredFlushWinsOverTheFlushsOlderOne()
    {
        await using var app = await AppSession.StartAsync();
        app.Boot();
        var products = Enumerable.Range(1, 4).Select(i => new Shared.Products.ProductsDto { ProductId = i, HasCustomImage = true, ResolvedImageSource = "placeholder" }).ToList();
        // While a scroll is active, TryDefer queues each image instead of applying it.
        MobApp.Utilities.ProductListScrollGate.BeginScroll();
        foreach (var p in products) Assert.True(MobApp.Utilities.ProductListScrollGate.TryDefer(p, $"old{p.ProductId}", 48));
        Task flush = Task.CompletedTask;
        Phone.Do(() =>
        {
            // The flush applies its first chunk and pauses; meanwhile the list scrolls again and a newer image comes for the last product.
            flush = MobApp.Utilities.ProductListScrollGate.EndScrollAndFlushStaggeredAsync();
            MobApp.Utilities.ProductListScrollGate.BeginScroll();
            MobApp.Utilities.ProductListScrollGate.TryDefer(products[3], "new4", 48);
        });
        await flush;
        Phone.Do(MobApp.Utilities.ProductListScrollGate.EndScrollAndFlush);
        // The queued new4 replaces old4 for the last product; the other three keep the images from
        // the first flush.
        Assert.Equal(["old1", "old2", "old3", "new4"], products.Select(p => p.ResolvedImageSource));
    }
}
