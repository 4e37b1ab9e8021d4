using MobApp.Services;
using MobApp.Utilities;
using MobApp.Views.Popups;
using System.Security.Cryptography;
using Microsoft.Maui.Dispatching;
using System;
using System.Buffers;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Core.Primitives;
using Font = Microsoft.Maui.Font;
using FontAttributes = Microsoft.Maui.Controls.FontAttributes;
using ImageSource = Microsoft.Maui.Controls.ImageSource;
using Colors = Microsoft.Maui.Graphics.Colors;
using UriImageSource = Microsoft.Maui.Controls.UriImageSource;
using SkiaSharp;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Accessibility;
using Microsoft.Maui.Animations;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.Maui.Media;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Primitives;

namespace MobApp.Views;

public partial class PlayerPage : BannerContentPage
{
    private MediaElementState? SafeAudioPlayerState()
    {
        // Any exception while reading the player state is reported as null, the same as having no
        // player.
        try { return AudioPlayer?.CurrentState; } catch { return null; }
    }
    private static readonly Color PoorConnectionAccentColor = Color.FromArgb("#E65100");
    private static readonly TimeSpan AutoStartRetryDelay = TimeSpan.FromMilliseconds(150);

    private async Task ShowStorageFullAlertAsync()
    {
        // The initial loading layer is removed before the alert, so the two are never on screen
        // together.
        HideInitialLoadingImmediate();
        var popup = new CustomAlertPopup(
            "هشدار",
            "حافظه گوشی شما پُر است و\nامکان ذخیره سازی فایل نیست.",
            true,
            false,
            "متوجه شدم",
            "خیر");

        await this.ShowPopupAsync(
            popup,
            new PopupOptions { PageOverlayColor = Colors.Black.WithAlpha(0.7f) }
        );
    }

    /// <summary>
    /// Errors from the failure handling are swallowed here, so a timeout callback never throws.
    /// </summary>
    private async Task OnStreamTimeoutAsync()
    {
        try
        {
            await HandleMediaFailureAsync();
        }
        catch { }
    }

    private async Task OnCoverBytesFailedAsync()
    {
        // Once the page is leaving, no URL fallback is started.
        if (_isDisappearing)
        {
            return;
        }

        // Fallback: load cover directly by URL
        await ApplyCoverImageUrlFallbackAsync().ConfigureAwait(true);
    }

    private async Task LoadCoverImagesAsync()
    {
        // Without a cover URL there is neither a download nor a fallback.
        if (string.IsNullOrWhiteSpace(_coverImageUrl))
        {
            return;
        }

        try
        {
            byte[] bytes = await DownloadCoverBytesOnceAsync();
            // _isDisappearing is checked after every await, because the page can leave while work
            // is pending.
            if (_isDisappearing)
            {
                return;
            }

            // No bytes means the URL fallback, applied on the main thread.
            if (bytes == null || bytes.Length == 0)
            {
                await MainThread.InvokeOnMainThreadAsync(ApplyCoverImageUrlFallbackAsync);
                return;
            }

            // Density is read here, before the background decode that uses it.
            DisplayDensity.CaptureIfMainThread();
            double density = DisplayDensity.PixelsPerDip;
            SKBitmap? portraitBmp = null;
            SKBitmap? backgroundBmp = null;

            // Both sizes are decoded off the UI thread from the same bytes: a 250 portrait and a
            // 500 background capped at CoverBackgroundMaxPixels. ConfigureAwait(false) means what
            // follows may not run on the main thread.
            await Task.Run(() =>
            {
                portraitBmp = DecodeBitmapFromBytes(bytes, 250, density, null);
                backgroundBmp = DecodeBitmapFromBytes(bytes, 500, density, CoverBackgroundMaxPixels);
            }).ConfigureAwait(false);

            // Decoded bitmaps are disposed rather than applied if the page left during decoding.
            if (_isDisappearing)
            {
                portraitBmp?.Dispose();
                backgroundBmp?.Dispose();
                return;
            }

            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // Checked again on the main thread, since the page may have started leaving after
                // the previous check.
                if (_isDisappearing)
                {
                    portraitBmp?.Dispose();
                    backgroundBmp?.Dispose();
                    return;
                }

                ImageSource portraitSource = WrapDecodedCover(portraitBmp, bytes);
                ImageSource backgroundSource = WrapDecodedCover(backgroundBmp, bytes);
                await ApplyCoverSourcesWithFadeInAsync(portraitSource, backgroundSource).ConfigureAwait(true);
            });
        }
        catch
        {
            // Any failure in download, decode or apply ends in the URL fallback on the main
            // thread, which itself does nothing once the page is leaving.
            await MainThread.InvokeOnMainThreadAsync(OnCoverBytesFailedAsync);
        }
    }
}
