/*
 * Tests audio playback in the booted app and its parts: streaming a bought product while an
 * encrypted copy is saved, reopening offline at the saved spot, seek and speed controls,
 * notification, media session, audio focus and noisy-audio callbacks, the storage page, the local
 * media proxy against loopback upstreams, and the AES file store. Most tests open an AppSession in
 * await using, so the server, the device and the temp folder go away with the test. Phone and
 * DeviceState are static and shared, so the tests run one at a time, as the assembly attribute in
 * AppSession sets. The helpers read the screen as text: Watch polls it, Time pulls the position
 * label out of it, and OnMain runs code on the device's main looper.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Android.Media;
using Microsoft.Maui.Controls;
using MobApp.Platforms.Android;
using MobApp.Platforms.Android.Services;
using MobApp.Services;
using Shared.Products;
using Phone = DeviceHost.Phone;

namespace MobApp.Tests;

public class PlayerTests
{
    /// <summary>
    /// Label prefix shown while the copy is being written, followed in the label by a percentage
    /// and the Persian percent sign.
    /// </summary>
    private const string Saving = "در حال ذخیره روی حافظه";
    private const string Saved = "فایل با موفقیت ذخیره شده";
    /// <summary>
    /// The button shows PlayIcon while paused and PauseIcon while playing, as PauseWhenAt checks.
    /// </summary>
    private const string PlayIcon = "\uE037", PauseIcon = "\uE034";

    [Fact]
    public async Task PurchasedProductStreamsWhileSavingThenIsStoredEncrypted()
    {
        await using var app = await AppSession.StartAsync();
        // An account with 5,000,000 credit that already owns product 8, signed in on the device;
        // the token is kept for direct server calls.
        var token = await app.SignedInAsync("09123330001", 5_000_000, 8);

        Phone.Tap("LatestProductView");
        var screens = Watch(s => s.Contains(Saved));
        // One number per snapshot that shows the saving label, in the order the snapshots were
        // taken.
        var percents = screens.Select(s => Regex.Match(s, Saving + @" (\d+)٪")).Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).ToList();
        Assert.NotEmpty(percents);
        // Sorting leaves the list as it is only if the percentage never went down between
        // snapshots.
        Assert.Equal(percents.Order(), percents);
        Watch(s => Time(s) >= 1);    // and it plays

        // The plain bytes the server streams, fetched with a fresh stream token.
        var served = await StreamBytesAsync(app, token, 8);
        var stored = Path.Combine(app.DeviceDir, "files", "product_8.enc");
        // The stored file's first bytes differ from the plain bytes, so the file is not kept in
        // the clear.
        Assert.NotEqual(served, (await File.ReadAllBytesAsync(stored))[..served.Length]);
        // A new service instance decrypts it to exactly the served bytes, so the key outlives the
        // instance that wrote it.
        Assert.Equal(served, await new AesEncryptionService().LoadAndDecryptFileAsync("product_8"));
    }

    [Fact]
    public async Task SavedProductReopensOfflineFromStorageAtSavedPosition()
    {
        await using var app = await AppSession.StartAsync();
        await app.SignedInAsync("09123330002", 5_000_000, 8);
        OpenAndSave("LatestProductView");
        // Paused at 3 s or a little later; the returned value is the position the label showed
        // after the pause.
        var paused = PauseWhenAt(3);
        Phone.Back();
        AppSession.Expect("HomePage");
        Phone.Tap("محصولات");
        Phone.Tap("SortDownloadedTab");
        // The downloaded tab lists the product's title once its list has rendered down to the end
        // spacer.
        Assert.Contains("نور امید", AppSession.Expect("#DownloadedListScrollEndSpacer"));
        Phone.Tap("خانه");

        GoOffline();
        Phone.Tap("LatestProductView");
        var screens = Watch(s => Time(s) > paused + 1);
        // The first snapshot with a position above 0, which skips -1 (no label yet) and a player
        // still at zero.
        var first = screens.Select(Time).First(t => t > 0);
        // Reopening must resume within one second of the paused spot, for example 3 to 4 when
        // paused at 3.
        Assert.InRange(first, paused, paused + 1);
        Assert.DoesNotContain(screens, s => s.Contains("MediaErrorBadge"));
    }

    [Fact]
    public async Task PlayPauseSeeksSliderAndSpeedChipsDrivePlayback()
    {
        await using var app = await AppSession.StartAsync();
        await app.SignedInAsync("09123330003", 5_000_000, 8);
        // The product is saved and then paused at about 1 s, so the seeks below start from a known
        // state.
        OpenAndSave("LatestProductView");
        PauseWhenAt(1);

        DragSlider(50);
        // A slider value of 50 lands the player on second 6.
        Assert.Equal(6, Time(Phone.Screen()));
        Assert.Equal(11, Time(Phone.Tap("BtnSeekPlus5")));
        Assert.Equal(1, Time(Phone.Tap("BtnSeekMinus10")));
        Assert.Equal(11, Time(Phone.Tap("BtnSeekPlus10")));
        Assert.Equal(6, Time(Phone.Tap("BtnSeekMinus5")));
        // From 6, a step back of 10 would give -4, and the position clamps to 0.
        Assert.Equal(0, Time(Phone.Tap("BtnSeekMinus10")));

        Phone.Tap("2x");
        var sw = Stopwatch.StartNew();
        long reached = 0;
        // The assignment runs on each check, so reached holds the elapsed time at the check that
        // first saw 8 s.
        TapAndWatch("BtnPlayPause", s => (reached = sw.ElapsedMilliseconds) > 0 && Time(s) >= 8);
        // 8 s of audio at 2x should take about 4000 ms; the window allows for startup and polling
        // delay.
        Assert.InRange(reached, 2500, 5500);   // 8 s of audio at 2x
    }

    [Fact]
    public async Task NotificationAudioFocusAndNoisyBroadcastReachThePlayer()
    {
        await using var app = await AppSession.StartAsync();
        await app.SignedInAsync("09123330004", 5_000_000, 8);
        OpenAndSave("LatestProductView");
        Watch(s => Time(s) >= 1);

        var notification = DeviceState.Notifications.Values.Single(n => n.ContentTitle == "نور امید");
        // The first notification action toggles playback, so sending it pauses the playing track.
        OnMain(() => notification.Actions[0].ActionIntent!.Send());
        WatchIcon(PlayIcon);
        var session = DeviceState.MediaSessions.Single();
        OnMain(() => session.SessionCallback!.OnPlay());
        WatchIcon(PauseIcon);
        // Media session seeks are in milliseconds: 9000 moves to second 9.
        OnMain(() => session.SessionCallback!.OnSeekTo(9000));
        Watch(s => Time(s) >= 9);
        OnMain(() => session.SessionCallback!.OnSeekTo(1000));
        // Back to 1 s; the 0 to 2 range allows for playback moving on between the seek and the
        // check.
        Watch(s => Time(s) is >= 0 and <= 2);

        // A transient loss pauses and a later Gain resumes.
        OnMain(() => DeviceState.RaiseAudioFocusChange(AudioFocus.LossTransient));
        WatchIcon(PlayIcon);
        OnMain(() => DeviceState.RaiseAudioFocusChange(AudioFocus.Gain));
        WatchIcon(PauseIcon);
        OnMain(() => DeviceState.RaiseAudioFocusChange(AudioFocus.Loss));
        WatchIcon(PlayIcon);
        // After a permanent loss, Gain must not resume, so the play icon is still shown 300 ms
        // later.
        OnMain(() => DeviceState.RaiseAudioFocusChange(AudioFocus.Gain));
        Thread.Sleep(300);
        Assert.Contains(PlayIcon, Phone.Screen());

        OnMain(() => session.SessionCallback!.OnPlay());
        WatchIcon(PauseIcon);
        // The audio-becoming-noisy broadcast, sent when headphones are unplugged, pauses playback.
        OnMain(() => Android.App.Application.Context.SendBroadcast(new Intent("android.media.AUDIO_BECOMING_NOISY")));
        WatchIcon(PlayIcon);
    }

    [Fact]
    public async Task StorageManagementListsSelectsAndDeletesDownloadsButNotThePlayingOne()
    {
        await using var app = await AppSession.StartAsync();
        // The account owns products 8 and 7; product 7 is opened second and stays the current
        // track.
        await app.SignedInAsync("09123330005", 5_000_000, 8, 7);
        OpenAndSave("LatestProductView");
        PauseWhenAt(1);
        Phone.Back();
        OpenAndSave("بازگشت به خود");
        PauseWhenAt(1);
        // Navigation by route on the main thread; the returned task is discarded and the next line
        // waits for the page instead.
        OnMain(() => _ = Shell.Current.GoToAsync("StorageManagementPage"));

        // The label that marks the playing item; seeing it means the page has loaded.
        var screen = AppSession.Expect("در حال پخش");
        // The total 390.8 KB is 203.2 KB for product 8 plus 187.6 KB for product 7; product 8's
        // row lists its title and size.
        Assert.Matches("\"390.8 KB\"[^#]*\"نور امید\"\\s*Label \"203.2 KB\"", screen);
        // Product 7's row is disabled and carries the playing label, so it cannot be picked.
        Assert.Matches("\\[disabled\\][^#]*\"بازگشت به خود\"\\s*Label \"187.6 KB\"\\s*Label \"در حال پخش\"", screen);

        Assert.Contains("CheckBox [checked]", Phone.Tap("نور امید"));
        // When every selectable row is already checked, select-all clears them all.
        Assert.DoesNotContain("CheckBox [checked]", Phone.Tap("انتخاب همه"));   // all selectable were selected: clears
        screen = Phone.Tap("انتخاب همه");
        // Select-all again checks only one box, because the playing item is left out.
        Assert.Single(Regex.Matches(screen, @"CheckBox \[checked\]"));       // the playing one stays out
        Assert.Contains("\"آزادسازی 1 مورد (203.2 KB)\"", screen);
        Phone.Tap("BtnDeleteSelected");
        AppSession.Expect("حذف فایل");
        // Declining the confirmation dialog must leave the item listed.
        Phone.Tap("خیر");
        Assert.Contains("نور امید", Phone.Screen());
        Phone.Tap("BtnDeleteSelected");
        Phone.Tap("بله");
        // Waits until the page redraws with 187.6 KB, product 7's size, directly followed by a
        // Button line.
        screen = AppSession.Expect("\"187.6 KB\"\n    Button");
        Assert.DoesNotContain("نور امید", screen);
        // Only product 8's encrypted file is deleted; the playing product's file stays on the
        // device.
        Assert.False(File.Exists(Path.Combine(app.DeviceDir, "files", "product_8.enc")));
        Assert.True(File.Exists(Path.Combine(app.DeviceDir, "files", "product_7.enc")));
    }

    [Fact]
    public async Task FailedStreamShowsMediaErrorBadgeAndRetryStreamsAgain()
    {
        await using var app = await AppSession.StartAsync();
        await app.SignedInAsync("09123330006", 5_000_000, 8);
        Phone.Tap("LatestProductView");
        Phone.SetOnline(false);   // the network drops as the player starts streaming
        AppSession.Expect("پخش فایل ممکن نشد");

        Phone.SetOnline(true);
        var screens = TapAndWatch("MediaErrorRetryButton", s => s.Contains(Saved));
        // The last snapshot is the one that met the predicate, so saving finished and the error
        // text is gone.
        Assert.Contains(Saved, screens[^1]);
        Assert.DoesNotContain("پخش فایل ممکن نشد", screens[^1]);
    }

    [Fact]
    public async Task LocalProxyServesRangesWhileItEncryptsTheWholeFile()
    {
        await using var app = await AppSession.StartAsync();
        var token = await app.SignedInAsync("09123330007", 5_000_000, 3);
        // The expected bytes come from a first stream call; the proxy gets its own URL with a
        // second token.
        var served = await StreamBytesAsync(app, token, 3);
        var url = $"{app.Server.BaseUrl}/api/products/stream/product_3.wav?token={await StreamTokenAsync(app, token, 3)}";

        var done = new TaskCompletionSource();
        using var proxy = new LocalMediaProxyServer(new AesEncryptionService(), "proxy_3") { OnFullyEncrypted = () => done.TrySetResult() };
        // The proxy is given the upstream URL and the total length up front.
        await proxy.StartAsync(url, served.Length);
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, proxy.LocalMediaUrl);
        // An inclusive range of 1000 bytes; the array slice below uses an exclusive end, hence
        // 51_000.
        request.Headers.Range = new RangeHeaderValue(50_000, 50_999);
        using var response = await http.SendAsync(request);
        Assert.Equal(System.Net.HttpStatusCode.PartialContent, response.StatusCode);
        Assert.Equal(served[50_000..51_000], await response.Content.ReadAsByteArrayAsync());

        // OnFullyEncrypted is signalled once the proxy has written the whole file, even though
        // only one range was asked for.
        await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(served, await new AesEncryptionService().LoadAndDecryptFileAsync("proxy_3"));
    }

    // ---- helpers ----


    private static HttpClient Client(AppSession app, string token)
    {
        // A new client each call, disposed by the caller; it carries the account's bearer token on
        // every request.
        var http = new HttpClient { BaseAddress = new Uri(app.Server.BaseUrl + "/") };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return http;
    }

    private static async Task<string> StreamTokenAsync(AppSession app, string token, int productId)
    {
        using var http = Client(app, token);
        return (await http.GetFromJsonAsync<StreamTokenResponse>($"api/Products/{productId}/stream-token"))!.Token!;
    }

    private static async Task<byte[]> StreamBytesAsync(AppSession app, string token, int productId)
    {
        using var http = new HttpClient();
        // No auth header here: the stream URL carries only the short-lived token in its query
        // string.
        return await http.GetByteArrayAsync($"{app.Server.BaseUrl}/api/products/stream/product_{productId}.wav?token={await StreamTokenAsync(app, token, productId)}");
    }

    /// <summary>Reads the screen without waiting for the app to settle (it never does while playing) until done or timeout.</summary>
    private static List<string> Watch(Func<string, bool> done, int timeoutMs = 12000)
    {
        // Every snapshot is kept so callers can inspect the whole run, and its last item is the
        // one that met the predicate.
        var screens = new List<string>();
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            screens.Add(Phone.Screen());
            if (done(screens[^1]))
                return screens;
            // Polls about every 20 ms, with a 12 s limit by default.
            Thread.Sleep(20);
        }
        // Assert.Fail throws, so the return after it is never reached.
        Assert.Fail("Not reached within timeout:\n" + screens[^1]);
        return screens;
    }

    /// <summary>Taps without waiting for the app to settle, then watches the screen.</summary>
    private static List<string> TapAndWatch(string name, Func<string, bool> done)
    {
        // Phone.Tap waits for the app to settle, so it runs on another task while the screen is
        // watched; the tap is awaited afterwards so it cannot outlive the test.
        var tap = Task.Run(() => Phone.Tap(name));
        var screens = Watch(done);
        tap.Wait();
        return screens;
    }

    /// <summary>
    /// Matches the play button's own text, so other uses of the glyph on screen do not count.
    /// </summary>
    private static void WatchIcon(string icon) => Watch(s => s.Contains($"#BtnPlayPause \"{icon}\""), 5000);

    /// <summary>The network drops; the user closes the no-internet popup and stays on the offline home.</summary>
    private static void GoOffline()
    {
        Phone.SetOnline(false);
        AppSession.Expect("اینترنت در دسترس نیست");
        // Tapping the popup's button leaves the app on its offline home, which the next line waits
        // for.
        Phone.Tap("تلاش مجدد");
        AppSession.Expect("حالت آفلاین");
    }

    private static void OpenAndSave(string name)
    {
        Phone.Tap(name);
        // Waits up to 12 s for the saved label, so the product is stored locally before the test
        // goes on.
        Watch(s => s.Contains(Saved));
    }

    /// <summary>Pauses once playback reaches the given second; returns the paused position.</summary>
    private static int PauseWhenAt(int seconds)
    {
        Watch(s => Time(s) >= seconds);
        var screen = Phone.Tap("BtnPlayPause");
        // Tap returns the settled screen, which must now show the play icon, meaning playback is
        // paused.
        Assert.Contains(PlayIcon, screen);
        return Time(screen);
    }

    private static int Time(string screen)
    {
        // Reads the position label as mm:ss, for example "01:05" gives 65; without the label the
        // result is -1.
        var m = Regex.Match(screen, "#LblCurrentTime \"(\\d\\d):(\\d\\d)\"");
        return m.Success ? int.Parse(m.Groups[1].Value) * 60 + int.Parse(m.Groups[2].Value) : -1;
    }

    private static void DragSlider(double value) => OnMain(() =>
    {
        // The slider is looked up by name on the page Shell is showing, so the player page must be
        // open.
        var slider = ((ContentPage)Shell.Current.CurrentPage).FindByName<Slider>("PositionSlider");
        ((Microsoft.Maui.ISlider)slider).DragStarted();
        // The value is set between DragStarted and DragCompleted, as a user drag would do, so code
        // reacting to the drag's end runs.
        slider.Value = value;
        ((Microsoft.Maui.ISlider)slider).DragCompleted();
    });

    /// <summary>
    /// Current is null until the device has booted, so every test boots before calling this.
    /// </summary>
    private static void OnMain(Action action) => DeviceHost.MainLooper.Current!.Run(action);

    [Fact]
    public async Task ClosingWhilePlayingReopensAtTheClosedPosition()
    {
        await using var app = await AppSession.StartAsync();
        await app.SignedInAsync("09123330008", 5_000_000, 8);
        OpenAndSave("LatestProductView");
        Watch(s => Time(s) >= 3);
        Phone.Back();
        AppSession.Expect("HomePage");
        // TapAndWatch stops at the first snapshot with a position above 0, so the last item is the
        // resumed spot.
        var first = Time(TapAndWatch("LatestProductView", s => Time(s) > 0)[^1]);
        // Closed at 3 s or a little later, so reopening must land between 3 and 5.
        Assert.InRange(first, 3, 5);
    }

    [Fact]
    public async Task TooLittleFreeStorageLeavesNoLoadingWaveOverThePlayer()
    {
        await using var app = await AppSession.StartAsync();
        await app.SignedInAsync("09123330009", 5_000_000, 8);
        try
        {
            DeviceState.StorageFreeBytes = 100_000;   // the product's file is about 200 KB
            TapAndWatch("LatestProductView", s => s.Contains("Insufficient storage"));
            var screen = Phone.Tap("OK");
            Assert.Contains("#PositionSlider", screen);
            Assert.DoesNotContain("#InitialLoadingWave", screen);
        }
        finally
        {
            // The storage limit is reset even when an assert fails, so it does not carry into
            // later tests that share DeviceState.
            DeviceState.StorageFreeBytes = null;
        }
    }

    [Fact]
    public async Task LockScreenStopPausesAndOnlyHandledActionsAreOffered()
    {
        await using var app = await AppSession.StartAsync();
        // The same number as another test is fine: each session has its own server data file in a
        // new temp folder.
        await app.SignedInAsync("09123330008", 5_000_000, 8);
        OpenAndSave("LatestProductView");
        Watch(s => Time(s) >= 1);

        var session = DeviceState.MediaSessions.Single();
        // The offered actions, ANDed with the skip flags, must be 0, so the lock screen shows
        // neither skip button.
        Assert.Equal(0, session.PlaybackState!.Actions & (Android.Media.Session.PlaybackState.ActionSkipToNext | Android.Media.Session.PlaybackState.ActionSkipToPrevious));
        OnMain(() => session.SessionCallback!.OnStop());
        WatchIcon(PlayIcon);
    }

    [Fact]
    public async Task NotificationArtIsTheCurrentTracksCover()
    {
        await using var app = await AppSession.StartAsync();
        app.Boot();
        using var covers = Serve(async ctx =>
        {
            if (ctx.Request.Url!.AbsolutePath == "/slow.png")
                await Task.Delay(1000);
            // slow.png is 32 px and waits 1 s, fast.png is 64 px, and any other path gets 404.
            var png = ctx.Request.Url.AbsolutePath switch { "/slow.png" => Png(32), "/fast.png" => Png(64), _ => null };
            ctx.Response.StatusCode = png is null ? 404 : 200;
            if (png is not null)
                await ctx.Response.OutputStream.WriteAsync(png);
        }, out var url);
        var notifications = new AndroidMediaNotificationService();
        void Show(string title, string? cover) => OnMain(() =>
        {
            notifications.Show(title, "", true, cover);
            notifications.UpdatePosition(TimeSpan.Zero, TimeSpan.FromSeconds(10));
        });
        int? Art(string title)
        {
            // The sleep is longer than the slow cover's 1 s delay, so a late answer for an earlier
            // track would already have arrived.
            Thread.Sleep(1500);
            var art = DeviceState.MediaSessions.Single().Metadata!.GetBitmap(MediaMetadata.MetadataKeyAlbumArt);
            // The notification's large icon must match the media session's album art, both null or
            // both the same width.
            Assert.Equal(art?.Width, DeviceState.Notifications.Values.Single(n => n.ContentTitle == title).LargeIcon?.Width);
            return art?.Width;
        }

        Show("A", url + "slow.png");
        Show("B", url + "fast.png");       // asked for while A's cover still loads
        // B asked for its cover after A, so the 64 px cover must win over A's 32 px one that
        // arrives later.
        Assert.Equal(64, Art("B"));
        Show("C", url + "missing.png");
        // A cover that fails to load leaves no art, not the previous track's.
        Assert.Null(Art("C"));
        Show("D", url + "fast.png");
        Assert.Equal(64, Art("D"));
        Show("E", null);
        // A track without a cover URL also shows no art.
        Assert.Null(Art("E"));
        OnMain(notifications.Dispose);
    }

    [Fact]
    public async Task LocalProxyServesSuffixRangesAndCopesWithAnUpstreamThatIgnoresRanges()
    {
        await using var app = await AppSession.StartAsync();
        app.Boot();
        // 9 MiB plus 12,345 is 9,449,529 bytes.
        var file = Audio(9 * 1024 * 1024 + 12_345);   // past the proxy's 8 MiB fetches
        // This upstream sends the whole file with status 200 whatever range is asked for.
        using var upstream = Serve(ctx => ServeFile(ctx, file, honourRange: false), out var url);

        var done = new TaskCompletionSource();
        using var proxy = new LocalMediaProxyServer(new AesEncryptionService(), "proxy_whole") { OnFullyEncrypted = () => done.TrySetResult() };
        await proxy.StartAsync(url + "media", file.Length);
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, proxy.LocalMediaUrl);
        // A suffix range, the last 1000 bytes.
        request.Headers.Range = new RangeHeaderValue(null, 1000);
        using var response = await http.SendAsync(request);
        // For 9,449,529 bytes that is "bytes 9448529-9449528/9449529".
        Assert.Equal($"bytes {file.Length - 1000}-{file.Length - 1}/{file.Length}", response.Content.Headers.ContentRange!.ToString());
        Assert.Equal(file[^1000..], await response.Content.ReadAsByteArrayAsync());

        await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(file, await new AesEncryptionService().LoadAndDecryptFileAsync("proxy_whole"));
    }

    [Fact]
    public async Task LocalProxyGetsPastAnUpstreamThatNeverAnswersItsFirstRequest()
    {
        await using var app = await AppSession.StartAsync();
        app.Boot();
        var file = Audio(300_000);
        // Counted with Interlocked because each request is handled on its own task.
        var gets = 0;
        using var upstream = Serve(async ctx =>
        {
            // Only the first GET stalls; HEAD requests are not counted.
            if (ctx.Request.HttpMethod == "GET" && Interlocked.Increment(ref gets) == 1)
                await Task.Delay(60_000);   // the connection stays open, silent
            await ServeFile(ctx, file, honourRange: true);
        }, out var url);

        var done = new TaskCompletionSource();
        using var proxy = new LocalMediaProxyServer(new AesEncryptionService(), "proxy_stall") { OnFullyEncrypted = () => done.TrySetResult() };
        await proxy.StartAsync(url + "media", file.Length);
        // Finishing within 30 s, shorter than the 60 s stall, shows the proxy gave up on that
        // request and fetched again.
        await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(file, await new AesEncryptionService().LoadAndDecryptFileAsync("proxy_stall"));
    }

    [Fact]
    public async Task LocalProxyStartsWhenAnotherAppHoldsItsFirstPort()
    {
        await using var app = await AppSession.StartAsync();
        app.Boot();
        var file = Audio(100_000);
        using var upstream = Serve(ctx => ServeFile(ctx, file, honourRange: true), out var url);
        var other = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 49200);
        // If the port is already held by someone else, the test goes on with that holder in place.
        try { other.Start(); } catch (System.Net.Sockets.SocketException) { }   // or someone else holds it already

        try
        {
            using var proxy = new LocalMediaProxyServer(new AesEncryptionService(), "proxy_port");
            await proxy.StartAsync(url + "media", file.Length);
            // The proxy must have chosen another port and still serve the full file there.
            Assert.NotEqual("http://127.0.0.1:49200/media", proxy.LocalMediaUrl);
            using var http = new HttpClient();
            Assert.Equal(file, await http.GetByteArrayAsync(proxy.LocalMediaUrl));
        }
        finally
        {
            other.Stop();
        }
    }

    [Fact]
    public async Task ThickTrackSliderWaitsForItsTrackColors()
    {
        await using var app = await AppSession.StartAsync();
        app.Boot();
        OnMain(() =>
        {
            // The style id is the one the handler extension looks for to draw a thick track.
            var slider = new Slider { StyleId = SliderHandlerExtensions.ThickTrackStyleId };
            var seekBar = (Android.Widget.SeekBar)Microsoft.Maui.Platform.ElementExtensions.ToHandler(slider, Microsoft.Maui.Controls.Application.Current!.Handler!.MauiContext!).PlatformView!;
            // The track drawable is not built before the colours are given.
            Assert.Null(seekBar.ProgressDrawable);
            slider.MaximumTrackColor = Colors.Gray;
            slider.MinimumTrackColor = Colors.Teal;
            // Once both track colours are set, the seek bar has its progress drawable.
            Assert.NotNull(seekBar.ProgressDrawable);
        });
    }

    /// <summary>A loopback HTTP server for the test's own files; url ends with a slash.</summary>
    private static IDisposable Serve(Func<System.Net.HttpListenerContext, Task> handle, out string url)
    {
        // Port 0 lets the system pick a free port, which is read and released before HttpListener
        // binds to it.
        var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        port.Start();
        url = $"http://127.0.0.1:{((System.Net.IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        var listener = new System.Net.HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                // Each request runs on its own task, so a stalled handler does not block the
                // others.
                _ = Task.Run(async () =>
                {
                    // A handler that throws aborts the connection; one that returns closes the
                    // response normally.
                    try { await handle(ctx); ctx.Response.Close(); }
                    catch { ctx.Response.Abort(); }
                });
            }
        });
        // Disposing the returned listener stops the server.
        return listener;
    }

    /// <summary>Serves the file whole, or the asked range when honourRange.</summary>
    private static async Task ServeFile(System.Net.HttpListenerContext ctx, byte[] file, bool honourRange)
    {
        var (from, to) = (0L, file.Length - 1L);
        // Only a single range with a start is honoured; a suffix range or a missing header gets
        // the whole file.
        if (honourRange && RangeHeaderValue.TryParse(ctx.Request.Headers["Range"], out var range) && range.Ranges.Single() is { From: { } f } r)
        {
            (from, to) = (f, Math.Min(r.To ?? to, to));
            ctx.Response.StatusCode = 206;
            ctx.Response.AddHeader("Content-Range", $"bytes {from}-{to}/{file.Length}");
        }
        ctx.Response.ContentLength64 = to - from + 1;
        if (ctx.Request.HttpMethod != "HEAD")
            await ctx.Response.OutputStream.WriteAsync(file.AsMemory((int)from, (int)(to - from + 1)));
    }

    private static byte[] Png(int size)
    {
        // A solid square of the given size; the tests only compare its width.
        using var bitmap = new SkiaSharp.SKBitmap(size, size);
        bitmap.Erase(SkiaSharp.SKColors.Teal);
        return bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray();
    }

    [Fact]
    public async Task FilesEncryptedTogetherOnAFreshDeviceShareOneKeyAndALateSessionOpensOnTheMainThread()
    {
        await using var app = await AppSession.StartAsync();
        app.Boot();
        var first = Audio(40_000);
        var second = Audio(60_000);
        var aes = new AesEncryptionService();
        // Both files are saved at once on a device that has no key yet, and both must end up under
        // the same key.
        await Task.WhenAll(aes.SaveEncryptedFileAsync(new MemoryStream(first), "first"), aes.SaveEncryptedFileAsync(new MemoryStream(second), "second"));

        var late = new AesEncryptionService();   // its keys are not loaded yet
        // The session is opened and closed on the main thread while the late instance loads its
        // keys; the outer task and the 5 s Wait turn a hang into a failed assert rather than a
        // blocked test.
        Assert.True(Task.Run(() => OnMain(() => late.CreateEncryptWriteSession("third").DisposeAsync().AsTask().Wait())).Wait(5000));
        Assert.Equal(first, await late.LoadAndDecryptFileAsync("first"));
        Assert.Equal(second, await late.LoadAndDecryptFileAsync("second"));
    }

    [Fact]
    public async Task EachEncryptedFileHasItsOwnIvAndFilesWrittenWithTheDeviceIvStillDecrypt()
    {
        await using var app = await AppSession.StartAsync();
        app.Boot();
        var audio = Audio(50_000);
        var aes = new AesEncryptionService();
        await aes.SaveEncryptedFileAsync(new MemoryStream(audio), "a");
        await aes.SaveEncryptedFileAsync(new MemoryStream(audio), "b");
        var files = Path.Combine(app.DeviceDir, "files");
        // The same content saved twice gives different bytes, so each file gets its own IV.
        Assert.NotEqual(await File.ReadAllBytesAsync(Path.Combine(files, "a.enc")), await File.ReadAllBytesAsync(Path.Combine(files, "b.enc")));
        Assert.Equal(audio, await new AesEncryptionService().LoadAndDecryptFileAsync("b"));

        using var device = System.Security.Cryptography.Aes.Create();
        device.Key = Convert.FromBase64String((await Microsoft.Maui.Storage.SecureStorage.Default.GetAsync("media_aes_key_v1"))!);
        var iv = Convert.FromBase64String((await Microsoft.Maui.Storage.SecureStorage.Default.GetAsync("media_aes_iv_v1"))!);
        // A file written plainly with the device key and the IV kept in secure storage, with no
        // per-file IV, as older files were.
        await File.WriteAllBytesAsync(Path.Combine(files, "older.enc"), device.EncryptCbc(audio, iv));
        // The current service must still decrypt such a file.
        Assert.Equal(audio, await aes.LoadAndDecryptFileAsync("older"));
    }

    [Fact]
    public void PlaybackStateKeepsAnInlineStateProviderThroughACollection()
    {
        var playback = new PlaybackStateService();
        var state = CommunityToolkit.Maui.Core.Primitives.MediaElementState.Playing;
        Register();
        // A full collection with finalizers run; the reported product must survive it.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        // Still 8 after collection, so the service keeps the state provider alive on its own.
        Assert.Equal(8, playback.CurrentlyPlayingProductId);

        // NoInlining keeps the delegate out of the test method's own frame, so only the service
        // holds it after Register returns.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void Register() => playback.RegisterSession(8, () => state);
    }

    /// <summary>
    /// Random bytes of the given length; the proxy and encryption tests compare bytes only, so no
    /// audio format is needed.
    /// </summary>
    private static byte[] Audio(int length) => System.Security.Cryptography.RandomNumberGenerator.GetBytes(length);
}
