/*
 * Handles the player page's response to app exit and to Android playback signals (notification
 * play, pause and seek, audio focus changes, audio becoming noisy), and draws the page's
 * cover-driven visuals. The platform events are static, so the handlers marshal onto the main
 * thread before touching the media element, and every subscribe needs a matching unsubscribe.
 * Shutdown saves the position, then stops timers, animations, the proxy, the notification and
 * focus. Visuals take a dominant color through theme-aware accent and gradient helpers, load cover
 * bytes once into _coverImageBytes and decode them with power-of-two subsampling, while rotation
 * and glow chain themselves through completion callbacks as long as _playbackAnimationsRunning
 * stays true.
 */
using CommunityToolkit.Maui.Core.Primitives;
using MobApp.Services;
using MobApp.Utilities;
using System.Net;
using Microsoft.Maui.Storage;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using SkiaSharp.Views.Maui.Controls;
using System.Net.Http;
namespace MobApp.Views
{
	public partial class PlayerPage : BannerContentPage
	{
		/// <summary>
		/// The atomic exchange makes only the first caller proceed; any later call sees 1 and
		/// returns, so teardown runs at most once even if several exit paths reach it.
		/// </summary>
		private void ShutdownForAppExit()
		{
			if (Interlocked.Exchange(ref _appExitShutdownDone, 1) == 1)
				return;

			try
			{
				// Saves only when the product id is positive and the duration is known. At the end
				// it stores 0. Otherwise it stores seconds strictly inside (0, Duration): 95.5 s
				// of a 600 s track saves 95.5, while a position of 0 saves nothing and keeps the
				// stored value.
				if (_productId > 0 && AudioPlayer.Duration > TimeSpan.Zero)
				{
					if (_playbackReachedEnd)
					{
						_fileStorageService.SavePlaybackPosition(_productId, 0);
					}
					else
					{
						var position = AudioPlayer.Position;
						if (position > TimeSpan.Zero && position < AudioPlayer.Duration)
							_fileStorageService.SavePlaybackPosition(_productId, position.TotalSeconds);
					}
				}
			}
			catch
			{
				// Best-effort при закрытии приложения.
			}

			// These flags are set before teardown; _isDisappearing makes StartPlaybackAnimations,
			// CommitCoverRotationRevolution, OnAudioFocusGained and the cover fade fallback do
			// nothing afterwards.
			_isDisappearing = true;
			_isExplicitClose = true;
			Interlocked.Increment(ref _playbackSessionId);
			CancelAutoStart();
			StopProgressTimer();
			StopPlaybackAnimations();
			StopInitialLoadingWave();
			StopAllPoorConnectionMonitors();
			ReleaseKeepScreenOnSession();

			try
			{
				// Stop sits in its own try, so an exception here cannot skip the session end,
				// proxy stop, notification disposal and focus release below.
				AudioPlayer.Stop();
			}
			catch
			{
				// Приложение закрывается — глушим, чтобы звук не продолжал жить в фоне.
			}

			_playbackStateService?.EndSession(_productId);
			// The shared weak reference is cleared only while it still points at this page, so a
			// different page instance that became active stays registered.
			if (_activePage?.TryGetTarget(out var active) == true && ReferenceEquals(active, this))
				_activePage = null;

			StopLocalMediaProxy();

			try
			{
				_notificationService?.Dispose();
			}
			catch
			{
			}

			try
			{
				_audioFocusService?.AbandonFocus();
			}
			catch
			{
			}

			UnregisterNoisyReceiver();
			UnsubscribePlaybackSystemEvents();
		}

		/// <summary>
		/// These are static events, so each subscription keeps this page reachable until it is
		/// removed, and subscribing twice would deliver every callback twice.
		/// </summary>
		private void SubscribePlaybackSystemEvents()
		{
			MobApp.Platforms.Android.PlaybackBroadcastReceiver.PlayRequested += OnNotificationPlayRequested;
			MobApp.Platforms.Android.PlaybackBroadcastReceiver.PauseRequested += OnNotificationPauseRequested;
			MobApp.Platforms.Android.PlaybackBroadcastReceiver.SeekRequested += OnNotificationSeekRequested;
			MobApp.Platforms.Android.AndroidAudioFocusService.FocusLost += OnAudioFocusLost;
			MobApp.Platforms.Android.AndroidAudioFocusService.FocusLostTransient += OnAudioFocusLostTransient;
			MobApp.Platforms.Android.AndroidAudioFocusService.FocusGained += OnAudioFocusGained;
			MobApp.Platforms.Android.AudioBecomingNoisyReceiver.BecomingNoisy += OnAudioBecomingNoisy;
		}

		/// <summary>
		/// Removing a handler that was never added is a no-op, so this is harmless after a partial
		/// subscribe.
		/// </summary>
		private void UnsubscribePlaybackSystemEvents()
		{
			MobApp.Platforms.Android.PlaybackBroadcastReceiver.PlayRequested -= OnNotificationPlayRequested;
			MobApp.Platforms.Android.PlaybackBroadcastReceiver.PauseRequested -= OnNotificationPauseRequested;
			MobApp.Platforms.Android.PlaybackBroadcastReceiver.SeekRequested -= OnNotificationSeekRequested;
			MobApp.Platforms.Android.AndroidAudioFocusService.FocusLost -= OnAudioFocusLost;
			MobApp.Platforms.Android.AndroidAudioFocusService.FocusLostTransient -= OnAudioFocusLostTransient;
			MobApp.Platforms.Android.AndroidAudioFocusService.FocusGained -= OnAudioFocusGained;
			MobApp.Platforms.Android.AudioBecomingNoisyReceiver.BecomingNoisy -= OnAudioBecomingNoisy;
		}

		private void OnAudioFocusLost()
		{
			// Permanent focus loss pauses without asking for a resume later.
			MainThread.BeginInvokeOnMainThread(() => PausePlayback(false));
		}

		private void OnAudioFocusLostTransient()
		{
			MainThread.BeginInvokeOnMainThread(() =>
			{
				// `!= true` also yields true when the focus service is null, so without the
				// service a transient loss still pauses with resume requested.
				var shouldResumeAfterGain = _audioFocusService?.IsVoiceCommunicationActive() != true;
				PausePlayback(shouldResumeAfterGain);
			});
		}

		private void OnAudioFocusGained()
		{
			MainThread.BeginInvokeOnMainThread(() =>
			{
				// Resumes only after a focus-loss auto-pause, while the page is still alive, with
				// no voice call active and the player not already playing. The flag is cleared
				// before Play so a repeated focus gain cannot restart twice.
				if (!_wasAutoPausedByFocusLoss || _isDisappearing)
					return;
				if (_audioFocusService?.IsVoiceCommunicationActive() == true)
					return;
				if (AudioPlayer.CurrentState == MediaElementState.Playing)
					return;
				_wasAutoPausedByFocusLoss = false;
				// The in-session position is applied before Play; after that, the icon,
				// notification, timer, animations and noisy receiver are brought back in the same
				// order as a normal resume.
				TryApplyInSessionResumePosition();
				AudioPlayer.Play();
				SetPlayIcon(true);
				_notificationService?.UpdatePlaybackState(true);
				StartProgressTimer();
				StartPlaybackAnimations();
				RegisterNoisyReceiver();
			});
		}

		private void OnAudioBecomingNoisy()
		{
			// Audio becoming noisy (for example, headphones unplugged) pauses without a later
			// automatic resume.
			MainThread.BeginInvokeOnMainThread(() => PausePlayback(false));
		}

		private void OnNotificationPlayRequested()
		{
			MainThread.BeginInvokeOnMainThread(() =>
			{
				// Ignored while already playing, so repeated notification taps do not restart the
				// session.
				if (AudioPlayer.CurrentState != MediaElementState.Playing)
					ResumeInSessionPlayback();
			});
		}

		private void OnNotificationPauseRequested()
		{
			MainThread.BeginInvokeOnMainThread(() => PausePlayback(false));
		}

		private void OnNotificationSeekRequested(long posMs)
		{
			MainThread.BeginInvokeOnMainThread(() =>
			{
				var target = TimeSpan.FromMilliseconds(posMs);
				// posMs is milliseconds: 30000 on a 600 s track seeks to 30 s. Out-of-range
				// targets or an unknown duration are silently dropped. Clearing
				// _playbackReachedEnd means exit shutdown saves this position instead of 0.
				if (AudioPlayer.Duration > TimeSpan.Zero && target <= AudioPlayer.Duration)
				{
					AudioPlayer.SeekTo(target);
					_inSessionPausePosition = target;
					_playbackReachedEnd = false;
					_holdNativePausePosition = false;
				}
			});
		}

		private Color ResolveDominantColor()
		{
			// Fallback order: the cached cover color, then the theme resource if it is a Color,
			// then a fixed per-theme literal.
			if (_dominantColor is not null)
				return _dominantColor;

			var isDark = Application.Current?.RequestedTheme == AppTheme.Dark;
			var themeKey = isDark ? "PrimaryDark" : "Primary";
			if (Application.Current?.Resources.TryGetValue(themeKey, out var theme) == true
				&& theme is Color themeColor)
			{
				return themeColor;
			}

			return Color.FromArgb(isDark ? "#5D189F" : "#350066");
		}

		/// <summary>
		/// Light theme returns the color unchanged. In dark theme, a color with lightness below
		/// 0.38 gains 0.35, capped at 0.72, keeping hue, saturation and alpha: 0.20 becomes 0.55,
		/// and 0.37 becomes 0.72.
		/// </summary>
		private static Color GetEffectiveAccentColor(Color baseColor)
		{
			var isDark = Application.Current?.RequestedTheme == AppTheme.Dark;
			if (!isDark)
				return baseColor;

			var hue = baseColor.GetHue();
			var saturation = baseColor.GetSaturation();
			var lightness = baseColor.GetLuminosity();

			if (lightness >= 0.38f)
				return baseColor;

			// Не светлим почти белый текст: только тёмные обложки поднимаем к средней яркости, сохранив hue.
			var adjustedLightness = Math.Clamp(lightness + 0.35f, 0f, 0.72f);
			return Color.FromHsla(hue, saturation, adjustedLightness, baseColor.Alpha);
		}

		private float GetCoverLayerEndRatio()
		{
			// Height is clamped to at least 1 so an unmeasured or zero height cannot divide by
			// zero or go negative. A 420 layer on an 840 page gives 0.5, and an unmeasured page
			// clamps to 1.
			var pageHeight = (float)Math.Max(Height, 1);
			return Math.Clamp(CoverBackgroundLayerHeight / pageHeight, 0f, 1f);
		}

		private void ApplyDominantColorTheme(Color dominantColor)
		{
			ApplyPageBackgroundGradients(dominantColor);

			// The raw dominant color drives the play button, glow and shadow. The
			// dark-theme-adjusted accent drives the slider, speed chip and saving badge, and is
			// stored before the chip visuals are refreshed.
			var effectiveAccent = GetEffectiveAccentColor(dominantColor);

			PositionSlider.MinimumTrackColor = effectiveAccent.WithAlpha(0.92f);
			_speedAccentColor = effectiveAccent;
			RefreshSpeedChipVisuals();
			PlayButtonCircle.BackgroundColor = dominantColor;
			PlayGlow.Fill = new SolidColorBrush(dominantColor.WithAlpha(0.28f));
			ApplySavingBadgeColors(effectiveAccent);
			ProductBorder.Shadow = new Shadow
			{
				Brush = new SolidColorBrush(dominantColor),
				Opacity = 1f,
				Radius = 18f,
				Offset = new Point(0, 8)
			};
		}

		private void ApplyPageBackgroundGradients(Color dominantColor)
		{
			var isDark = Application.Current!.RequestedTheme == AppTheme.Dark;
			var fadeTarget = PlayerColorHelper.GetThemeBaseColor(isDark);
			var gradientTint = PlayerColorHelper.GetAdaptiveGradientColor(dominantColor, isDark);
			var coverStrength = isDark ? 0.4f : 0.55f;

			var layerEndRatio = GetCoverLayerEndRatio();
			// The first fully opaque stop follows the cover layer: with a ratio of 0.5, dark gives
			// min(0.46, 0.44) = 0.44 and light gives min(0.58, 0.46) = 0.46, and the base color
			// then holds to the bottom.
			var solidStopRatio = isDark ? Math.Min(0.46f, layerEndRatio * 0.88f) : Math.Min(0.58f, layerEndRatio * 0.92f);

			var stops = new GradientStopCollection
			{
				new GradientStop(gradientTint.WithAlpha(coverStrength), 0f),
				new GradientStop(
					PlayerColorHelper.Blend(gradientTint, fadeTarget, isDark ? 0.62f : 0.45f).WithAlpha(isDark ? 0.22f : 0.35f),
					isDark ? 0.28f : 0.38f),
				new GradientStop(fadeTarget, solidStopRatio),
				new GradientStop(fadeTarget, 1f)
			};

			BackgroundGradient.Background = new LinearGradientBrush
			{
				StartPoint = new Point(0, 0),
				EndPoint = new Point(0, 1),
				GradientStops = stops
			};

			CoverFadeOverlay.Background = CreateCoverFadeBrush(fadeTarget, isDark);
		}

		private static LinearGradientBrush CreateCoverFadeBrush(Color fadeTarget, bool isDark)
		{
			// Both variants end fully opaque at the bottom so the cover blends into the page. The
			// light variant dips to 0.06 alpha at 0.30 before rising.
			if (isDark)
			{
				return new LinearGradientBrush
				{
					StartPoint = new Point(0, 0),
					EndPoint = new Point(0, 1),
					GradientStops = new GradientStopCollection
					{
						new GradientStop(fadeTarget.WithAlpha(0.10f), 0.0f),
						new GradientStop(fadeTarget.WithAlpha(0.16f), 0.26f),
						new GradientStop(fadeTarget.WithAlpha(0.42f), 0.50f),
						new GradientStop(fadeTarget.WithAlpha(0.76f), 0.74f),
						new GradientStop(fadeTarget, 1.0f)
					}
				};
			}

			return new LinearGradientBrush
			{
				StartPoint = new Point(0, 0),
				EndPoint = new Point(0, 1),
				GradientStops = new GradientStopCollection
				{
					new GradientStop(fadeTarget.WithAlpha(0.20f), 0.0f),
					new GradientStop(fadeTarget.WithAlpha(0.06f), 0.30f),
					new GradientStop(fadeTarget.WithAlpha(0.22f), 0.55f),
					new GradientStop(fadeTarget.WithAlpha(0.55f), 0.78f),
					new GradientStop(fadeTarget, 1.0f)
				}
			};
		}

		private void ApplyCdCenterHoleStyle(Color dominantColor)
		{
			var isDark = Application.Current!.RequestedTheme == AppTheme.Dark;
			var fadeTarget = PlayerColorHelper.GetThemeBaseColor(isDark);
			// The hole takes the theme base color so it looks cut through to the page. Only its
			// stroke carries the cover color, and the inner ring uses a fixed gradient that
			// depends on neither theme nor cover.
			CdCenterHole.BackgroundColor = fadeTarget;

			CdCenterHole.Stroke = new SolidColorBrush(
				isDark
					? dominantColor.WithAlpha(0.22f)
					: dominantColor.WithAlpha(0.18f));

			CdInnerRing.Background = new RadialGradientBrush
			{
				Center = new Point(0.5, 0.5),
				Radius = 0.5,
				GradientStops = new GradientStopCollection
				{
					new GradientStop(Color.FromArgb("#E6E6E6"), 0.0f),
					new GradientStop(Color.FromArgb("#C8C8C8"), 0.55f),
					new GradientStop(Color.FromArgb("#9A9A9A"), 1.0f)
				}
			};
			CdInnerRing.Stroke = new SolidColorBrush(Color.FromArgb("#6E6E6E").WithAlpha(0.45f));
		}

		private async Task ApplyCoverImageUrlFallbackAsync()
		{
			// The same URL string is implicitly converted to an ImageSource for both the portrait
			// and the background image.
			await ApplyCoverSourcesWithFadeInAsync(_coverImageUrl, _coverImageUrl);
		}

		private async Task ApplyCoverSourcesWithFadeInAsync(ImageSource portrait, ImageSource background)
		{
			// Opacity is zeroed before the sources change so new images do not flash at full
			// opacity. Both fade in parallel, with the background stopping at its target opacity
			// rather than 1.
			CoverImagePortrait.Opacity = 0;
			CoverImageBackground.Opacity = 0;
			CoverImagePortrait.Source = portrait;
			CoverImageBackground.Source = background;

			try
			{
				await Task.WhenAll(
					CoverImagePortrait.FadeTo(1, CoverFadeInMs),
					CoverImageBackground.FadeTo(CoverBackgroundTargetOpacity, CoverFadeInMs));
			}
			catch
			{
				// If the fade throws, opacities snap to their final values, but not while the page
				// is going away.
				if (!_isDisappearing)
				{
					CoverImagePortrait.Opacity = 1;
					CoverImageBackground.Opacity = CoverBackgroundTargetOpacity;
				}
			}
		}

		private async Task<byte[]> DownloadCoverBytesOnceAsync()
		{
			// Bytes are cached only on success; a null result is not cached, so later calls try
			// again. An http(s) download failure throws to the caller.
			if (_coverImageBytes is not null)
				return _coverImageBytes;

			if (string.IsNullOrWhiteSpace(_coverImageUrl))
				return null;

			if (Uri.TryCreate(_coverImageUrl, UriKind.Absolute, out var coverUri))
			{
				if (coverUri.Scheme == Uri.UriSchemeHttp || coverUri.Scheme == Uri.UriSchemeHttps)
				{
					using var httpClient = new HttpClient();
					_coverImageBytes = await httpClient.GetByteArrayAsync(_coverImageUrl);
					return _coverImageBytes;
				}

				if (coverUri.Scheme == Uri.UriSchemeFile && System.IO.File.Exists(coverUri.LocalPath))
				{
					_coverImageBytes = await System.IO.File.ReadAllBytesAsync(coverUri.LocalPath);
					return _coverImageBytes;
				}
			}

			// Strings that are not absolute URIs, or whose scheme is neither http(s) nor file, are
			// tried as plain file paths.
			if (System.IO.File.Exists(_coverImageUrl))
			{
				_coverImageBytes = await System.IO.File.ReadAllBytesAsync(_coverImageUrl);
				return _coverImageBytes;
			}

			return null;
		}

		private static ImageSource CreateImageSourceFromBytes(byte[] bytes)
		{
			// The factory opens a new stream over the same array on every call, so the source can
			// be read more than once.
			return ImageSource.FromStream(() => new MemoryStream(bytes));
		}

		private static SKBitmap DecodeBitmapFromBytes(byte[] bytes, int targetSizeDip, double density, double? maxSizePixels = null)
		{
			try
			{
				using var data = SKData.CreateCopy(bytes);
				using var codec = SKCodec.Create(data);
				if (codec == null)
					return null;

				var info = codec.Info;
				// A non-positive density falls back to 2.5, and maxSizePixels, when positive, caps
				// the pixel target.
				if (density <= 0)
					density = 2.5;

				var target = targetSizeDip * density;
				if (maxSizePixels.HasValue && maxSizePixels.Value > 0)
					target = Math.Min(target, maxSizePixels.Value);

				var ratio = Math.Max(info.Width, info.Height) / target;
				var sampleSize = 1;
				// The sample size is the largest power of two not above the ratio. For 4000x3000
				// at 300 dip and density 3, the target is 900 and the ratio 4.44, so 1→2→4 decodes
				// at 1000x750. Ratios below 2 decode at full size.
				if (ratio >= 2)
				{
					while (sampleSize * 2 <= ratio)
						sampleSize *= 2;
				}

				// Max(1, …) keeps each dimension at least 1 pixel for very large sample sizes.
				var width = Math.Max(1, info.Width / sampleSize);
				var height = Math.Max(1, info.Height / sampleSize);
				var scaledInfo = new SKImageInfo(width, height, info.ColorType, info.AlphaType);
				return ProductImageCacheService.DecodeSampled(codec, scaledInfo, sampleSize);
			}
			catch
			{
				return null;
			}
		}

		private static ImageSource WrapDecodedCover(SKBitmap bitmap, byte[] bytes)
		{
			// A null bitmap (decode failed) falls back to a stream source over the raw bytes.
			if (bitmap != null)
				return new SKBitmapImageSource { Bitmap = bitmap };

			return CreateImageSourceFromBytes(bytes);
		}

		private void StartPlaybackAnimations()
		{
			// The guard stops a second glow chain from starting. The flag is set before starting
			// because the chained callbacks check it.
			if (_playbackAnimationsRunning || _isDisappearing)
				return;

			_playbackAnimationsRunning = true;
			StartCoverRotation();
			AnimateGlowPulse(PlayGlow, GlowPulseAnimationKey);
		}

		private void StopPlaybackAnimations()
		{
			// The flag is cleared first so no completion callback restarts anything. Both glow
			// keys are aborted because the pulse may be in either its rising or its falling half.
			_playbackAnimationsRunning = false;
			StopCoverRotation();
			PlayGlow.AbortAnimation(GlowPulseAnimationKey);
			PlayGlow.AbortAnimation($"{GlowPulseAnimationKey}Down");
			PlayGlow.Opacity = 0.2;
		}

		private void StartCoverRotation()
		{
			// Prevents a second rotation from being committed over one already running.
			if (CoverRotationContainer.AnimationIsRunning(CoverRotationAnimationKey))
				return;

			CommitCoverRotationRevolution();
		}

		private void CommitCoverRotationRevolution()
		{
			if (!_playbackAnimationsRunning || _isDisappearing)
				return;

			// Each pass runs from the current angle through +360 degrees, lasting at least 1 ms.
			// Frames store the angle mod 360, so stopping at 450 stores 90 and the next pass runs
			// from 90 to 450 without a jump.
			var fromDegrees = _coverRotationDegrees;
			var toDegrees = fromDegrees + 360d;
			var durationMs = (uint)Math.Max(1d, CoverRotationSeconds * 1000d);

			new Animation(value =>
			{
				_coverRotationDegrees = value % 360d;
				CoverRotationContainer.Rotation = _coverRotationDegrees;
			}, fromDegrees, toDegrees).Commit(
				CoverRotationContainer,
				CoverRotationAnimationKey,
				CoverRotationFrameMs,
				durationMs,
				Easing.Linear,
				(_, cancelled) =>
				{
					// A normal finish commits the next revolution; an abort or cleared flag ends
					// the chain.
					if (cancelled || !_playbackAnimationsRunning)
						return;

					_coverRotationDegrees %= 360d;
					CommitCoverRotationRevolution();
				});
		}

		private void StopCoverRotation()
		{
			CoverRotationContainer.AbortAnimation(CoverRotationAnimationKey);
		}

		private void AnimateGlowPulse(VisualElement glow, string key)
		{
			if (!_playbackAnimationsRunning)
				return;

			// One cycle rises from 0.15 to 0.35 over 1200 ms under key, then falls back under key
			// + "Down", then recurses, so a full pulse lasts 2400 ms until aborted or the flag is
			// cleared.
			new Animation(value => glow.Opacity = value, 0.15, 0.35, Easing.SinInOut).Commit(
				glow,
				key,
				GlowPulseFrameMs,
				1200,
				Easing.SinInOut,
				(_, cancelled) =>
				{
					if (cancelled || !_playbackAnimationsRunning)
						return;

					new Animation(value => glow.Opacity = value, 0.35, 0.15, Easing.SinInOut).Commit(
						glow,
						$"{key}Down",
						GlowPulseFrameMs,
						1200,
						Easing.SinInOut,
						(_, cancelledDown) =>
						{
							if (!cancelledDown && _playbackAnimationsRunning)
								AnimateGlowPulse(glow, key);
						});
				});
		}

		private static ConnectivityStateService ResolveConnectivityState()
		{
			// GetRequiredService throws if the service was not registered.
			return App.Services.GetRequiredService<ConnectivityStateService>();
		}
	}
}
