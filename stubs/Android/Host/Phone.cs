// Stand-in for the phone and its debug bridge: boots the app as Android does and acts on its screen as a user would.
using System.Reflection;
using System.Text;
using Android.App;
using Android.Runtime;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace DeviceHost;

public static class Phone
{
    static MainLooper? _looper;

    public static bool IsBooted => _looper is not null;

    /// <summary>What the app asked the phone to open outside itself (Launcher, Map, PhoneDialer), in order.</summary>
    public static IReadOnlyList<string> Opened => Essentials.Opened;

    /// <summary>Exceptions the app let escape on the main thread.</summary>
    public static IReadOnlyList<Exception> Crashes => MainLooper.Crashes;

    /// <summary>Boots the app (its [Application] class and MainLauncher activity) with its data under dataDir; returns once a page is shown.</summary>
    public static void Boot(string dataDir, Assembly? appAssembly = null, int timeoutMs = 15000)
    {
        if (_looper is not null) throw new InvalidOperationException("The device is already running; Quit first.");
        dataDir = Directory.CreateDirectory(dataDir).FullName;
        appAssembly ??= Assembly.Load("MobApp");

        var looper = new MainLooper();
        _looper = looper;
        MainLooper.Crashes.Clear();
        Essentials.Opened.Clear();
        var platform = new HostPlatform(looper);
        HostPlatform.Current = platform;
        DispatcherProvider.SetCurrent(new LooperDispatcherProvider(platform.Dispatcher));
        DeviceState.MainDispatcher = platform.Dispatcher;
        DeviceState.DataDirectory = dataDir;
        Essentials.Install(dataDir, looper);
        DeviceConnectivity.Instance.SetOnline(true);
        DeviceState.NetworkConnected = true;
        InstallFocus();

        var appType = appAssembly.GetTypes().First(t => t.GetCustomAttribute<ApplicationAttribute>() is not null);
        var activityType = appAssembly.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
        try
        {
            looper.Run(() =>
            {
                var app = (Android.App.Application)Activator.CreateInstance(appType, IntPtr.Zero, JniHandleOwnership.DoNotTransfer)!;
                app.OnCreate();
                var launch = new Android.Content.Intent(Android.Content.Intent.ActionMain) { ComponentType = activityType };
                launch.AddFlags(Android.Content.ActivityFlags.NewTask);
                DeviceState.LaunchActivity(activityType, launch);
            });
            if (!WaitUntil(() => CurrentPage() is not null, timeoutMs))
                throw new TimeoutException("The app showed no page.");
            looper.Settle();
        }
        catch
        {
            Quit();
            throw;
        }
    }

    /// <summary>The current screen: the topmost popup or page, then each visible element on a line (type, #name, text).</summary>
    public static string Screen() => OnMain(() =>
    {
        if (DeviceState.ExternalScreen is { } other)
            return $"Other app: {other.Action} {other.Data}" + (DeviceState.Browser.CurrentUrl is { } url && other.Data?.ToString() is { } d && d.StartsWith("http") ? $"\n  Browser {url} ({DeviceState.Browser.StatusCode})" : "") + "\n";
        if (DeviceState.TopActivity is null) return "(the app is not running)\n";
        if (AlertDialog.IsShown) return AlertDialog.Write();
        return ScreenWriter.Write(ScreenRoot());
    });

    /// <summary>Types text into the named Entry/Editor (replacing its text), as the keyboard would.</summary>
    public static string Type(string name, string text) => ActOnApp(() =>
    {
        var element = Find(name);
        if (element is not InputView input) throw new InvalidOperationException($"{name} is a {element.GetType().Name}, not a text field.");
        if (!input.IsEnabled || input.IsReadOnly) throw new InvalidOperationException($"{name} does not take input.");
        ((IView)input).IsFocused = true;
        if (input.Handler?.PlatformView is Android.Widget.EditText edit) edit.Text = text;
        else input.Text = text;
    });

    /// <summary>Taps the named element (a button's click, a tap gesture, a list item's selection).</summary>
    public static string Tap(string name) => ActOnApp(() =>
    {
        if (AlertDialog.IsShown) AlertDialog.Tap(name);
        else Taps.Tap(Find(name), name);
    });

    /// <summary>Swipes the named list or scroll view (or the one around the named element) to its end, raising what its renderer raises.</summary>
    public static string Scroll(string name) => ActOnApp(() =>
    {
        for (Element? e = Find(name); e is not null; e = e.Parent)
        {
            if (e is ItemsView items)
            {
                var last = (items.ItemsSource?.Cast<object?>().Count() ?? 0) - 1;
                items.SendScrolled(new ItemsViewScrolledEventArgs { VerticalDelta = 1, FirstVisibleItemIndex = Math.Max(last, 0), CenterItemIndex = Math.Max(last, 0), LastVisibleItemIndex = last });
                if (items.RemainingItemsThreshold >= 0 && last >= 0) items.SendRemainingItemsThresholdReached();
                return;
            }
            if (e is ScrollView scroll) { scroll.SetScrolledPosition(scroll.ScrollX, Math.Max(0, scroll.ContentSize.Height - scroll.Height)); return; }
        }
        throw new InvalidOperationException($"{name} is not in a list or scroll view.");
    });

    /// <summary>Pulls down the named RefreshView (or the one around the named element); it starts refreshing, which runs its command.</summary>
    public static string Pull(string name) => ActOnApp(() =>
    {
        for (Element? e = Find(name); e is not null; e = e.Parent)
            if (e is RefreshView refresh) { refresh.IsRefreshing = true; return; }
        throw new InvalidOperationException($"{name} is not in a pull-to-refresh view.");
    });

    /// <summary>Presses the hardware back button (a shown alert dialog takes it first).</summary>
    public static string Back() => Act(() =>
    {
        if (AlertDialog.IsShown) AlertDialog.Close(false);
        else DeviceState.PressBack();
    });

    /// <summary>Opens a link as an ACTION_VIEW intent (an app link comes back to the app, a web link goes to the browser).</summary>
    public static string OpenLink(string url) => Act(() =>
    {
        var intent = new Android.Content.Intent(Android.Content.Intent.ActionView, Android.Net.Uri.Parse(url));
        intent.AddFlags(Android.Content.ActivityFlags.NewTask);
        Android.App.Application.Context.StartActivity(intent);
    });

    /// <summary>An SMS arrives on the phone, as Play Services' SMS user consent delivers it.</summary>
    public static string DeliverSms(string text)
    {
        Act(() => DeviceState.ReceiveSms(text));
        // The consent prompt the app opened for it: the user allows it.
        return Act(() => DeviceState.AnswerSmsConsent(true));
    }

    /// <summary>Turns the phone's network on or off.</summary>
    public static string SetOnline(bool online) => Act(() =>
    {
        DeviceState.NetworkConnected = online;
        DeviceConnectivity.Instance.SetOnline(online);
    });

    /// <summary>The phone itself acts (a switch, a broadcast, the system's audio focus) on its main thread.</summary>
    public static string Do(Action change) => Act(change);

    /// <summary>Presses a posted notification's action by its title, as the shade does (its PendingIntent);
    /// play and pause with no such action reach the media session's callback, as the system's media controls do.</summary>
    public static string Press(string action) => Act(() =>
    {
        var session = DeviceState.MediaSessions.LastOrDefault()?.SessionCallback;
        if (DeviceState.Notifications.Values.SelectMany(n => n.Actions).FirstOrDefault(a => string.Equals(a.Title, action, StringComparison.OrdinalIgnoreCase))?.ActionIntent is { } intent)
            intent.Send();
        else if (session is not null && action.Equals("play", StringComparison.OrdinalIgnoreCase))
            session.OnPlay();
        else if (session is not null && action.Equals("pause", StringComparison.OrdinalIgnoreCase))
            session.OnPause();
        else throw new InvalidOperationException($"No notification action '{action}'.");
    });

    /// <summary>The posted notifications (title, text, actions), as the notification shade lists them.</summary>
    public static string Shade() => string.Concat(DeviceState.Notifications.Values.Select(n =>
        $"Notification {ScreenWriter.Quote(n.ContentTitle ?? "")} {ScreenWriter.Quote(n.ContentText ?? "")}{string.Concat(n.Actions.Select(a => $" [{a.Title}]"))}\n"));

    /// <summary>Runs a command while watching the screen. Returns the texts shown during it and gone before and after it
    /// (a popup that opened and closed, a snackbar), a line for each popup or page they stood on, in order.</summary>
    public static List<string> Watch(Action command)
    {
        var before = ShownTexts().Select(t => t.Element).ToHashSet();
        var seen = new Dictionary<Element, (int Order, string Root, string Text)>();
        var done = false;
        var watcher = new Thread(() =>
        {
            while (!Volatile.Read(ref done) && IsBooted)
            {
                foreach (var (element, root, text) in ShownTexts())
                    seen[element] = (seen.TryGetValue(element, out var s) ? s.Order : seen.Count, root, text);
                Thread.Sleep(25);
            }
        }) { IsBackground = true };
        watcher.Start();
        try { command(); }
        finally
        {
            Volatile.Write(ref done, true);
            watcher.Join();
        }
        var after = ShownTexts().Select(t => t.Element).ToHashSet();
        var lines = new List<string>();
        string? lastRoot = null;
        foreach (var (element, (_, root, text)) in seen.Where(s => !before.Contains(s.Key) && !after.Contains(s.Key)).OrderBy(s => s.Value.Order))
        {
            if (root != lastRoot) lines.Add("shown: " + root);
            lines[^1] += " " + ScreenWriter.Quote(text);
            lastRoot = root;
        }
        return lines;
    }

    /// <summary>The elements with text on the screen now, with the popup or page they stand on.</summary>
    static List<(Element Element, string Root, string Text)> ShownTexts() => !IsBooted ? [] : OnMain(() =>
    {
        if (ScreenRoot() is not { } root) return [];
        var name = (root is Page ? "Page " : "Popup ") + root.GetType().Name;
        return ScreenWriter.Visible(root).Select(e => (e, name, ScreenWriter.TextOf(e) ?? "")).Where(t => t.Item3.Length > 0).ToList();
    });

    /// <summary>Lets the app run for ms milliseconds.</summary>
    public static string Wait(int ms)
    {
        Thread.Sleep(ms);
        return Act(() => { });
    }

    /// <summary>Waits until the screen shows the text (true) or the timeout passes (false).</summary>
    public static bool WaitFor(string text, int timeoutMs = 10000)
    {
        var found = WaitUntil(() => Screen().Contains(text, StringComparison.Ordinal), timeoutMs);
        _looper?.Settle();
        return found;
    }

    /// <summary>Closes the app as the system would (pause, destroy) and stops the main thread.</summary>
    public static void Quit()
    {
        var looper = _looper;
        if (looper is null) return;
        try
        {
            looper.Run(() =>
            {
                foreach (var activity in DeviceState.Activities.Reverse())
                    activity.Finish();
            });
            looper.Settle(50, 2000);
        }
        finally
        {
            looper.Stop();
            // The app's process is gone, and its dialogs and media sessions with it.
            if (PopupStackType()?.GetField("_shown", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) is System.Collections.IList shown)
                lock (shown) shown.Clear();
            lock (DeviceState.MediaSessions) DeviceState.MediaSessions.Clear();
            AlertDialog.Clear();
            _looper = null;
            HostPlatform.Current = null;
            DeviceState.MainDispatcher = null;
        }
    }

    /// <summary>Runs the action on the main thread and reads the screen once the app has settled.</summary>
    static string Act(Action action)
    {
        var looper = Looper();
        looper.Run(action);
        looper.Settle();
        return Screen();
    }

    // Reading the screen is not the app's work, so a command's settling does not wait for it.
    internal static T OnMain<T>(Func<T> func) => Looper().Run(func, Work.Background);

    /// <summary>What the user does on the app's screen; while the app is not running there is nothing to act on.</summary>
    static string ActOnApp(Action action) => OnMain(() => DeviceState.TopActivity is null) ? Screen() : Act(action);

    /// <summary>The device's back key after the activity's handlers: a shown toolkit popup takes it.</summary>
    internal static bool PopupBackPressed() => PopupStackType()?.GetMethod("BackPressed")?.Invoke(null, null) is true;

    static MainLooper Looper() => _looper ?? throw new InvalidOperationException("The device is not booted.");

    static bool WaitUntil(Func<bool> condition, int timeoutMs)
    {
        var end = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < end)
        {
            if (condition()) return true;
            Thread.Sleep(25);
        }
        return condition();
    }

    internal static Page? CurrentPage() => OnMain(() =>
    {
        var window = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault();
        var page = window?.Navigation.ModalStack.LastOrDefault() ?? window?.Page;
        return Shown(page);
    });

    static Page? Shown(Page? page) => page switch
    {
        Shell shell => Shown(shell.CurrentPage ?? (shell.CurrentItem?.CurrentItem?.CurrentItem as IShellContentController)?.GetOrCreateContent()),
        NavigationPage nav => Shown(nav.CurrentPage),
        TabbedPage tabs => Shown(tabs.CurrentPage),
        FlyoutPage flyout => Shown(flyout.IsPresented ? flyout.Flyout : flyout.Detail),
        _ => page,
    };

    static Type? PopupStackType() => AppDomain.CurrentDomain.GetAssemblies()
        .Select(a => a.GetType("CommunityToolkit.Maui.Views.PopupStack"))
        .FirstOrDefault(t => t is not null);

    /// <summary>The topmost shown popup (CommunityToolkit's popup stack), else the current page.</summary>
    internal static Element? ScreenRoot()
    {
        var stack = PopupStackType();
        if (stack?.GetProperty("Shown")?.GetValue(null) is System.Collections.IEnumerable shown
            && shown.Cast<Element>().LastOrDefault() is { } popup)
            return popup;
        return CurrentPage();
    }

    internal static Element Find(string name)
    {
        var root = ScreenRoot() ?? throw new InvalidOperationException("Nothing is on the screen.");
        var index = 1;
        var hash = name.LastIndexOf('#');
        if (hash > 0 && int.TryParse(name[(hash + 1)..], out var n)) { index = n; name = name[..hash]; }
        var visible = ScreenWriter.Visible(root).ToList();
        var names = ScreenWriter.Names(root);
        var matches = visible.Where(e => ScreenWriter.NameOf(e, names) == name).ToList();
        if (matches.Count == 0) matches = visible.Where(e => ScreenWriter.TextOf(e) == name).ToList();
        if (matches.Count < index) throw new InvalidOperationException($"No visible element '{name}' on the screen.");
        return matches[index - 1];
    }

    static bool _focusInstalled;

    /// <summary>Focus requests move the keyboard focus, as the platform view would.</summary>
    static void InstallFocus()
    {
        if (_focusInstalled) return;
        _focusInstalled = true;
        ViewHandler.ViewCommandMapper.AppendToMapping(nameof(IView.Focus), (handler, view, arg) =>
        {
            view.IsFocused = true;
            if (arg is FocusRequest request) request.TrySetResult(true);
        });
        ViewHandler.ViewCommandMapper.AppendToMapping(nameof(IView.Unfocus), (handler, view, arg) => view.IsFocused = false);
        DependencyService.Register<Microsoft.Maui.Controls.Internals.IFontNamedSizeService, NamedFontSizes>();
    }
}

/// <summary>Named font sizes ("Small", "Large"…) in Android's values, as the platform registers them.</summary>
#pragma warning disable CS0618
sealed class NamedFontSizes : Microsoft.Maui.Controls.Internals.IFontNamedSizeService
{
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Medium => 17, NamedSize.Large => 22,
        NamedSize.Body => 16, NamedSize.Caption => 12, NamedSize.Header => 96, NamedSize.Title => 24, NamedSize.Subtitle => 16,
        _ => 14,
    };
}
#pragma warning restore CS0618

static class Taps
{
    static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.NonPublic | BindingFlags.Instance)!;

    public static void Tap(Element element, string name)
    {
        if (element is VisualElement { IsEnabled: false }) throw new InvalidOperationException($"{name} is disabled.");
        switch (element)
        {
            case IButton button:
                button.Pressed();
                button.Released();
                button.Clicked();
                return;
            case CheckBox box:
                box.IsChecked = !box.IsChecked;
                return;
            case Switch toggle:
                toggle.IsToggled = !toggle.IsToggled;
                return;
            case RadioButton radio:
                radio.IsChecked = true;
                return;
        }

        // The touch reaches the element and then its parents, as Android dispatches it, until one handles it.
        for (Element? e = element, child = null; e is not null; child = e, e = e.Parent)
        {
            if (e is VisualElement { IsEnabled: false }) throw new InvalidOperationException($"{name} is disabled.");
            if (e is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault(g => g.NumberOfTapsRequired <= 1) is { } tap)
            {
                SendTapped.Invoke(tap, [view, new Func<IElement?, Microsoft.Maui.Graphics.Point?>(_ => null)]);
                return;
            }
            if (e is IButton button && e != element)
            {
                button.Clicked();
                return;
            }
            if (e is SelectableItemsView list && child is not null && list.SelectionMode != SelectionMode.None)
            {
                var item = child.BindingContext;
                if (list.SelectionMode == SelectionMode.Single) list.SelectedItem = item;
                else if (!list.SelectedItems.Contains(item)) list.SelectedItems.Add(item);
                return;
            }
            if (e is Page) break;
        }
        throw new InvalidOperationException($"Tapping {name} does nothing: no button, tap gesture or selectable list.");
    }
}

static class ScreenWriter
{
    static readonly Assembly[] MauiAssemblies = [typeof(Element).Assembly, typeof(IView).Assembly];

    public static string Write(Element? root)
    {
        if (root is null) return "(no screen)\n";
        var names = Names(root);
        var sb = new StringBuilder();
        var title = root is Page p && !string.IsNullOrEmpty(p.Title) ? $" \"{p.Title}\"" : "";
        sb.Append(root is Page ? "Page " : "Popup ").Append(root.GetType().Name).Append(title).Append('\n');
        Write(root, names, sb, 1);
        return sb.ToString();
    }

    static void Write(Element parent, Dictionary<Element, string> names, StringBuilder sb, int depth)
    {
        foreach (var child in Children(parent))
        {
            if (!IsShown(child)) continue;
            var name = NameOf(child, names);
            var text = Describe(child);
            var plainContainer = name is null && text.Length == 0 && !IsTappable(child)
                && child is Layout or Border or ContentView or ScrollView or BoxView or Frame or RefreshView or Image or ItemsView;
            var next = depth;
            if (!plainContainer)
            {
                sb.Append(' ', depth * 2).Append(child.GetType().Name);
                if (name is not null) sb.Append(" #").Append(name);
                if (text.Length > 0) sb.Append(' ').Append(text);
                sb.Append('\n');
                next = depth + 1;
            }
            Write(child, names, sb, next);
        }
    }

    static IEnumerable<Element> Children(Element e) => ((IElementController)e).LogicalChildren;

    static bool IsShown(Element e) => e is not VisualElement v || (v.IsVisible && v.Opacity > 0);

    /// <summary>The visible elements under root, depth first.</summary>
    public static IEnumerable<Element> Visible(Element root)
    {
        foreach (var c in Children(root))
        {
            if (!IsShown(c)) continue;
            yield return c;
            foreach (var d in Visible(c)) yield return d;
        }
    }

    /// <summary>x:Name of elements: the fields a XAML class holds for its named elements.</summary>
    public static Dictionary<Element, string> Names(Element root)
    {
        var names = new Dictionary<Element, string>();
        foreach (var owner in new[] { root }.Concat(Visible(root)))
        {
            for (var t = owner.GetType(); t is not null && !MauiAssemblies.Contains(t.Assembly); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (typeof(Element).IsAssignableFrom(f.FieldType) && !f.Name.Contains('<') && f.GetValue(owner) is Element e && e != owner)
                        names.TryAdd(e, f.Name);
        }
        return names;
    }

    public static string? NameOf(Element e, Dictionary<Element, string> names)
        => names.TryGetValue(e, out var n) ? n : string.IsNullOrEmpty(e.StyleId) ? null : e.StyleId;

    public static string? TextOf(Element e) => e switch
    {
        Label l => l.FormattedText is { } f ? string.Concat(f.Spans.Select(s => s.Text)) : l.Text,
        Button b => b.Text,
        InputView i => i.Text,
        RadioButton r => r.Content?.ToString(),
        Picker p => p.SelectedItem?.ToString(),
        _ => null,
    };

    static string Describe(Element e)
    {
        var parts = new List<string>();
        var text = TextOf(e);
        if (!string.IsNullOrEmpty(text)) parts.Add(Quote(text));
        switch (e)
        {
            case Entry entry when !string.IsNullOrEmpty(entry.Placeholder): parts.Add("placeholder=" + Quote(entry.Placeholder)); break;
            case Editor editor when !string.IsNullOrEmpty(editor.Placeholder): parts.Add("placeholder=" + Quote(editor.Placeholder)); break;
            case CheckBox box: parts.Add(box.IsChecked ? "[checked]" : "[unchecked]"); break;
            case Switch toggle: parts.Add(toggle.IsToggled ? "[on]" : "[off]"); break;
            case ActivityIndicator a: if (a.IsRunning) parts.Add("[running]"); break;
            case ProgressBar bar: parts.Add($"[{bar.Progress:P0}]"); break;
            case Slider slider: parts.Add($"[{slider.Value:0.##}/{slider.Maximum:0.##}]"); break;
        }
        if (e is Entry { IsPassword: true } && parts.Count > 0 && !string.IsNullOrEmpty(TextOf(e))) parts[0] = Quote(new string('•', TextOf(e)!.Length));
        if (IsTappable(e) && e is not IButton) parts.Add("[tap]");
        if (e is VisualElement { IsEnabled: false }) parts.Add("[disabled]");
        return string.Join(' ', parts);
    }

    static bool IsTappable(Element e) => e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

    internal static string Quote(string s) => "\"" + s.Replace("\n", "\\n") + "\"";
}
