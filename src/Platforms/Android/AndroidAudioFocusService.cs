/*
 * Requests and releases Android audio focus for music playback and passes the system's focus
 * changes on through static events. From Android 8.0 (API 26) on, RequestFocus builds one
 * AudioFocusRequest on first use and reuses it; before that it uses the stream-based call.
 * AbandonFocus withdraws focus through the matching path. _hasFocus and _focusPending record
 * whether focus is held or a delayed grant is still outstanding. OnAudioFocusChange updates both
 * flags as callbacks arrive on the main looper.
 */
using Android.Media;
using Android.OS;

namespace MobApp.Platforms.Android;

public sealed class AndroidAudioFocusService : Java.Lang.Object, MobApp.Services.IAudioFocusService, AudioManager.IOnAudioFocusChangeListener
{
    private readonly AudioManager _audioManager;
    private AudioFocusRequestClass? _focusRequest;
    private bool _hasFocus;
    // A delayed request the system has not granted yet; abandoning must withdraw it too.
    private bool _focusPending;

    /// <summary>
    /// Static, so a subscriber hears changes from every instance. Transient losses raise their own
    /// event and leave _hasFocus set.
    /// </summary>
    public static event Action? FocusLost;
    public static event Action? FocusLostTransient;
    public static event Action? FocusGained;

    public AndroidAudioFocusService()
    {
        var context = global::Android.App.Application.Context;
        _audioManager = (AudioManager)context.GetSystemService(global::Android.Content.Context.AudioService)!;
    }

    /// <summary>
    /// Returns true only for an immediate grant. A delayed answer returns false but is kept as
    /// pending, so a later Gain callback can complete it and AbandonFocus can still withdraw it.
    /// </summary>
    public bool RequestFocus()
    {
        if (_hasFocus)
            return true;

        var result = AudioFocusRequest.Failed;
        if (OperatingSystem.IsAndroidVersionAtLeast(26))
        {
            // Built once and reused, so AbandonFocus can pass the same request object that was
            // granted.
            _focusRequest ??= new AudioFocusRequestClass.Builder(AudioFocus.Gain)
                .SetAudioAttributes(new AudioAttributes.Builder()
                    .SetUsage(AudioUsageKind.Media)!
                    .SetContentType(AudioContentType.Music)!
                    .Build())
                .SetOnAudioFocusChangeListener(this, new Handler(Looper.MainLooper!))
                .SetAcceptsDelayedFocusGain(true)
                .Build();
            result = _audioManager.RequestAudioFocus(_focusRequest);
        }
        else
        {
            result = _audioManager.RequestAudioFocus(this, global::Android.Media.Stream.Music, AudioFocus.Gain);
        }

        _hasFocus = result == AudioFocusRequest.Granted;
        _focusPending = result == AudioFocusRequest.Delayed;
        return _hasFocus;
    }

    public void AbandonFocus()
    {
        // Nothing to withdraw when focus is neither held nor pending.
        if (!_hasFocus && !_focusPending)
            return;

        if (OperatingSystem.IsAndroidVersionAtLeast(26) && _focusRequest is not null)
            _audioManager.AbandonAudioFocusRequest(_focusRequest);
        else
            _audioManager.AbandonAudioFocus(this);

        _hasFocus = false;
        _focusPending = false;
    }

    public bool IsVoiceCommunicationActive()
    {
        var mode = _audioManager.Mode;
        // True while the device is ringing or in a phone or communication call.
        return mode is Mode.Ringtone or Mode.InCall or Mode.InCommunication;
    }

    public void OnAudioFocusChange(AudioFocus focusChange)
    {
        switch (focusChange)
        {
            case AudioFocus.LossTransient:
            case AudioFocus.LossTransientCanDuck:
                FocusLostTransient?.Invoke();
                break;

            case AudioFocus.Loss:
                _hasFocus = false;
                FocusLost?.Invoke();
                break;

            case AudioFocus.Gain:
                _hasFocus = true;
                _focusPending = false;
                FocusGained?.Invoke();
                break;
        }
    }
}
