// Stand-in for MAUI's Android handlers (renderers): every element gets a handler on the device's main thread.
using System.Collections;
using System.Collections.Specialized;
using Microsoft.Maui;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;

namespace DeviceHost;

/// <summary>The services a handler's MauiContext sees: the app's, with the device's dispatcher, animations, handlers and alert dialog.</summary>
sealed class HostServices(IServiceProvider inner, HostPlatform platform) : Microsoft.Extensions.DependencyInjection.IKeyedServiceProvider
{
    // The key MAUI asks a page's alert of before its own platform alerts.
    const string DisplayAlertKey = "Microsoft.Maui.Controls.DisplayAlert";

    public object? GetService(Type serviceType)
    {
        if (serviceType == typeof(IMauiHandlersFactory)) return platform.Handlers;
        if (serviceType == typeof(IDispatcher)) return platform.Dispatcher;
        if (serviceType == typeof(IAnimationManager)) return platform.Animations;
        if (serviceType == typeof(ITicker)) return platform.Animations.Ticker;
        return inner.GetService(serviceType);
    }

    public object? GetKeyedService(Type serviceType, object? serviceKey)
    {
        // Page alerts go to this in-process dialog instead of an Android AlertDialog.
        if (DisplayAlertKey.Equals(serviceKey) && serviceType == typeof(Func<Page, Microsoft.Maui.Controls.Internals.AlertArguments, Task<bool>>))
            return new Func<Page, Microsoft.Maui.Controls.Internals.AlertArguments, Task<bool>>(AlertDialog.Show);
        return (inner as Microsoft.Extensions.DependencyInjection.IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);
    }

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey)
        => GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No {serviceType} for key {serviceKey}.");
}

/// <summary>The system's alert dialog a page's DisplayAlert opens: in front of the app until one of its buttons or back closes it.</summary>
static class AlertDialog
{
    static (Microsoft.Maui.Controls.Internals.AlertArguments Args, TaskCompletionSource<bool> Result)? _shown;

    public static bool IsShown => _shown is not null;

    public static Task<bool> Show(Page page, Microsoft.Maui.Controls.Internals.AlertArguments args)
    {
        var result = new TaskCompletionSource<bool>();
        _shown = (args, result);
        return result.Task;
    }

    public static string Write()
    {
        var args = _shown!.Value.Args;
        var sb = new System.Text.StringBuilder("Alert ").Append(ScreenWriter.Quote(args.Title ?? "")).Append('\n');
        if (!string.IsNullOrEmpty(args.Message)) sb.Append("  Label ").Append(ScreenWriter.Quote(args.Message)).Append('\n');
        if (!string.IsNullOrEmpty(args.Accept)) sb.Append("  Button ").Append(ScreenWriter.Quote(args.Accept)).Append('\n');
        if (!string.IsNullOrEmpty(args.Cancel)) sb.Append("  Button ").Append(ScreenWriter.Quote(args.Cancel)).Append('\n');
        return sb.ToString();
    }

    /// <summary>Taps the dialog's button of that text: accept answers true, cancel false.</summary>
    public static void Tap(string text)
    {
        var args = _shown!.Value.Args;
        if (text == args.Accept) Close(true);
        else if (text == args.Cancel) Close(false);
        else throw new InvalidOperationException($"The alert has no button '{text}'.");
    }

    /// <summary>The app's process is gone, and its dialog with it.</summary>
    public static void Clear() => _shown = null;

    /// <summary>Back closes the dialog as its cancel button does.</summary>
    public static void Close(bool accepted)
    {
        var result = _shown?.Result;
        _shown = null;
        result?.TrySetResult(accepted);
    }
}

/// <summary>The device side shared by the MAUI Android layer: main thread, dispatcher, handlers.</summary>
sealed class HostPlatform
{
    public static HostPlatform? Current { get; set; }

    public MainLooper Looper { get; }
    public LooperDispatcher Dispatcher { get; }
    public AnimationManager Animations { get; }
    public HostHandlersFactory Handlers { get; private set; } = null!;

    public HostPlatform(MainLooper looper)
    {
        Looper = looper;
        Dispatcher = new LooperDispatcher(looper);
        Animations = new AnimationManager(new LooperTicker(looper));
    }

    public IMauiContext CreateContext(IServiceProvider services)
    {
        Handlers ??= new HostHandlersFactory(services.GetService(typeof(IMauiHandlersFactory)) as IMauiHandlersFactory);
        return new MauiContext(new HostServices(services, this));
    }

    /// <summary>Gives the element and every element below it a handler, and does so for elements added later.</summary>
    public static void Attach(Element root, IMauiContext context)
    {
        root.DescendantAdded += (_, e) => EnsureHandler(e.Element, context);
        EnsureHandler(root, context);
        foreach (var d in Descendants(root)) EnsureHandler(d, context);
    }

    public static void EnsureHandler(Element element, IMauiContext context)
    {
        if (element is IView view && element.Handler is null)
        {
            // A view whose handler fails is logged and left without one, where MAUI's ToHandler
            // lets the exception escape.
            try { view.ToHandler(context); }
            catch (Exception e) { Console.Error.WriteLine($"[device] no handler for {element.GetType().Name}: {e.Message}"); }
        }
    }

    public static IEnumerable<Element> Descendants(Element e)
    {
        foreach (var c in ((IElementController)e).LogicalChildren)
        {
            yield return c;
            foreach (var d in Descendants(c)) yield return d;
        }
    }
}

/// <summary>Picks the device's handler for MAUI's own controls; handlers the app or a library registered are kept.</summary>
sealed class HostHandlersFactory(IMauiHandlersFactory? inner) : IMauiHandlersFactory
{
    static readonly System.Reflection.Assembly[] MauiAssemblies =
        [typeof(ViewHandler).Assembly, typeof(Element).Assembly];

    public IElementHandler? GetHandler(Type type)
    {
        Type? registered = null;
        // Errors from the app's factory count as no registration.
        try { registered = inner?.GetHandlerType(type); } catch { }
        // Handlers from outside MAUI's own assemblies are used as registered, while MAUI's
        // controls get the device handlers below, the first matching type winning, so Entry,
        // Slider, navigation and items views are checked before the plain IView fallback.
        if (registered is not null && !MauiAssemblies.Contains(registered.Assembly))
            return inner!.GetHandler(type);

        if (typeof(IApplication).IsAssignableFrom(type)) return new HostApplicationHandler();
        if (typeof(IWindow).IsAssignableFrom(type)) return new HostWindowHandler();
        if (typeof(Entry).IsAssignableFrom(type)) return new HostEntryHandler();
        if (typeof(Slider).IsAssignableFrom(type)) return new HostSliderHandler();
        if (typeof(IStackNavigationView).IsAssignableFrom(type)) return new HostNavigationHandler();
        if (typeof(ItemsView).IsAssignableFrom(type)) return new HostItemsViewHandler();
        if (typeof(IView).IsAssignableFrom(type)) return new HostViewHandler();
        return null;
    }

    public IElementHandler? GetHandler<T>() where T : IElement => GetHandler(typeof(T));

    /// <summary>
    /// The type is found by building a handler and discarding it, not by looking up a registration.
    /// </summary>
    public Type? GetHandlerType(Type iview) => GetHandler(iview)?.GetType();

    public Microsoft.Maui.Hosting.IMauiHandlersCollection GetCollection() => inner!.GetCollection();

    public object? GetService(Type serviceType) => inner?.GetService(serviceType);
}

sealed class HostApplicationHandler : ApplicationHandler
{
    protected override object CreatePlatformElement() => (object?)Microsoft.Maui.MauiApplication.Current ?? new object();
}

sealed class HostWindowHandler : WindowHandler
{
    protected override object CreatePlatformElement() => (object?)Microsoft.Maui.MauiAppCompatActivity.Current ?? new object();
}

/// <summary>Plain view handler: the view takes part in the tree (MauiContext, Loaded, animations) without a platform view of its own.</summary>
class HostViewHandler : ViewHandler<IView, object>
{
    public HostViewHandler() : base(ViewMapper, ViewCommandMapper) { }

    protected override object CreatePlatformView() => new object();
}

/// <summary>Navigation page handler: a navigation request completes at once, as the platform's would after its transition.</summary>
sealed class HostNavigationHandler : ViewHandler<IStackNavigationView, object>
{
    static readonly PropertyMapper<IStackNavigationView, HostNavigationHandler> NavMapper = new(ViewMapper);
    static readonly CommandMapper<IStackNavigationView, HostNavigationHandler> NavCommands = new(ViewCommandMapper)
    {
        [nameof(IStackNavigation.RequestNavigation)] = (h, v, a) =>
        {
            // Finishing is posted to the dispatcher rather than run inline, so NavigationFinished
            // comes after the request call has returned, with no transition.
            if (a is NavigationRequest request)
                h.Dispatcher.Dispatch(() => v.NavigationFinished(request.NavigationStack));
        },
    };

    public HostNavigationHandler() : base(NavMapper, NavCommands) { }

    IDispatcher Dispatcher => HostPlatform.Current!.Dispatcher;

    protected override object CreatePlatformView() => new object();
}

/// <summary>Entry handler whose platform view is an EditText, so EntryHandler's mappers (and the app's) run on it; text flows both ways.</summary>
sealed class HostEntryHandler : EntryHandler
{
    readonly TextSync _sync;

    public HostEntryHandler() => _sync = new TextSync(this);

    protected override object CreatePlatformView() => new Android.Widget.EditText(Android.App.Application.Context);

    protected override void ConnectHandler(object platformView)
    {
        base.ConnectHandler(platformView);
        var edit = (Android.Widget.EditText)platformView;
        edit.Text = VirtualView.Text;
        edit.AddTextChangedListener(_sync);
        ((BindableObject)VirtualView).PropertyChanged += _sync.OnEntryChanged;
    }

    protected override void DisconnectHandler(object platformView)
    {
        ((Android.Widget.EditText)platformView).RemoveTextChangedListener(_sync);
        ((BindableObject)VirtualView).PropertyChanged -= _sync.OnEntryChanged;
        base.DisconnectHandler(platformView);
    }

    sealed class TextSync(HostEntryHandler handler) : Java.Lang.Object, Android.Text.ITextWatcher
    {
        public void OnEntryChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Entry.Text) && handler.PlatformView is Android.Widget.EditText edit
                && (edit.Text ?? "") != (handler.VirtualView.Text ?? ""))
                edit.Text = handler.VirtualView.Text;
        }

        public void AfterTextChanged(Android.Text.IEditable? s)
        {
            // The view's current text: a watcher may have replaced it while this change was running.
            if (handler.PlatformView is Android.Widget.EditText edit && handler.VirtualView is { } entry
                && (entry.Text ?? "") != (edit.Text ?? ""))
                entry.Text = edit.Text ?? "";
        }

        public void BeforeTextChanged(Java.Lang.ICharSequence? s, int start, int count, int after) { }

        public void OnTextChanged(Java.Lang.ICharSequence? s, int start, int before, int count) { }
    }
}

/// <summary>Slider handler whose platform view is a SeekBar.</summary>
sealed class HostSliderHandler : SliderHandler
{
    protected override object CreatePlatformView() => new Android.Widget.SeekBar(Android.App.Application.Context);
}

/// <summary>CollectionView/CarouselView handler: realises every item's view from the template, as the list's adapter would.</summary>
sealed class HostItemsViewHandler : HostViewHandler
{
    INotifyCollectionChanged? _observed;
    readonly List<Element> _realized = new();

    protected override void ConnectHandler(object platformView)
    {
        base.ConnectHandler(platformView);
        if (VirtualView is ItemsView items)
        {
            items.PropertyChanged += OnPropertyChanged;
            Realize(items);
        }
    }

    protected override void DisconnectHandler(object platformView)
    {
        if (VirtualView is ItemsView items) items.PropertyChanged -= OnPropertyChanged;
        Observe(null);
        base.DisconnectHandler(platformView);
    }

    void OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is ItemsView items && e.PropertyName is nameof(ItemsView.ItemsSource) or nameof(ItemsView.ItemTemplate)
            or nameof(ItemsView.EmptyView) or "Header" or "Footer")
            Realize(items);
    }

    void Observe(INotifyCollectionChanged? source)
    {
        if (_observed is not null) _observed.CollectionChanged -= OnCollectionChanged;
        _observed = source;
        if (_observed is not null) _observed.CollectionChanged += OnCollectionChanged;
    }

    void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (VirtualView is ItemsView items) Realize(items);
    }

    void Realize(ItemsView items)
    {
        // Every item's view is created at once and kept as a logical child, unlike Android's
        // RecyclerView, which builds views only for visible items and recycles them.
        foreach (var old in _realized) items.RemoveLogicalChild(old);
        _realized.Clear();
        Observe(items.ItemsSource as INotifyCollectionChanged);

        if (items is StructuredItemsView s && ViewFor(s.Header, s.HeaderTemplate, s) is { } header) Add(items, header);

        var any = false;
        if (items.ItemsSource is IEnumerable source)
        {
            foreach (var item in source.Cast<object?>().ToList())
            {
                any = true;
                var template = items.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, items) : items.ItemTemplate;
                Element view = template?.CreateContent() is View v ? v : new Label { Text = item?.ToString() };
                view.BindingContext = item;
                Add(items, view);
            }
        }
        if (!any && ViewFor(items.EmptyView, items.EmptyViewTemplate, items) is { } empty) Add(items, empty);

        if (items is StructuredItemsView f && ViewFor(f.Footer, f.FooterTemplate, f) is { } footer) Add(items, footer);
    }

    static Element? ViewFor(object? content, DataTemplate? template, ItemsView items)
    {
        if (content is null) return null;
        if (content is View v) return v;
        var view = template?.CreateContent() as View ?? new Label { Text = content.ToString() };
        view.BindingContext = content is string ? items.BindingContext : content;
        return view;
    }

    void Add(ItemsView items, Element view)
    {
        if (view.Parent == items) return;
        _realized.Add(view);
        items.AddLogicalChild(view);
    }
}
