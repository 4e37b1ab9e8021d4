// Stand-in for CommunityToolkit.Maui.Views.MediaElement: opens the media through its source, takes the duration from its header, and plays on a clock (position advances with Speed).
using System.Diagnostics;
using CommunityToolkit.Maui.Core.Primitives;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace CommunityToolkit.Maui.Views;

/// <summary>
/// No sound or picture is produced in this stub, unlike the toolkit's native players: the state and
/// Position come only from a header read for the duration and a stopwatch clock scaled by Speed.
/// </summary>
public class MediaElement : View
{
    public static readonly BindableProperty SourceProperty =
        BindableProperty.Create(nameof(Source), typeof(MediaSource), typeof(MediaElement),
            propertyChanged: (b, _, _) => ((MediaElement)b).Open());

    public static readonly BindableProperty SpeedProperty =
        BindableProperty.Create(nameof(Speed), typeof(double), typeof(MediaElement), 1.0,
            propertyChanging: (b, _, _) => ((MediaElement)b).Reanchor());

    static readonly BindablePropertyKey CurrentStatePropertyKey =
        BindableProperty.CreateReadOnly(nameof(CurrentState), typeof(MediaElementState), typeof(MediaElement), MediaElementState.None);
    public static readonly BindableProperty CurrentStateProperty = CurrentStatePropertyKey.BindableProperty;

    static readonly BindablePropertyKey DurationPropertyKey =
        BindableProperty.CreateReadOnly(nameof(Duration), typeof(TimeSpan), typeof(MediaElement), TimeSpan.Zero);
    public static readonly BindableProperty DurationProperty = DurationPropertyKey.BindableProperty;

    static readonly BindablePropertyKey PositionPropertyKey =
        BindableProperty.CreateReadOnly(nameof(Position), typeof(TimeSpan), typeof(MediaElement), TimeSpan.Zero);
    public static readonly BindableProperty PositionProperty = PositionPropertyKey.BindableProperty;

    static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(100);

    // Position = _anchor + (time since _anchorTicks) * Speed while playing; _anchor otherwise.
    TimeSpan _anchor;
    long _anchorTicks;
    bool _playWhenOpened;
    CancellationTokenSource? _opening;
    IDispatcherTimer? _timer;

    public event EventHandler<MediaStateChangedEventArgs>? StateChanged;
    public event EventHandler<MediaPositionChangedEventArgs>? PositionChanged;
    public event EventHandler? MediaOpened;
    public event EventHandler? MediaEnded;
    public event EventHandler<MediaFailedEventArgs>? MediaFailed;

    public MediaSource? Source
    {
        get => (MediaSource?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public double Speed
    {
        get => (double)GetValue(SpeedProperty);
        set => SetValue(SpeedProperty, value);
    }

    public MediaElementState CurrentState => (MediaElementState)GetValue(CurrentStateProperty);

    public TimeSpan Duration => (TimeSpan)GetValue(DurationProperty);

    public TimeSpan Position => CurrentState == MediaElementState.Playing ? Live() : _anchor;

    public void Play()
    {
        switch (CurrentState)
        {
            case MediaElementState.Opening:
                _playWhenOpened = true;
                return;
            case MediaElementState.Paused or MediaElementState.Stopped:
                if (Duration > TimeSpan.Zero && _anchor >= Duration)
                    _anchor = TimeSpan.Zero; // played to the end: start again
                _anchorTicks = Stopwatch.GetTimestamp();
                SetState(MediaElementState.Playing);
                StartTimer();
                return;
        }
    }

    public void Pause()
    {
        if (CurrentState == MediaElementState.Opening)
        {
            _playWhenOpened = false;
            return;
        }
        if (CurrentState != MediaElementState.Playing)
            return;
        _anchor = Live();
        StopTimer();
        SetState(MediaElementState.Paused);
        PublishPosition();
    }

    public void Stop()
    {
        _playWhenOpened = false;
        if (CurrentState is not (MediaElementState.Playing or MediaElementState.Paused))
            return;
        StopTimer();
        _anchor = TimeSpan.Zero;
        SetState(MediaElementState.Stopped);
        PublishPosition();
    }

    /// <summary>
    /// Only moves the clock anchor and completes at once, whereas the toolkit waits for the native
    /// player to finish seeking.
    /// </summary>
    public Task SeekTo(TimeSpan position, CancellationToken token = default)
    {
        if (position < TimeSpan.Zero)
            position = TimeSpan.Zero;
        if (Duration > TimeSpan.Zero && position > Duration)
            position = Duration;
        _anchor = position;
        _anchorTicks = Stopwatch.GetTimestamp();
        PublishPosition();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only WAV or MP3 headers are read here, and any other format ends in Failed and MediaFailed,
    /// unlike the toolkit, whose platform players open many more formats.
    /// </summary>
    void Open()
    {
        _opening?.Cancel();
        _opening = null;
        StopTimer();
        _playWhenOpened = false;
        _anchor = TimeSpan.Zero;
        SetValue(DurationPropertyKey, TimeSpan.Zero);
        PublishPosition();

        var source = Source;
        if (source is null)
        {
            SetState(MediaElementState.None);
            return;
        }

        SetState(MediaElementState.Opening);
        var cts = _opening = new CancellationTokenSource();
        var dispatcher = Dispatcher;
        _ = Task.Run(async () =>
        {
            TimeSpan duration = default;
            Exception? error = null;
            try { duration = await MediaHeader.ReadDurationAsync(source, cts.Token); }
            catch (Exception e) { error = e; }

            if (cts.IsCancellationRequested)
                return;
            void Finish()
            {
                if (cts.IsCancellationRequested)
                    return;
                _opening = null;
                if (error is not null)
                {
                    SetState(MediaElementState.Failed);
                    MediaFailed?.Invoke(this, new MediaFailedEventArgs(error.Message));
                    return;
                }
                SetValue(DurationPropertyKey, duration);
                MediaOpened?.Invoke(this, EventArgs.Empty);
                if (CurrentState != MediaElementState.Opening)
                    return;
                SetState(MediaElementState.Paused);
                if (_playWhenOpened)
                {
                    _playWhenOpened = false;
                    Play();
                }
            }
            if (dispatcher is null) Finish();
            else dispatcher.Dispatch(Finish);
        });
    }

    TimeSpan Live()
    {
        var elapsed = Stopwatch.GetElapsedTime(_anchorTicks);
        var position = _anchor + TimeSpan.FromTicks((long)(elapsed.Ticks * Speed));
        return Duration > TimeSpan.Zero && position > Duration ? Duration : position;
    }

    void Reanchor()
    {
        if (CurrentState != MediaElementState.Playing)
            return;
        _anchor = Live();
        _anchorTicks = Stopwatch.GetTimestamp();
    }

    void StartTimer()
    {
        if (_timer is null)
        {
            _timer = Dispatcher.CreateTimer();
            _timer.Interval = TickInterval;
            _timer.Tick += (_, _) => OnTick();
        }
        _timer.Start();
    }

    void StopTimer() => _timer?.Stop();

    void OnTick()
    {
        if (CurrentState != MediaElementState.Playing)
            return;
        var position = Live();
        if (Duration > TimeSpan.Zero && position >= Duration)
        {
            StopTimer();
            _anchor = Duration;
            PublishPosition();
            SetState(MediaElementState.Stopped);
            MediaEnded?.Invoke(this, EventArgs.Empty);
            return;
        }
        PublishPosition();
    }

    void PublishPosition()
    {
        var position = Position;
        SetValue(PositionPropertyKey, position);
        PositionChanged?.Invoke(this, new MediaPositionChangedEventArgs(position));
    }

    void SetState(MediaElementState state)
    {
        var previous = CurrentState;
        if (previous == state)
            return;
        SetValue(CurrentStatePropertyKey, state);
        StateChanged?.Invoke(this, new MediaStateChangedEventArgs(previous, state));
    }
}
