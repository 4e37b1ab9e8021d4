// Stand-in for Android's main looper and MAUI's Android dispatcher: one UI thread running a queue.
using Microsoft.Maui.Animations;
using Microsoft.Maui.Dispatching;

namespace DeviceHost;

/// <summary>What a queued item is, for knowing when a command's own work is done.</summary>
public enum Work
{
    /// <summary>The app's work, waited for.</summary>
    App,
    /// <summary>An animation frame: while audio plays (a player's endless animations), waited for only shortly after the app's work.</summary>
    Frame,
    /// <summary>A repeating timer's tick: while audio plays (the player's clock), not waited for.</summary>
    Tick,
    /// <summary>A read of the screen: not waited for.</summary>
    Background,
}

/// <summary>The device's one main thread: a queue of work run in order, also the thread's SynchronizationContext.</summary>
public sealed class MainLooper : SynchronizationContext
{
    const int FramesWaitedMs = 1000;

    readonly Queue<(Action Action, Work Kind)> _queue = new();
    readonly object _lock = new();
    readonly Thread _thread;
    bool _stopped;
    bool _postsWaited = true;
    int _running, _queuedWork;
    long _lastActiveTicks = Environment.TickCount64, _lastAppTicks = Environment.TickCount64;

    public static MainLooper? Current { get; private set; }

    /// <summary>Exceptions that escaped the app's code on the main thread (Android would crash).</summary>
    public static List<Exception> Crashes { get; } = new();

    public MainLooper()
    {
        _thread = new Thread(Loop) { Name = "main", IsBackground = true };
        Current = this;
        _thread.Start();
    }

    public bool IsMainThread => Thread.CurrentThread == _thread;

    // What a tick or frame that is not waited for posts (the player's clock updating its notification) is not waited for
    // either; what a read of the screen starts (a page it creates) is the app's work.
    public void Post(Action action) => Post(action, IsMainThread && !_postsWaited ? Work.Background : Work.App);

    public void Post(Action action, Work kind)
    {
        lock (_lock)
        {
            if (_stopped) return;
            _queue.Enqueue((action, kind));
            if (kind == Work.App) _queuedWork++;
            Monitor.Pulse(_lock);
        }
    }

    public override void Post(SendOrPostCallback d, object? state) => Post(() => d(state));

    public override void Send(SendOrPostCallback d, object? state) => Run(() => d(state));

    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Runs the action on the main thread and waits for it.</summary>
    public void Run(Action action, Work kind = Work.App)
    {
        if (IsMainThread) { action(); return; }
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            try { action(); done.SetResult(); }
            catch (Exception e) { done.SetException(e); }
        }, kind);
        done.Task.GetAwaiter().GetResult();
    }

    public T Run<T>(Func<T> func, Work kind = Work.App)
    {
        T result = default!;
        Run(() => { result = func(); }, kind);
        return result;
    }

    /// <summary>Waits until no app work is queued and none ran for idleMs (at most maxMs).</summary>
    public void Settle(int idleMs = 100, int maxMs = 10000)
    {
        var end = Environment.TickCount64 + maxMs;
        while (Environment.TickCount64 < end)
        {
            bool idle;
            lock (_lock)
                idle = _queuedWork == 0 && _running == 0 && Environment.TickCount64 - _lastActiveTicks >= idleMs;
            if (idle) return;
            Thread.Sleep(10);
        }
    }

    static bool AudioPlays()
    {
        lock (Android.App.DeviceState.MediaSessions)
            return Android.App.DeviceState.MediaSessions.Any(s => s.PlaybackState?.State == Android.Media.Session.PlaybackStateCode.Playing);
    }

    public void Stop()
    {
        lock (_lock) { _stopped = true; Monitor.Pulse(_lock); }
    }

    void Loop()
    {
        SetSynchronizationContext(this);
        while (true)
        {
            (Action Action, Work Kind) next;
            bool counted;
            lock (_lock)
            {
                while (_queue.Count == 0 && !_stopped) Monitor.Wait(_lock);
                if (_stopped) return;
                next = _queue.Dequeue();
                if (next.Kind == Work.App) _queuedWork--;
                counted = next.Kind switch
                {
                    Work.App => true,
                    Work.Frame => Environment.TickCount64 - _lastAppTicks < FramesWaitedMs || !AudioPlays(),
                    Work.Tick => !AudioPlays(),
                    _ => false,
                };
                if (counted) _running = 1;
                _postsWaited = counted || next.Kind == Work.Background;
            }
            try { next.Action(); }
            catch (Exception e)
            {
                Crashes.Add(e);
                Console.Error.WriteLine("[device] unhandled exception on main thread: " + e);
            }
            finally
            {
                if (counted)
                    lock (_lock)
                    {
                        _running = 0;
                        _lastActiveTicks = Environment.TickCount64;
                        if (next.Kind == Work.App) _lastAppTicks = _lastActiveTicks;
                    }
            }
        }
    }
}

sealed class LooperDispatcher(MainLooper looper) : IDispatcher
{
    public bool IsDispatchRequired => !looper.IsMainThread;

    public bool Dispatch(Action action) { looper.Post(action); return true; }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Timer? t = null;
        t = new Timer(_ => { t!.Dispose(); looper.Post(action); }, null, delay, Timeout.InfiniteTimeSpan);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new LooperTimer(looper);
}

sealed class LooperDispatcherProvider(LooperDispatcher dispatcher) : IDispatcherProvider
{
    public IDispatcher? GetForCurrentThread() => dispatcher;
}

sealed class LooperTimer(MainLooper looper, Work repeating = Work.Tick) : IDispatcherTimer
{
    Timer? _timer;
    int _generation;

    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning { get; private set; }
    public event EventHandler? Tick;

    public void Start()
    {
        Stop();
        IsRunning = true;
        var gen = ++_generation;
        var interval = Interval <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : Interval;
        var kind = IsRepeating ? repeating : Work.App;
        _timer = new Timer(_ => looper.Post(() =>
        {
            if (gen != _generation || !IsRunning) return;
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }, kind), null, interval, IsRepeating ? interval : Timeout.InfiniteTimeSpan);
    }

    public void Stop()
    {
        _generation++;
        IsRunning = false;
        _timer?.Dispose();
        _timer = null;
    }
}

/// <summary>Animation ticker firing on the main thread, as Android's Choreographer does.</summary>
sealed class LooperTicker(MainLooper looper) : ITicker
{
    readonly LooperTimer _timer = new(looper, Work.Frame) { Interval = TimeSpan.FromMilliseconds(16) };
    bool _hooked;

    public bool IsRunning => _timer.IsRunning;
    public bool SystemEnabled => true;
    public int MaxFps { get; set; } = 60;
    public Action? Fire { get; set; }

    public void Start()
    {
        if (!_hooked) { _timer.Tick += (_, _) => Fire?.Invoke(); _hooked = true; }
        if (!_timer.IsRunning) _timer.Start();
    }

    public void Stop() => _timer.Stop();
}
