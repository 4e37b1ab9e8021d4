using Android.Content;
using Android.OS;
using Android.Views;
using MobApp.Services;
using Microsoft.Maui.ApplicationModel;

namespace MobApp.Platforms.Android;

/// <summary>
/// Buffers track info until a non-zero duration is known, then forwards everything to
/// MediaPlaybackService as intent extras; the cached position, duration and play state are resent
/// with every update.
/// </summary>
public class AndroidMediaNotificationService : IMediaNotificationService
{
    private readonly global::Android.Content.Context _context;
    private bool _showPending;
    private bool _pendingIsPlaying;
    private string? _pendingCoverImageUrl;
    private string _pendingTitle = string.Empty;
    private string _pendingArtist = string.Empty;
    private long _lastPositionMs;
    private long _lastDurationMs;
    private bool _lastIsPlaying;

    public AndroidMediaNotificationService()
    {
        _context = global::Android.App.Application.Context;
    }

    /// <summary>
    /// Shows the media notification with the given track info.
    /// </summary>
    public void Show(string title, string artist, bool isPlaying, string? coverImageUrl = null)
    {
        RequestPostNotificationsPermission();
        // Another track's position and duration are not this one's, so its SHOW waits for its own.
        if (title != _pendingTitle || coverImageUrl != _pendingCoverImageUrl)
        {
            _lastPositionMs = 0;
            _lastDurationMs = 0;
        }
        _pendingTitle = title;
        _pendingArtist = artist;
        _pendingIsPlaying = isPlaying;
        _lastIsPlaying = isPlaying;
        _pendingCoverImageUrl = coverImageUrl;

        // A SHOW is sent only once duration is positive, so the notification never starts with a
        // zero-length progress bar.
        if (_lastDurationMs > 0)
        {
            _showPending = false;
            SendShowIntent();
        }
        else
        {
            // Duration not yet known — wait for UpdatePosition to carry it
            _showPending = true;
        }
    }

    /// <summary>
    /// Toggles between 'now playing' and 'paused' notification states.
    /// </summary>
    public void UpdatePlaybackState(bool isPlaying)
    {
        _pendingIsPlaying = isPlaying;
        _lastIsPlaying = isPlaying;
        // While a SHOW is deferred, only the cached state changes; the deferred SHOW picks up
        // _pendingIsPlaying when it finally goes out.
        if (_showPending)
            return; // Show() already carries isPlaying

        SendServiceIntent(intent =>
        {
            intent.PutExtra("extra_is_playing", isPlaying);
            intent.PutExtra("extra_position_ms", _lastPositionMs);
            intent.PutExtra("extra_duration_ms", _lastDurationMs);
        });
    }

    /// <summary>
    /// Updates the playback position so the notification's progress bar and timers stay in sync.
    /// </summary>
    public void UpdatePosition(TimeSpan position, TimeSpan duration)
    {
        _lastPositionMs = (long)position.TotalMilliseconds;
        _lastDurationMs = (long)duration.TotalMilliseconds;

        // A zero duration keeps the SHOW deferred and sends nothing, so position-only updates are
        // dropped until duration arrives.
        if (_showPending)
        {
            // Now that duration is known, send the deferred SHOW
            if (_lastDurationMs > 0)
            {
                _showPending = false;
                SendShowIntent();
            }
            return;
        }

        SendServiceIntent(intent =>
        {
            intent.PutExtra("extra_is_playing", _lastIsPlaying);
            intent.PutExtra("extra_position_ms", _lastPositionMs);
            intent.PutExtra("extra_duration_ms", _lastDurationMs);
        });
    }

    public void Dispose()
    {
        // Reset cached values so a future Show() starts fresh instead of
        // sending position/duration from the previous track.
        _showPending = false;
        _lastPositionMs = 0;
        _lastDurationMs = 0;
        _lastIsPlaying = false;
        _pendingTitle = string.Empty;
        _pendingArtist = string.Empty;
        _pendingIsPlaying = false;
        _pendingCoverImageUrl = null;

        // The STOP action goes through StopService rather than a start call, so it does not bring
        // the service back to the foreground.
        var stopIntent = new Intent(_context, typeof(MediaPlaybackService));
        stopIntent.SetAction("ir.fenrovia.app.ACTION_STOP");
        _context.StopService(stopIntent);
    }

    private void SendShowIntent()
    {
        // Keep _lastIsPlaying in sync with the pending state we're sending
        _lastIsPlaying = _pendingIsPlaying;

        SendServiceIntent(intent =>
        {
            intent.PutExtra("extra_title", _pendingTitle);
            intent.PutExtra("extra_artist", _pendingArtist);
            intent.PutExtra("extra_is_playing", _pendingIsPlaying);
            intent.PutExtra("extra_position_ms", _lastPositionMs);
            intent.PutExtra("extra_duration_ms", _lastDurationMs);
            // Sent even when empty, so a track without a cover does not keep the previous one's.
            intent.PutExtra("extra_cover_image_url", _pendingCoverImageUrl ?? string.Empty);
        });
    }

    /// <summary>
    /// Every update restarts the service with ACTION_UPDATE; the service is expected to take the
    /// extras from each start call.
    /// </summary>
    private void SendServiceIntent(Action<Intent> configure)
    {
        var intent = new Intent(_context, typeof(MediaPlaybackService));
        intent.SetAction("ir.fenrovia.app.ACTION_UPDATE");
        configure(intent);

        // Android 8+ requires startForegroundService for services that will call startForeground.
        if (OperatingSystem.IsAndroidVersionAtLeast(26))
            _context.StartForegroundService(intent);
        else
            _context.StartService(intent);
    }

    /// <summary>
    /// Before Android 13 the notification permission is granted at install time, so there is
    /// nothing to ask for.
    /// </summary>
    private static void RequestPostNotificationsPermission()
    {
        if (!OperatingSystem.IsAndroidVersionAtLeast(33))
            return;

        // Permission prompts must run on the UI thread; the call itself returns before the user
        // answers.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            var status = await Permissions.CheckStatusAsync<Permissions.PostNotifications>();
            if (status != PermissionStatus.Granted)
                await Permissions.RequestAsync<Permissions.PostNotifications>();
        });
    }
}
