/*
 * Runs a foreground media service that mirrors player state into a MediaSession and a media-style
 * notification. Each start intent merges its extras into the fields. RefreshSession pushes them as
 * metadata and playback state, and PostNotificationAsync goes foreground at once, then loads the
 * cover and posts again. Covers are cached by URL, and a load counter drops loads overtaken by
 * newer ones. Session callbacks and the notification button both end in
 * PlaybackBroadcastReceiver's static events.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Media;
using Android.Media.Session;
using Android.OS;
using AndroidX.Core.App;


namespace MobApp.Platforms.Android
{
    [Service(Exported = false, ForegroundServiceType = ForegroundService.TypeMediaPlayback)]
    public class MediaPlaybackService : Service
    {
        /// <summary>
        /// Extra keys read by OnStartCommand; an absent key leaves the matching field unchanged.
        /// </summary>
        public const string ExtraTitle = "extra_title";
        public const string ExtraArtist = "extra_artist";
        public const string ExtraIsPlaying = "extra_is_playing";
        public const string ExtraPositionMs = "extra_position_ms";
        public const string ExtraDurationMs = "extra_duration_ms";
        public const string ExtraCoverImageUrl = "extra_cover_image_url";
        public const string ActionUpdate = "ir.fenrovia.app.ACTION_UPDATE";
        public const string ActionStop = "ir.fenrovia.app.ACTION_STOP";

        /// <summary>
        /// StartForeground and Notify both use this id, so a later post replaces the foreground
        /// notification instead of adding one.
        /// </summary>
        private const int NotificationId = 7711;
        private const string ChannelId = "media_playback_channel";
        private const int AlbumArtTargetSizePx = 512;
        private MediaSession _mediaSession;

        private string _title = string.Empty;
        private string _artist = string.Empty;
        private bool _isPlaying;
        private long _positionMs;
        private long _durationMs;
        private string _coverImageUrl;

        /// <summary>
        /// Owned by the service and recycled when the cover changes and in OnDestroy;
        /// _cachedAlbumArtUrl is the URL it came from, compared with _coverImageUrl to detect a new
        /// cover.
        /// </summary>
        private Bitmap _cachedAlbumArt;
        private string _cachedAlbumArtUrl;
        // Counts art loads, so a load that a newer cover overtook can tell it is stale.
        private int _albumArtLoads;

        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        public override void OnCreate()
        {
            base.OnCreate();
            CreateNotificationChannel();
            // Android system reads the active MediaSession callback asynchronously via IPC,
            // so the callback must be set BEFORE Active = true is assigned.
            _mediaSession = new MediaSession(this, "MobAppNotification");
            _mediaSession.SetCallback(new MediaSessionCallback(), new Handler(Looper.MainLooper));
            _mediaSession.Active = true;
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            if (intent?.Action == ActionStop)
            {
                StopSelf();
                return StartCommandResult.NotSticky;
            }

            // Each field keeps its old value when its extra is missing: an intent carrying only
            // extra_is_playing = false pauses the state but keeps title, artist, cover and times.
            if (intent is not null)
            {
                _title = intent.GetStringExtra(ExtraTitle) ?? _title;
                _artist = intent.GetStringExtra(ExtraArtist) ?? _artist;
                _coverImageUrl = intent.GetStringExtra(ExtraCoverImageUrl) ?? _coverImageUrl;
                _isPlaying = intent.GetBooleanExtra(ExtraIsPlaying, _isPlaying);
                // long.MinValue marks an absent extra, so a real position or duration of 0 still
                // overwrites the field.
                var nextPosition = intent.GetLongExtra(ExtraPositionMs, long.MinValue);
                var nextDuration = intent.GetLongExtra(ExtraDurationMs, long.MinValue);
                if (nextPosition != long.MinValue)
                {
                    _positionMs = nextPosition;
                }
                if (nextDuration != long.MinValue)
                {
                    _durationMs = nextDuration;
                }
            }

            RefreshSession();
            // Not awaited, so OnStartCommand returns while the cover loads; posts can overlap,
            // which _albumArtLoads sorts out.
            _ = PostNotificationAsync();
            // NotSticky: after the process is killed, the system does not restart the service
            // without a new intent.
            return StartCommandResult.NotSticky;
        }

        public override void OnTaskRemoved(Intent rootIntent)
        {
            // User swiped the app away from recents. Stop active player on UI thread first,
            // then release media session / foreground notification, then stop the service.
            try
            {
                // On the main thread the shutdown runs directly; posting it and then waiting would
                // block the very thread the posted work needs.
                if (MainLooper is not null && Looper.MyLooper() == MainLooper)
                {
                    MobApp.Views.PlayerPage.ShutdownActivePlaybackForAppExit();
                }
                else
                {
                    using var done = new ManualResetEventSlim(false);
                    Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                    {
                        try
                        {
                            MobApp.Views.PlayerPage.ShutdownActivePlaybackForAppExit();
                        }
                        finally
                        {
                            done.Set();
                        }
                    });
                    // Waits at most two seconds; on timeout the teardown below goes ahead anyway.
                    done.Wait(TimeSpan.FromSeconds(2));
                }
            }
            catch
            {
            }

            // Each teardown step has its own catch, so a failure in one does not skip the later
            // ones or StopSelf.
            try
            {
                if (_mediaSession is not null)
                {
                    _mediaSession.Active = false;
                    _mediaSession.Release();
                    // With the session null, RefreshSession does nothing and BuildNotification
                    // returns null if a start intent still arrives.
                    _mediaSession = null;
                }
            }
            catch
            {
            }

            try
            {
                StopForeground(StopForegroundFlags.Remove);
            }
            catch
            {
            }

            StopSelf();
            base.OnTaskRemoved(rootIntent);
        }

        public override void OnDestroy()
        {
            // The null-conditional call covers OnTaskRemoved having already released and cleared
            // the session.
            _mediaSession?.Release();
            _mediaSession = null;
            _cachedAlbumArt?.Recycle();
            _cachedAlbumArt = null;
            StopForeground(StopForegroundFlags.Remove);
            base.OnDestroy();
        }

        /// <summary>
        /// Pushes title, artist, duration, any cached art and the playback state with its allowed
        /// actions to the session.
        /// </summary>
        private void RefreshSession()
        {
            if (_mediaSession is null)
            {
                return;
            }

            if (!_mediaSession.Active)
            {
                _mediaSession.Active = true;
            }

            var metadataBuilder = new MediaMetadata.Builder()
                .PutString(MediaMetadata.MetadataKeyTitle, _title)
                .PutString(MediaMetadata.MetadataKeyArtist, _artist)
                .PutLong(MediaMetadata.MetadataKeyDuration, _durationMs > 0 ? _durationMs : -1);

            if (_cachedAlbumArt is not null)
            {
                metadataBuilder.PutBitmap(MediaMetadata.MetadataKeyAlbumArt, _cachedAlbumArt);
                metadataBuilder.PutBitmap(MediaMetadata.MetadataKeyArt, _cachedAlbumArt);
            }

            _mediaSession.SetMetadata(metadataBuilder.Build());

            // Only what MediaSessionCallback handles: the player holds one product, so there is no
            // next or previous track to skip to.
            const long playbackActions = PlaybackState.ActionPlayPause
                                         | PlaybackState.ActionPlay
                                         | PlaybackState.ActionPause
                                         | PlaybackState.ActionStop
                                         | PlaybackState.ActionSeekTo;

            var state = new PlaybackState.Builder()
                .SetActions(playbackActions)
                .SetState(_isPlaying ? PlaybackStateCode.Playing : PlaybackStateCode.Paused, _positionMs >= 0 ? _positionMs : 0, _isPlaying ? 1f : 0f)
                .Build();
            _mediaSession.SetPlaybackState(state);
        }

        /// <summary>
        /// Goes foreground with the current fields before any await; then, only if the cover URL
        /// changed, loads the new art and posts again.
        /// </summary>
        private async Task PostNotificationAsync()
        {
            var initialNotification = BuildNotification();
            if (initialNotification is null)
            {
                return;
            }

            StartForegroundNow(initialNotification);

            // The URL is recorded and the old bitmap dropped before loading, so an overlapping
            // call with the same URL sees no change and does not load it twice.
            var artChanged = _coverImageUrl != _cachedAlbumArtUrl;
            if (artChanged)
            {
                _cachedAlbumArtUrl = _coverImageUrl;
                _cachedAlbumArt?.Recycle();
                _cachedAlbumArt = null;
                // Example: covers A then B requested quickly; A's load takes number 1 and B's
                // takes 2, so when A finishes, 1 differs from the counter 2 and A's bitmap is
                // recycled.
                var load = ++_albumArtLoads;
                Bitmap art = null;
                try
                {
                    // Any load failure leaves art null, which still counts as a change and clears
                    // the old cover below.
                    art = await LoadBitmapAsync(_coverImageUrl);
                }
                catch
                {
                }

                // A newer cover was asked for while this one loaded: its own load posts the art.
                if (load != _albumArtLoads)
                {
                    art?.Recycle();
                    return;
                }

                _cachedAlbumArt = art;
            }

            // A second notification is posted when art exists, or when the previous art was
            // dropped, so neither the session nor the notification keeps an earlier track's cover.
            if (_cachedAlbumArt is not null || artChanged)
            {
                RefreshSession();
                var notificationWithArt = BuildNotification();
                if (notificationWithArt is null)
                {
                    return;
                }

                // Notify with the foreground id swaps the notification in place without calling
                // StartForeground again.
                var manager = (NotificationManager)GetSystemService(NotificationService);
                manager?.Notify(NotificationId, notificationWithArt);
            }
        }

        private void StartForegroundNow(Notification notification)
        {
            // The overload taking a service type exists from API 29; older versions start
            // foreground without one.
            if ((int)Build.VERSION.SdkInt >= (int)BuildVersionCodes.Q)
            {
                StartForeground(NotificationId, notification, ForegroundService.TypeMediaPlayback);
            }
            else
            {
                StartForeground(NotificationId, notification);
            }
        }

        /// <summary>
        /// Returns null once the session is gone, because the media style needs its token; callers
        /// then post nothing.
        /// </summary>
        private Notification BuildNotification()
        {
            if (_mediaSession is null)
            {
                return null;
            }

            var context = ApplicationContext;
            // Immutable exists only from API 23; UpdateCurrent lets a reused PendingIntent take
            // the new intent.
            var pendingIntentFlags = (int)Build.VERSION.SdkInt >= (int)BuildVersionCodes.M
                ? PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent
                : PendingIntentFlags.UpdateCurrent;

            // Explicit intent to PlaybackBroadcastReceiver: the button shows Pause while playing
            // and Play while paused, sending the matching action.
            var actionIntent = new Intent(_isPlaying ? PlaybackBroadcastReceiver.ActionPause : PlaybackBroadcastReceiver.ActionPlay, null,
                context, typeof(PlaybackBroadcastReceiver));
            var requestCode = _isPlaying ? 11 : 10;
            var actionPendingIntent = PendingIntent.GetBroadcast(context, requestCode, actionIntent, pendingIntentFlags);

            var actionIconResId = _isPlaying ? global::Android.Resource.Drawable.IcMediaPause : global::Android.Resource.Drawable.IcMediaPlay;
            var action = new Notification.Action.Builder(
                    Icon.CreateWithResource(context, actionIconResId),
                    _isPlaying ? "Pause" : "Play",
                    actionPendingIntent)
                .Build();

            // The launch intent is assumed to exist; SingleTop with ClearTop brings back the
            // running activity instead of stacking a new one.
            var launchIntent = context.PackageManager.GetLaunchIntentForPackage(context.PackageName)!
                .SetFlags(ActivityFlags.SingleTop | ActivityFlags.ClearTop);
            var contentPendingIntent = PendingIntent.GetActivity(context, 1, launchIntent, pendingIntentFlags);

            // Ongoing only while playing, so a paused notification can be swiped away; the compact
            // view shows action 0, the play/pause button, which is the only action added.
            var builder = new Notification.Builder(context, ChannelId)
                .SetContentTitle(_title)
                .SetContentText(_artist)
                .SetSmallIcon(Resource.Drawable.logo)
                .SetContentIntent(contentPendingIntent)
                .SetOngoing(_isPlaying)
                .SetVisibility(NotificationVisibility.Public)
                .SetColor(global::Android.Graphics.Color.ParseColor("#350066"))
                .SetColorized(true)
                .SetStyle(
                    new Notification.MediaStyle()
                        .SetMediaSession(_mediaSession.SessionToken)
                        .SetShowActionsInCompactView(0))
                .AddAction(action);

            // Without cached art there is no large icon, so a previous cover is not shown.
            if (_cachedAlbumArt is not null)
            {
                builder.SetLargeIcon(_cachedAlbumArt);
            }

            return builder.Build();
        }

        /// <summary>
        /// http and https URLs are downloaded; anything else is treated as a file URI or path.
        /// Every failure, an undecodable image included, returns null.
        /// </summary>
        private static async Task<Bitmap> LoadBitmapAsync(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }

            try
            {
                if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    using var client = new System.Net.Http.HttpClient();
                    using var response = await client.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();
                    var data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    return ScaleBitmapForAlbumArt(BitmapFactory.DecodeByteArray(data, 0, data.Length));
                }

                var localPath = ResolveLocalImagePath(url);
                if (localPath is null)
                {
                    return null;
                }

                return ScaleBitmapForAlbumArt(await Task.Run(() => BitmapFactory.DecodeFile(localPath)).ConfigureAwait(false));
            }
            catch (System.Net.Http.HttpRequestException)
            {
                return null;
            }
            catch
            {
                return null;
            }
        }

        private static string ResolveLocalImagePath(string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && uri.Scheme == Uri.UriSchemeFile
                && File.Exists(uri.LocalPath))
            {
                return uri.LocalPath;
            }

            if (!File.Exists(url))
            {
                return null;
            }

            return url;
        }

        /// <summary>
        /// Scales so the longest edge is 512 px, keeping the aspect ratio: 1024×768 becomes
        /// 512×384, while 300×200 is returned as is. Max(1, …) keeps a thin side from reaching 0,
        /// so 4000×4 gives 512×1.
        /// </summary>
        private static Bitmap ScaleBitmapForAlbumArt(Bitmap source)
        {
            if (source is null)
            {
                return null;
            }

            var largestEdge = Math.Max(source.Width, source.Height);
            if (largestEdge <= AlbumArtTargetSizePx)
            {
                return source;
            }

            var scale = (float)AlbumArtTargetSizePx / largestEdge;
            var targetWidth = Math.Max(1, (int)(source.Width * scale));
            var targetHeight = Math.Max(1, (int)(source.Height * scale));
            var scaled = Bitmap.CreateScaledBitmap(source, targetWidth, targetHeight, true);
            // CreateScaledBitmap can return the source itself; recycling it then would destroy the
            // result.
            if (!ReferenceEquals(scaled, source))
            {
                source.Recycle();
            }

            return scaled;
        }

        private void CreateNotificationChannel()
        {
            // Notification channels exist only from API 26; older versions need none.
            if ((int)Build.VERSION.SdkInt < (int)BuildVersionCodes.O)
            {
                return;
            }

            var channel = new NotificationChannel(ChannelId, "Media Playback", NotificationImportance.Low)
            {
                Description = "Audio playback controls"
            };
            var manager = (NotificationManager)GetSystemService(NotificationService);
            manager?.CreateNotificationChannel(channel);
        }

        /// <summary>
        /// Runs on the main-looper handler given in OnCreate and forwards each control to
        /// PlaybackBroadcastReceiver's static events, so session and notification controls reach
        /// the same subscribers.
        /// </summary>
        private class MediaSessionCallback : MediaSession.Callback
        {
            public override void OnPlay()
            {
                PlaybackBroadcastReceiver.RaisePlay();
            }

            public override void OnPause()
            {
                PlaybackBroadcastReceiver.RaisePause();
            }

            public override void OnSeekTo(long posMs)
            {
                PlaybackBroadcastReceiver.RaiseSeek(posMs);
            }

            // The player has no stop of its own short of closing: a stop pauses it.
            public override void OnStop()
            {
                PlaybackBroadcastReceiver.RaisePause();
            }
        }
    }
}
