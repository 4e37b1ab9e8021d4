using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Core.Primitives;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using MobApp.Services;
using MobApp.Utilities;

namespace MobApp.Views
{
    public partial class PlayerPage : BannerContentPage
    {
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            AppStartupState.SetPlayerPageActive(false);
            // Position must be saved before Stop, which would reset the native position that
            // FlushPlaybackPosition reads, and before the disappearing flag makes it skip.
            if (_isExplicitClose)
                FlushPlaybackPosition();
            _isDisappearing = true;
            Interlocked.Increment(ref _appearGeneration);
            // These generation counters are raised atomically. Any code that captured an earlier
            // value can compare it and see that the page has since left.
            Interlocked.Increment(ref _productDateFadeGen);
            // Cancels any pending navigation-transition wait, so code awaiting it gets a
            // cancellation instead of hanging, and drops the source so it is not reused.
            _navigationTransitionTcs?.TrySetCanceled();
            _navigationTransitionTcs = null;
            // The product id and storage service are copied to locals, so the background repair
            // uses the values as they stood when the page left.
            var productId = _productId;
            var storage = _fileStorageService;
            _ = Task.Run(async () =>
            {
                try
                {
                    // The manifest check runs off the UI thread. Download listeners are notified
                    // only when the check reports that it changed something.
                    var changed = await storage
                        .EnsureManifestConsistencyAsync(productId)
                        .ConfigureAwait(false);
                    if (changed)
                        LocalStorageEvents.NotifyDownloadsChanged();
                }
                catch
                {
                    // Manifest repair is best-effort.
                }
            });
            if (_isExplicitClose)
            {
                // The playback session id moves on only for an explicit close. Leaving without
                // closing keeps the same session.
                Interlocked.Increment(ref _playbackSessionId);
            }

            // The flag makes sure the handler is removed at most once, even if the page disappears
            // more than once.
            if (_connectivitySubscribed)
            {
                _connectivitySubscribed = false;
                ResolveConnectivityState().PropertyChanged -= OnConnectivityChanged;
            }

            // These stops run on every disappearance, explicit or not, because timers, animations
            // and monitors only serve the visible page.
            StopProgressTimer();
            StopPlaybackAnimations();
            StopInitialLoadingWave();
            StopAllPoorConnectionMonitors();
            ReleaseKeepScreenOnSession();
            // Without an explicit close, the player, notification, audio focus and noisy receiver
            // stay as they are. Only an explicit close stops and releases them.
            if (_isExplicitClose)
            {
                _playbackStartRequested = false;
                AudioPlayer.Stop();
                _playbackStateService?.EndSession(_productId);
                CancelAutoStart();

                // The static reference is cleared only while it still points at this instance, so
                // a newer PlayerPage that registered itself is left alone.
                if (_activePage?.TryGetTarget(out var active) == true && ReferenceEquals(active, this))
                {
                    _activePage = null;
                }

                HideDownloadProgress();
                HideInitialLoadingImmediate();
                HideMediaErrorBadgeImmediate();
                // Both flags are read before StopLocalMediaProxy runs, so the cleanup decision
                // uses the values as they stood during the session.
                var proxyCommittedFull = _proxyReportedFullyCommitted;
                var createdProxyDuringSession = _proxyStartedThisSession;
                StopLocalMediaProxy();
                // A file the proxy created in this session that was neither reported fully
                // committed nor counts as downloaded is treated as partial. It is deleted and
                // listeners are told.
                if (createdProxyDuringSession && !proxyCommittedFull && !_fileStorageService.IsFileDownloaded(_productId))
                {
                    _fileStorageService.DeleteFileIfExists(_productId);
                    LocalStorageEvents.NotifyDownloadsChanged();
                }
                _notificationService?.Dispose();
                _audioFocusService?.AbandonFocus();
                UnregisterNoisyReceiver();
                UnsubscribePlaybackSystemEvents();
            }
        }

        /// <summary>
        /// Background gradients size to the page height, which is only final after layout settles.
        /// When the height changes noticeably, the gradients are re-applied with the dominant color
        /// so they always fill the actual page bounds.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Changes under 8 units are ignored to avoid repainting on small layout jitter. For
            // example, a height of 800 followed by 805 is skipped, while 810 re-applies the
            // gradients.
            if (!_uiInitialized || height <= 0 || Math.Abs(_lastBackgroundLayoutHeight - height) < 8)
            {
                return;
            }

            _lastBackgroundLayoutHeight = height;

            ApplyPageBackgroundGradients(ResolveDominantColor());
        }

        /// <summary>
        /// Starts a fresh auto-start retry loop. With refreshPosition the saved position is
        /// reloaded from storage first. allowCrossSessionRestore chooses between that stored
        /// position and the in-session pause point.
        /// </summary>
        private void RequestAutoStartPlayback(bool refreshPosition, bool allowCrossSessionRestore = true)
        {
            if (_isDisappearing)
            {
                return;
            }

            if (refreshPosition)
            {
                PrepareRestorePosition();
            }

            // Any loop already running is cancelled before its token is replaced, so only one loop
            // drives the player at a time.
            CancelAutoStart();
            _autoStartRequested = true;
            _autoStartCts = new CancellationTokenSource();
            _ = RunAutoStartAsync(_autoStartCts.Token, allowCrossSessionRestore);
        }

        /// <summary>
        /// Handles a Play tap. It tries one immediate start when the duration is already known and
        /// otherwise falls back to the retry loop. Cross-session restore is turned off here so a
        /// stored position never overrides the in-session pause point.
        /// </summary>
        private void ResumeInSessionPlayback()
        {
            if (_isDisappearing || AudioPlayer.Source is null)
            {
                return;
            }

            if (AudioPlayer.CurrentState == MediaElementState.Playing)
            {
                return;
            }

            CancelAutoStart();
            // A zero duration means the source is not ready to seek yet, so the retry loop is used
            // instead.
            if (AudioPlayer.Duration > TimeSpan.Zero && TryStartPlaybackWithRestoreOnce(allowCrossSessionRestore: false))
            {
                return;
            }

            RequestAutoStartPlayback(refreshPosition: false, allowCrossSessionRestore: false);
        }

        /// <summary>
        /// Cancelling stops a running RunAutoStartAsync at its next token check or inside
        /// Task.Delay. The source is then disposed and dropped so a new one can be created.
        /// </summary>
        private void CancelAutoStart()
        {
            _autoStartRequested = false;
            _autoStartCts?.Cancel();
            _autoStartCts?.Dispose();
            _autoStartCts = null;
        }

        /// <summary>
        /// Makes up to MaxAutoStartAttempts tries, waiting AutoStartRetryDelay between them. Each
        /// try runs on the main thread and reports whether the player has reached Playing. A Play
        /// call may not change state at once, and TryStartPlayback treats Opening/Buffering with a
        /// pending request as started, so later tries do not issue duplicate Play commands.
        /// </summary>
        private async Task RunAutoStartAsync(CancellationToken cancellationToken, bool allowCrossSessionRestore = true)
        {
            for (var attempt = 0; attempt < MaxAutoStartAttempts; attempt++)
            {
                if (cancellationToken.IsCancellationRequested || _isDisappearing)
                {
                    return;
                }

                var started = await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // A cancellation that arrives after the loop's check but before this runs
                    // skips the start attempt, though the current state is still reported.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        TryStartPlaybackWithRestoreOnce(allowCrossSessionRestore);
                    }

                    return AudioPlayer.CurrentState == MediaElementState.Playing;
                });

                if (started)
                {
                    return;
                }

                try
                {
                    await Task.Delay(AutoStartRetryDelay, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }

            // Once every attempt has failed, both request flags are cleared. OnMediaOpened then
            // stops re-launching auto-start, and TryStartPlayback stops treating Opening/Buffering
            // as a pending start.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (AudioPlayer.CurrentState != MediaElementState.Playing)
                {
                    _autoStartRequested = false;
                    _playbackStartRequested = false;
                }
            });
        }

        /// <summary>
        /// Returns false when the position could not be placed yet, usually because the duration is
        /// still zero, so the caller can retry. Otherwise it returns the result of
        /// TryStartPlayback.
        /// </summary>
        private bool TryStartPlaybackWithRestoreOnce(bool allowCrossSessionRestore = true)
        {
            if (_isDisappearing || AudioPlayer.Source is null)
            {
                return false;
            }

            if (!allowCrossSessionRestore)
            {
                if (!TryApplyInSessionResumePosition())
                {
                    return false;
                }
            }
            else if (NeedsRestoreBeforePlay())
            {
                if (AudioPlayer.Duration <= TimeSpan.Zero)
                {
                    return false;
                }

                // If the player is already running somewhere other than the saved point, it is
                // paused before the seek. The restore then takes effect and TryStartPlayback
                // resumes from there.
                var savedDiffersFromCurrent =
                    Math.Abs(AudioPlayer.Position.TotalSeconds - _pendingRestoreSeconds) > PositionMatchToleranceSeconds;
                if (AudioPlayer.CurrentState == MediaElementState.Playing && savedDiffersFromCurrent)
                {
                    AudioPlayer.Pause();
                }

                if (!TryApplySavedPositionBeforePlay())
                {
                    return false;
                }
            }

            return TryStartPlayback();
        }

        /// <summary>
        /// Places the head for an in-session resume and returns false only when a seek is needed
        /// but the duration is still unknown. Playing or Paused means the native player already
        /// holds the right position. Buffering while _holdNativePausePosition is set is treated the
        /// same way.
        /// </summary>
        private bool TryApplyInSessionResumePosition()
        {
            var state = AudioPlayer.CurrentState;
            if (state is MediaElementState.Playing or MediaElementState.Paused)
            {
                return true;
            }

            if (_holdNativePausePosition && state == MediaElementState.Buffering)
            {
                return true;
            }

            if (AudioPlayer.Duration <= TimeSpan.Zero)
            {
                return false;
            }

            // With no recorded pause point, or one at zero or past the end, playback starts from
            // wherever the player is.
            if (_inSessionPausePosition is not { } target || target <= TimeSpan.Zero)
            {
                return true;
            }

            if (target >= AudioPlayer.Duration)
            {
                return true;
            }

            // Clearing the hold flag marks that the native paused position was replaced by an
            // explicit seek. The UI and notification are updated at once rather than waiting for a
            // timer tick.
            _holdNativePausePosition = false;
            _ = AudioPlayer.SeekTo(target);
            SyncPositionUi(target, AudioPlayer.Duration);
            _notificationService?.UpdatePosition(target, AudioPlayer.Duration);
            return true;
        }

        private bool NeedsRestoreBeforePlay()
            => !_savedPositionApplied && _pendingRestoreSeconds > 0;

        /// <summary>
        /// Applies the stored position at most once per restore; _savedPositionApplied guards
        /// repeats. A saved value at or past the end resets to zero. For example, 130 s saved
        /// against a 120 s track persists 0 and seeks to the start.
        /// </summary>
        private bool TryApplySavedPositionBeforePlay()
        {
            if (_savedPositionApplied || _pendingRestoreSeconds <= 0)
            {
                return true;
            }

            if (AudioPlayer.Duration <= TimeSpan.Zero)
            {
                return false;
            }

            var positionSeconds = _pendingRestoreSeconds;
            if (positionSeconds >= AudioPlayer.Duration.TotalSeconds)
            {
                PersistPlaybackPosition(0);
                _pendingRestoreSeconds = 0;
                _savedPositionApplied = true;
                _ = AudioPlayer.SeekTo(TimeSpan.Zero);
                SyncPositionUi(TimeSpan.Zero, AudioPlayer.Duration);
                _notificationService?.UpdatePosition(TimeSpan.Zero, AudioPlayer.Duration);
                return true;
            }

            // When the head is already within PositionMatchToleranceSeconds of the saved value, no
            // seek is issued, but the restore still counts as applied.
            if (Math.Abs(AudioPlayer.Position.TotalSeconds - positionSeconds) <= PositionMatchToleranceSeconds)
            {
                _savedPositionApplied = true;
                return true;
            }

            var targetPosition = TimeSpan.FromSeconds(positionSeconds);
            _ = AudioPlayer.SeekTo(targetPosition);
            SyncPositionUi(targetPosition, AudioPlayer.Duration);
            _savedPositionApplied = true;
            _notificationService?.UpdatePosition(targetPosition, AudioPlayer.Duration);
            return true;
        }

        /// <summary>
        /// Returns true if playback is running or a start is already pending. It returns false only
        /// when audio focus is refused, which leaves the retry loop free to try again.
        /// </summary>
        private bool TryStartPlayback()
        {
            var state = AudioPlayer.CurrentState;
            if (state == MediaElementState.Playing)
            {
                return true;
            }

            if (_playbackStartRequested && state is MediaElementState.Opening or MediaElementState.Buffering)
            {
                return true;
            }

            if (_audioFocusService is not null && !_audioFocusService.RequestFocus())
            {
                return false;
            }

            // The request flag is set before Play, so state callbacks and retries that arrive
            // during Opening/Buffering see a start in progress. The stored speed is applied again
            // because the player may not have kept it.
            _playbackStartRequested = true;
            _wasAutoPausedByFocusLoss = false;
            AudioPlayer.Speed = _playbackSpeed;
            // After a natural end, the latch is cleared and playback waits for a completed rewind
            // to zero rather than resuming from the paused end position.
            if (_playbackReachedEnd)
            {
                _playbackReachedEnd = false;
                _ = PlayAfterRewindToStartAsync();
            }
            else
            {
                AudioPlayer.Play();
            }

            RegisterPlaybackSession();
            RegisterNoisyReceiver();
            return true;
        }

        /// <summary>
        /// Saves and records the position before pausing. A focus-loss pause keeps the start
        /// request, auto-start loop and audio focus, and marks _wasAutoPausedByFocusLoss only if
        /// something was actually playing. A user pause clears all of that and gives up focus.
        /// </summary>
        private void PausePlayback(bool isAutoPauseByFocusLoss)
        {
            var wasPlaying = AudioPlayer.CurrentState == MediaElementState.Playing;
            if (wasPlaying)
            {
                _inSessionPausePosition = AudioPlayer.Position;
                FlushPlaybackPosition();
                AudioPlayer.Pause();
                // The hold flag tells TryApplyInSessionResumePosition that the native player still
                // holds this pause point, even if it later reports Buffering.
                _holdNativePausePosition = true;
                SetPlayIcon(false);
                _notificationService?.UpdatePlaybackState(false);
                StopProgressTimer();
                StopPlaybackAnimations();
                UnregisterNoisyReceiver();
            }

            if (isAutoPauseByFocusLoss)
            {
                if (wasPlaying)
                {
                    _wasAutoPausedByFocusLoss = true;
                }
            }
            else
            {
                _wasAutoPausedByFocusLoss = false;
                _playbackStartRequested = false;
                CancelAutoStart();
                _audioFocusService?.AbandonFocus();
            }
        }

        private void RegisterNoisyReceiver()
        {
            MobApp.Platforms.Android.AudioBecomingNoisyRegistration.Register();
        }

        private void UnregisterNoisyReceiver()
        {
            MobApp.Platforms.Android.AudioBecomingNoisyRegistration.Unregister();
        }

        private void OnPlayPauseClicked(object? sender, EventArgs e)
        {
            NoteUserInteraction();

            // Every state other than Playing, including Opening, Buffering, Stopped and Failed, is
            // routed to resume.
            if (AudioPlayer.CurrentState == MediaElementState.Playing)
            {
                PausePlayback(isAutoPauseByFocusLoss: false);
            }
            else
            {
                ResumeInSessionPlayback();
            }
        }

        /// <summary>
        /// Converts the position to a 0–100 slider value. For example, 30 s of 120 s gives 25. A
        /// zero duration is skipped to avoid dividing by zero.
        /// </summary>
        private void SyncPositionUi(TimeSpan position, TimeSpan duration)
        {
            if (duration <= TimeSpan.Zero)
            {
                return;
            }

            var progressPercent = (position.TotalSeconds / duration.TotalSeconds) * 100.0;
            PositionSlider.Value = progressPercent;
            LblCurrentTime.Text = FormatTime(position);
            LblDuration.Text = FormatTime(duration);
        }

        private void SetPlayIcon(bool isPlaying)
        {
            // Material Symbols: play_arrow = U+E037, pause = U+E034
            BtnPlayPause.Text = isPlaying ? "\uE034" : "\uE037";
        }

        private void OnSeekMinus10Clicked(object? sender, EventArgs e) => Seek(-10);
        private void OnSeekMinus5Clicked(object? sender, EventArgs e) => Seek(-5);
        private void OnSeekPlus5Clicked(object? sender, EventArgs e) => Seek(5);
        private void OnSeekPlus10Clicked(object? sender, EventArgs e) => Seek(10);

        /// <summary>
        /// Moves by a signed number of seconds, clamped to the track. For example, at 3 s, minus 5
        /// gives 0, and at 118 s of 120 s, plus 5 gives 120. The upper clamp applies only once the
        /// duration is known.
        /// </summary>
        private void Seek(int seconds)
        {
            NoteUserInteraction();

            var newPos = AudioPlayer.Position + TimeSpan.FromSeconds(seconds);
            if (newPos < TimeSpan.Zero) newPos = TimeSpan.Zero;
            if (AudioPlayer.Duration > TimeSpan.Zero && newPos > AudioPlayer.Duration)
                newPos = AudioPlayer.Duration;

            _ = AudioPlayer.SeekTo(newPos);
            // The new position becomes the in-session pause point, so a later resume after pausing
            // starts here rather than at an older point.
            _inSessionPausePosition = newPos;
            // Any manual seek clears the end-of-track latch and the held pause position.
            _playbackReachedEnd = false;
            _holdNativePausePosition = false;
            if (AudioPlayer.Duration > TimeSpan.Zero)
            {
                SyncPositionUi(newPos, AudioPlayer.Duration);
            }
        }

        private void OnSpeedChipTapped(object? sender, TappedEventArgs e)
        {
            // Each chip's ClassId holds its speed as text, parsed with the invariant culture so
            // that "1.5" reads the same in every device locale. Taps on anything else, or on chips
            // without a parseable id, are ignored.
            if (sender is not Border chip ||
                string.IsNullOrWhiteSpace(chip.ClassId) ||
                !double.TryParse(chip.ClassId, NumberStyles.Float, CultureInfo.InvariantCulture, out var speed))
            {
                return;
            }

            NoteUserInteraction();
            SetPlaybackSpeed(speed);
            _ = AnimateSpeedChipPressAsync(chip);
        }

        /// <summary>
        /// The press animation runs fire-and-forget: it shrinks the chip briefly, then restores
        /// full scale.
        /// </summary>
        private static async Task AnimateSpeedChipPressAsync(Border chip)
        {
            try
            {
                await chip.ScaleTo(0.92, 70, Easing.CubicOut);
                await chip.ScaleTo(1.0, 110, Easing.CubicOut);
            }
            catch
            {
                // UI polish only; ignore animation failures during navigation.
            }
        }

        /// <summary>
        /// The speed is stored even when the player is null. _playbackSpeed is re-applied in
        /// TryStartPlayback, OnMediaOpened and PlayAfterRewindToStartAsync.
        /// </summary>
        private void SetPlaybackSpeed(double speed)
        {
            _playbackSpeed = speed;
            if (AudioPlayer is not null)
            {
                AudioPlayer.Speed = speed;
            }

            RefreshSpeedChipVisuals();
        }

        private void RefreshSpeedChipVisuals() => ApplySpeedChipBarVisuals(SpeedChipBar);

        /// <summary>
        /// Restyles every chip in the bar and marks as active the one whose ClassId matches the
        /// current speed. Children that are not a Border with Label content, or that have no
        /// parseable ClassId, are left untouched.
        /// </summary>
        private void ApplySpeedChipBarVisuals(Grid? bar)
        {
            if (bar is null)
                return;

            var isDark = Application.Current?.RequestedTheme == AppTheme.Dark;
            var pageBg = PageLayoutHelper.GetThemePageBackground();
            var inactiveFill = Colors.Transparent;
            var inactiveLabel = isDark ? Color.FromArgb("#E1E1E1") : Color.FromArgb("#404040");
            var activeFill = pageBg;
            var activeLabel = isDark ? Colors.White : _speedAccentColor;

            foreach (var child in bar.Children)
            {
                if (child is not Border chip)
                    continue;

                if (chip.Content is not Label label)
                    continue;

                if (!double.TryParse(chip.ClassId, NumberStyles.Float, CultureInfo.InvariantCulture, out var speed))
                    continue;

                // The parsed values are compared with a 0.001 tolerance rather than exact
                // equality. For example, a chip with ClassId "1.25" is active when the speed is
                // 1.25.
                var active = Math.Abs(speed - _playbackSpeed) < 0.001;

                chip.BackgroundColor = active ? activeFill : inactiveFill;
                label.TextColor = active ? activeLabel : inactiveLabel;
                label.Opacity = active ? 1.0 : 0.9;
                label.Scale = active ? 1.02 : 1.0;
            }
        }

        /// <summary>
        /// While dragging, the UI timer skips its updates so it does not pull the thumb away from
        /// the finger. The seek happens only on release.
        /// </summary>
        private void OnPositionSliderDragStarted(object? sender, EventArgs e)
        {
            NoteUserInteraction();
            _isUserDragging = true;
        }

        private void OnPositionSliderDragCompleted(object? sender, EventArgs e)
        {
            _isUserDragging = false;
            SeekFromSlider(PositionSlider.Value);
        }

        /// <summary>
        /// Turns the 0–100 slider value into a time. For example, 25 on a 200 s track seeks to 50
        /// s. It does nothing until the duration is known.
        /// </summary>
        private void SeekFromSlider(double value)
        {
            NoteUserInteraction();

            if (AudioPlayer.Duration <= TimeSpan.Zero)
            {
                return;
            }

            var targetPosition = TimeSpan.FromSeconds((value / 100.0) * AudioPlayer.Duration.TotalSeconds);
            _ = AudioPlayer.SeekTo(targetPosition);
            // The same bookkeeping as the button seek: the new point becomes the pause position,
            // and the end latch and native hold are cleared.
            _inSessionPausePosition = targetPosition;
            _playbackReachedEnd = false;
            _holdNativePausePosition = false;
            SyncPositionUi(targetPosition, AudioPlayer.Duration);
        }

        /// <summary>
        /// UI sync intentionally lives on <see cref="OnPositionUiTimerTick"/> only, so this handler
        /// does nothing.
        /// </summary>
        private void OnPositionChanged(object? sender, EventArgs e)
        {
        }

        /// <summary>
        /// Handles state changes on the main thread before touching controls. Playing or Paused
        /// registers the playback session. Opening and Buffering match neither branch below, so the
        /// icon and timers stay unchanged while loading.
        /// </summary>
        private void OnMediaStateChanged(object? sender, EventArgs e)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                var state = AudioPlayer.CurrentState;

                if (state is MediaElementState.Playing or MediaElementState.Paused)
                {
                    RegisterPlaybackSession();
                }

                if (state == MediaElementState.Playing)
                {
                    // Reaching Playing means the start succeeded, so both request flags are
                    // cleared and retries and pending-start checks stop.
                    _autoStartRequested = false;
                    _playbackStartRequested = false;
                    HideInitialLoadingAnimated();
                    SetPlayIcon(true);
                    _notificationService?.UpdatePlaybackState(true);

                    if (AudioPlayer.Duration > TimeSpan.Zero)
                    {
                        LblDuration.Text = FormatTime(AudioPlayer.Duration);
                        _notificationService?.UpdatePosition(AudioPlayer.Position, AudioPlayer.Duration);
                    }

                    StartProgressTimer();
                    StartPlaybackAnimations();
                }
                else if (state is MediaElementState.None or MediaElementState.Paused or MediaElementState.Stopped or MediaElementState.Failed)
                {
                    SetPlayIcon(false);
                    _notificationService?.UpdatePlaybackState(false);
                    StopProgressTimer();
                    StopPlaybackAnimations();
                }
            });
        }

        /// <summary>
        /// Failure handling runs on the thread pool, and any exception it throws is swallowed.
        /// </summary>
        private void OnMediaFailed(object? sender, CommunityToolkit.Maui.Core.Primitives.MediaFailedEventArgs e)
        {
            _ = Task.Run(async () =>
            {
                try { await HandleMediaFailureAsync().ConfigureAwait(false); }
                catch { }
            });
        }

        private void OnMediaEnded(object? sender, EventArgs e)
        {
            MainThread.BeginInvokeOnMainThread(ResetPlaybackToStartAfterNaturalEnd);
        }

        /// <summary>
        /// Purposely quits playback at the end of the track instead of re-looping. Pauses the
        /// transport, returns the native player + UI + notification to the very beginning in one
        /// shot, and latches <c>_playbackReachedEnd</c> so a subsequent Play tap rewinds the
        /// native player cleanly before resuming.
        /// </summary>
        private void ResetPlaybackToStartAfterNaturalEnd()
        {
            // The end-of-track reset is skipped once the page is leaving, so a late Ended event
            // does not touch a departing page.
            if (_isDisappearing)
            {
                return;
            }

            StopProgressTimer();
            StopPlaybackAnimations();

            // Latch so the very next Play tap takes the rewind-and-play path instead of
            // resuming at zero from the natively-paused state.
            _playbackReachedEnd = true;
            _holdNativePausePosition = false;
            _inSessionPausePosition = TimeSpan.Zero;

            // The pending restore is dropped and marked as applied, so a later start cannot seek
            // back to an old stored position. The stored position itself is set to 0.
            _pendingRestoreSeconds = 0;
            _savedPositionApplied = true;
            _playbackStartRequested = false;
            _wasAutoPausedByFocusLoss = false;
            CancelAutoStart();
            PersistPlaybackPosition(0);

            // The duration is read before Pause and the seek, and is used for the UI and
            // notification only when it is positive.
            var duration = AudioPlayer.Duration;
            AudioPlayer.Pause();
            _ = AudioPlayer.SeekTo(TimeSpan.Zero);
            if (duration > TimeSpan.Zero)
            {
                SyncPositionUi(TimeSpan.Zero, duration);
                _notificationService?.UpdatePosition(TimeSpan.Zero, duration);
            }

            SetPlayIcon(false);
            _notificationService?.UpdatePlaybackState(false);
            UnregisterNoisyReceiver();
            _audioFocusService?.AbandonFocus();
        }

        /// <summary>
        /// Waits for the seek to zero to finish before calling Play, so playback starts at the
        /// beginning. If the seek throws, Play is still issued unless the page is leaving.
        /// </summary>
        private async Task PlayAfterRewindToStartAsync()
        {
            try
            {
                var duration = AudioPlayer.Duration;
                await AudioPlayer.SeekTo(TimeSpan.Zero);
                if (_isDisappearing)
                {
                    return;
                }

                if (duration > TimeSpan.Zero)
                {
                    SyncPositionUi(TimeSpan.Zero, duration);
                    _notificationService?.UpdatePosition(TimeSpan.Zero, duration);
                }

                AudioPlayer.Speed = _playbackSpeed;
                AudioPlayer.Play();
            }
            catch
            {
                if (!_isDisappearing)
                {
                    AudioPlayer.Play();
                }
            }
        }

        /// <summary>
        /// A product id of zero or below means there is no product to key the save on, so nothing
        /// is written.
        /// </summary>
        private void PersistPlaybackPosition(double positionSeconds)
        {
            if (_productId <= 0)
            {
                return;
            }

            _fileStorageService.SavePlaybackPosition(_productId, positionSeconds);
        }

        /// <summary>
        /// Handles a newly opened source on the main thread. The notification shows as playing when
        /// the player is playing or any start is pending, and the stored speed is applied to the
        /// new source.
        /// </summary>
        private void OnMediaOpened(object? sender, EventArgs e)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (_isDisappearing) return;
                // An opened source ends the online-streaming state.
                if (_isStreamingOnline) _isStreamingOnline = false;

                // Source metadata is now known; it is safe to send the explicit Play command.
                if (_autoStartRequested) RequestAutoStartPlayback(refreshPosition: false);

                var isPlaying = AudioPlayer.CurrentState == MediaElementState.Playing;
                _notificationService?.Show(_productName, "Sample Player", isPlaying || _autoStartRequested || _playbackStartRequested, _coverImageUrl);

                if (AudioPlayer.Duration > TimeSpan.Zero)
                {
                    _notificationService?.UpdatePosition(AudioPlayer.Position, AudioPlayer.Duration);
                }

                AudioPlayer.Speed = _playbackSpeed;
            });
        }

        /// <summary>
        /// The explicit-close flag must be set before the pop, because OnDisappearing reads it to
        /// decide whether to fully stop and release playback.
        /// </summary>
        private async void OnCloseClicked(object? sender, EventArgs e)
        {
            _isExplicitClose = true;
            await Navigation.PopAsync();
        }

        /// <summary>
        /// Returning true consumes the system back action. The page then pops itself on the main
        /// thread, with the close flag set, through the same path as the close button.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            _isExplicitClose = true;
            MainThread.BeginInvokeOnMainThread(async () => await Navigation.PopAsync());
            return true;
        }

        /// <summary>
        /// Shows hours only when the length is at least one hour. For example, 3725 s becomes
        /// 01:02:05 and 125 s becomes 02:05.
        /// </summary>
        private string FormatTime(TimeSpan t) => t.TotalHours >= 1
            ? $"{(int)t.TotalHours:D2}:{t.Minutes:D2}:{t.Seconds:D2}"
            : $"{t.Minutes:D2}:{t.Seconds:D2}";

        /// <summary>
        /// Starts a rolling keep-awake session; scroll and player gestures extend the window
        /// while the page remains open.
        /// </summary>
        private void StartKeepScreenOnSession()
        {
            // Interaction sources are hooked once per page. The screen is then kept on and the
            // idle countdown starts.
            HookKeepScreenOnInteractionSources();
            DeviceDisplay.Current.KeepScreenOn = true;
            ResetKeepScreenOnIdleTimer();
        }

        /// <summary>
        /// Stops the idle countdown and lets the screen sleep. It is called from OnDisappearing on
        /// every exit.
        /// </summary>
        private void ReleaseKeepScreenOnSession()
        {
            StopKeepScreenOnIdleTimer();
            DeviceDisplay.Current.KeepScreenOn = false;
        }

        /// <summary>
        /// Extends the keep-awake window after a user action.
        /// </summary>
        private void NoteUserInteraction()
        {
            if (_isDisappearing)
            {
                return;
            }

            DeviceDisplay.Current.KeepScreenOn = true;
            ResetKeepScreenOnIdleTimer();
        }

        /// <summary>
        /// A single non-repeating timer is created lazily and restarted on each interaction. The
        /// screen therefore stays on until KeepScreenOnIdleMs passes with no input.
        /// </summary>
        private void ResetKeepScreenOnIdleTimer()
        {
            if (_isDisappearing)
            {
                return;
            }

            if (_keepScreenOnIdleTimer is null)
            {
                _keepScreenOnIdleTimer = Dispatcher.CreateTimer();
                _keepScreenOnIdleTimer.Interval = TimeSpan.FromMilliseconds(KeepScreenOnIdleMs);
                _keepScreenOnIdleTimer.IsRepeating = false;
                _keepScreenOnIdleTimer.Tick += OnKeepScreenOnIdleTimerTick;
            }

            _keepScreenOnIdleTimer.Stop();
            _keepScreenOnIdleTimer.Start();
        }

        /// <summary>
        /// The timer is dropped after unhooking its handler, so the next reset builds a new one.
        /// </summary>
        private void StopKeepScreenOnIdleTimer()
        {
            if (_keepScreenOnIdleTimer is null)
            {
                return;
            }

            _keepScreenOnIdleTimer.Stop();
            _keepScreenOnIdleTimer.Tick -= OnKeepScreenOnIdleTimerTick;
            _keepScreenOnIdleTimer = null;
        }

        /// <summary>
        /// When the idle timer fires, the screen is allowed to sleep. The next interaction turns
        /// keep-on back on.
        /// </summary>
        private void OnKeepScreenOnIdleTimerTick(object? sender, EventArgs e)
        {
            DeviceDisplay.Current.KeepScreenOn = false;
        }

        /// <summary>
        /// Scrolling and any pointer press on the root grid count as interaction. The hooked flag
        /// stops repeated starts from adding duplicate handlers and recognizers.
        /// </summary>
        private void HookKeepScreenOnInteractionSources()
        {
            if (_keepScreenOnInteractionHooked)
            {
                return;
            }

            _keepScreenOnInteractionHooked = true;
            PortraitScrollView.Scrolled += OnPlayerContentScrolled;
            var pointerPress = new PointerGestureRecognizer();
            pointerPress.PointerPressed += OnPlayerPointerPressed;
            RootGrid.GestureRecognizers.Add(pointerPress);
        }

        private void OnPlayerContentScrolled(object? sender, ScrolledEventArgs e)
        {
            NoteUserInteraction();
        }

        private void OnPlayerPointerPressed(object? sender, PointerEventArgs e)
        {
            NoteUserInteraction();
        }

        /// <summary>
        /// Safe to call repeatedly: the one-second timer is created only if absent, and the UI
        /// timer guards itself the same way.
        /// </summary>
        private void StartProgressTimer()
        {
            if (_progressTimer is null)
            {
                _progressTimer = Dispatcher.CreateTimer();
                _progressTimer.Interval = TimeSpan.FromSeconds(1);
                _progressTimer.Tick += OnProgressTimerTick;
                _progressTimer.Start();
            }

            StartPositionUiTimer();
        }

        /// <summary>
        /// Stops both timers together, so neither keeps ticking after playback stops.
        /// </summary>
        private void StopProgressTimer()
        {
            if (_progressTimer is not null)
            {
                _progressTimer.Stop();
                _progressTimer.Tick -= OnProgressTimerTick;
                _progressTimer = null;
            }

            StopPositionUiTimer();
        }

        /// <summary>
        /// Drives slider and time labels every 200 ms while playing, so the control stays aligned
        /// with playback independently of <c>PositionChanged</c>.
        /// </summary>
        private void StartPositionUiTimer()
        {
            if (_positionUiTimer is not null)
            {
                return;
            }

            _positionUiTimer = Dispatcher.CreateTimer();
            _positionUiTimer.Interval = TimeSpan.FromMilliseconds(PositionUiIntervalMs);
            _positionUiTimer.Tick += OnPositionUiTimerTick;
            _positionUiTimer.Start();
        }

        private void StopPositionUiTimer()
        {
            if (_positionUiTimer is null)
            {
                return;
            }

            _positionUiTimer.Stop();
            _positionUiTimer.Tick -= OnPositionUiTimerTick;
            _positionUiTimer = null;
        }

        /// <summary>
        /// Skipped while the user drags the slider, after the page starts leaving, and before the
        /// duration is known.
        /// </summary>
        private void OnPositionUiTimerTick(object? sender, EventArgs e)
        {
            if (_isUserDragging || _isDisappearing)
            {
                return;
            }

            if (AudioPlayer.Duration <= TimeSpan.Zero)
            {
                return;
            }

            SyncPositionUi(AudioPlayer.Position, AudioPlayer.Duration);
        }

        /// <summary>
        /// Runs once per second and pushes the position to the notification. Every fifth tick,
        /// roughly every five seconds of play, it saves the position.
        /// </summary>
        private void OnProgressTimerTick(object? sender, EventArgs e)
        {
            if (_notificationService is not null && AudioPlayer.Duration > TimeSpan.Zero)
            {
                _notificationService.UpdatePosition(AudioPlayer.Position, AudioPlayer.Duration);
            }

            // Save every 5 seconds
            _positionSaveCounter++;
            if (_positionSaveCounter >= 5)
            {
                _positionSaveCounter = 0;
                SaveCurrentPosition();
            }
        }

        /// <summary>
        /// Saves only while actually playing, and only a position strictly between zero and the
        /// duration.
        /// </summary>
        private void SaveCurrentPosition()
        {
            if (_productId <= 0)
            {
                return;
            }

            // After end-of-track clamp the native position may briefly read near-duration;
            // never re-persist over the reset base until the user actually seeks/plays again.
            if (_playbackReachedEnd)
            {
                return;
            }

            if (AudioPlayer.CurrentState != MediaElementState.Playing)
            {
                return;
            }

            var position = AudioPlayer.Position;
            if (position <= TimeSpan.Zero)
            {
                return;
            }

            if (AudioPlayer.Duration > TimeSpan.Zero && position >= AudioPlayer.Duration)
            {
                return;
            }

            PersistPlaybackPosition(position.TotalSeconds);
        }

        /// <summary>
        /// Loads the stored position for the product. A value of zero or below means there is
        /// nothing to restore, so the restore counts as already applied.
        /// </summary>
        private void PrepareRestorePosition()
        {
            _pendingRestoreSeconds = _fileStorageService.GetPlaybackPosition(_productId);
            _savedPositionApplied = _pendingRestoreSeconds <= 0;
        }

        /// <summary>
        /// Public, so the static flush can call it from outside. It does nothing once
        /// _isDisappearing is set, which is why OnDisappearing calls it before setting that flag.
        /// </summary>
        public void FlushPlaybackPosition()
        {
            if (_productId <= 0 || _isDisappearing)
            {
                return;
            }

            // Never re-save the near-duration position right after a natural end-of-track clamp —
            // it overwrites the reset base with the clamped playback head.
            if (_playbackReachedEnd)
            {
                PersistPlaybackPosition(0);
                return;
            }

            // A zero or full-length position is not saved, so an unloaded or finished track does
            // not overwrite a real resume point.
            var position = AudioPlayer.Position;
            if (position <= TimeSpan.Zero || AudioPlayer.Duration <= TimeSpan.Zero)
            {
                return;
            }

            if (position >= AudioPlayer.Duration)
            {
                return;
            }

            PersistPlaybackPosition(position.TotalSeconds);
        }

        /// <summary>
        /// Flushes the page held in the static _activePage if its target can still be obtained, and
        /// does nothing otherwise.
        /// </summary>
        public static void FlushActivePlaybackPosition()
        {
            if (_activePage?.TryGetTarget(out var page) == true)
            {
                page.FlushPlaybackPosition();
            }
        }

        /// <summary>
        /// Delegates to the live page when there is one. Otherwise it resolves the notification and
        /// audio-focus services from the app's service container and releases them directly, each
        /// in its own try block so one failure does not skip the other.
        /// </summary>
        public static void ShutdownActivePlaybackForAppExit()
        {
            if (_activePage?.TryGetTarget(out var page) == true)
            {
                page.ShutdownForAppExit();
                return;
            }

            try
            {
                Application.Current?.Handler?.MauiContext?.Services
                    .GetService<IMediaNotificationService>()
                    ?.Dispose();
            }
            catch
            {
                // App process is ending; best-effort native cleanup.
            }

            try
            {
                Application.Current?.Handler?.MauiContext?.Services
                    .GetService<IAudioFocusService>()
                    ?.AbandonFocus();
            }
            catch
            {
                // App process is ending; best-effort native cleanup.
            }
        }
    }
}
