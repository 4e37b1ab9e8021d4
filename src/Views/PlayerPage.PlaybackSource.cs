/*
 * Chooses where a product's audio comes from when the player page appears. If the file is already
 * downloaded for the current user, it plays locally; if the device is effectively offline, it goes
 * to media-failure handling. Otherwise it shows a loading indicator, fetches file info and a
 * stream token in parallel, checks free space, and builds a tokenized stream URI. That URI is
 * routed through a local media proxy, and the proxy's URL is handed to the player with auto-start.
 * Also defined here are a status-badge enum and a drawable that strokes an animatable sine wave.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using MobApp.Services;
using Shared.Products;

namespace MobApp.Views;

public partial class PlayerPage : BannerContentPage
{
    #region MAUI Lifecycle Events
    private async Task OnAppearingAsync()
    {
        await _fileStorageService.EnsureManifestConsistencyAsync(_productId);

        // Zaten indirilmis dosyada internet / URI probunu tamamen atla.
        if (await _fileStorageService.IsDownloadedForCurrentUserAsync(_productId))
        {
            await PlayFromLocalAsync();
        }
        else if (ConnectivityStateService.IsEffectivelyOfflineForUserMessaging())
        {
            await HandleMediaFailureAsync();
        }
        else
        {
            // Efektif online: yukleme gostergesini goster.
            await MainThread.InvokeOnMainThreadAsync(ShowInitialLoading);

            try
            {
                UpsertPlayerProductMetadataAsync();

                var services = Microsoft.Maui.Controls.Application.Current.Handler.MauiContext.Services;
                ApiService apiService = services.GetRequiredService<ApiService>();
                var configService = services.GetRequiredService<ConfigService>();

                // Both requests start before either is awaited, so they run concurrently; awaiting
                // each task after WhenAll only reads results that are already complete.
                var fileInfoTask = apiService.GetJsonAsync($"api/Products/{_productId}/fileinfo", false, default(CancellationToken), ApiService.ApiAuthMode.Authorized);
                var streamTokenTask = apiService.GetJsonAsync($"api/Products/{_productId}/stream-token", false, default(CancellationToken), ApiService.ApiAuthMode.Authorized);

                // If either request faults, WhenAll throws here and the catch below hides the
                // loading indicator before rethrowing.
                await Task.WhenAll(fileInfoTask, streamTokenTask);
                var fileInfoJson = await fileInfoTask;
                var tokenJson = await streamTokenTask;

                if (string.IsNullOrWhiteSpace(fileInfoJson) || string.IsNullOrWhiteSpace(tokenJson))
                {
                    await HandleMediaFailureAsync();
                }
                else
                {
                    var fileRoot = JsonSerializer.Deserialize<ProductFileRoot>(fileInfoJson);
                    // Only the first listed file is used; a null root or null Files list also
                    // yields null here.
                    var file = fileRoot?.Files?.FirstOrDefault();

                    if (file == null)
                    {
                        await MainThread.InvokeOnMainThreadAsync(HideInitialLoadingImmediate);
                        await HandleMediaFailureAsync();
                        return;
                    }

                    var tokenResult = JsonSerializer.Deserialize<StreamTokenResponse>(tokenJson);

                    if (tokenResult?.Token == null)
                    {
                        // This exception lands in the catch below, so the indicator is hidden
                        // before it propagates.
                        throw new Exception("Failed to obtain stream token");
                    }

                    var apiBaseUrl = configService.CurrentApiBaseUrl.TrimEnd('/');
                    var fileName = file.FileName;
                    var apiSize = file.Size;

                    // A non-positive API size becomes 0, which skips the free-space check below.
                    _totalFileSize = apiSize > 0 ? apiSize : 0;
                    _downloadedBytes = 0;

                    if (_totalFileSize > 0)
                    {
                        var availableSpace = GetAvailableFreeSpace();
                        // Zero or negative free space is treated as unknown and not blocking. For
                        // example, with 157,286,400 bytes required and 104,857,600 free, the alert
                        // reads 150 MB and 100 MB; integer division truncates partial megabytes.
                        if (availableSpace > 0 && availableSpace < _totalFileSize)
                        {
                            await MainThread.InvokeOnMainThreadAsync(HideInitialLoadingImmediate);
                            await MainThread.InvokeOnMainThreadAsync(async () =>
                                await DisplayAlertAsync("Error",
                                    $"Insufficient storage. Required: {_totalFileSize / (1024 * 1024)} MB, Available: {availableSpace / (1024 * 1024)} MB",
                                    "OK"));
                            return;
                        }
                    }

                    // The file name and token are both escaped so spaces or reserved characters
                    // cannot break the path or query string.
                    var mediaUri = $"{apiBaseUrl}/api/products/stream/{Uri.EscapeDataString(fileName)}?token={Uri.EscapeDataString(tokenResult.Token)}";

                    _fileStorageService.SaveLastPlayedProduct(_productId);

                    // The proxy receives the remote stream URI and the API size, and returns a
                    // local URL for the player to use instead of the remote one.
                    var localPlaybackUrl = await StartLocalMediaProxyAsync(mediaUri, apiSize);

                    // Holds the proxy's cache file path, or null when no proxy exists.
                    _playbackAudioPath = _localMediaProxy?.CacheFilePath;

                    var source = new UriMediaSource { Uri = new Uri(localPlaybackUrl) };
                    // The source assignment and auto-start run on the main thread because they
                    // touch the UI player control.
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        AudioPlayer.Source = source;
                        RequestAutoStartPlayback(refreshPosition: false);
                    });
                }
            }
            catch (Exception)
            {
                // Hides the loading indicator so it does not stay on screen after an exception.
                await MainThread.InvokeOnMainThreadAsync(HideInitialLoadingImmediate);
                throw;
            }
        }
    }
    #endregion

    /// <summary>
    /// None is 0, so a default value of this enum means no badge.
    /// </summary>
    private enum PlayerStatusBadgeState
    {
        None = 0,
        Saving = 1,
        SavedSuccess = 2,
        PoorConnection = 3,
        MediaError = 4,
    }
}

internal sealed class InitialLoadingWaveDrawable : IDrawable
{
    public const float StrokeSize = 2f;

    public float Phase { get; set; }

    public Microsoft.Maui.Graphics.Color WaveColor { get; set; } = Microsoft.Maui.Graphics.Colors.Blue;

    public void Draw(Microsoft.Maui.Graphics.ICanvas canvas, Microsoft.Maui.Graphics.RectF dirtyRect)
    {
        // An empty or negative area draws nothing.
        if (dirtyRect.Width <= 0f || dirtyRect.Height <= 0f)
        {
            return;
        }

        float baseY = dirtyRect.Height * 0.5f;
        // Amplitude is capped at 2.2. For a height of 10, this gives min(4.2, 2.2) = 2.2 above and
        // below the midline.
        float amplitude = Math.Min(dirtyRect.Height * 0.42f, 2.2f);
        // A width of 140 gives a 20-unit wavelength, about seven cycles; narrow views keep at
        // least 16 units, so a width of 70 shows fewer cycles.
        float waveLength = Math.Max(16f, dirtyRect.Width / 7f);
        var path = new Microsoft.Maui.Graphics.PathF();
        bool started = false;
        const float step = 1.5f;

        // Samples every 1.5 units; the first point starts the path and each later point extends it
        // with a line.
        for (float x = 0f; x <= dirtyRect.Width; x += step)
        {
            // Phase shifts the wave in radians, so advancing it between redraws makes the wave
            // appear to move.
            float y = baseY + MathF.Sin(x / waveLength * MathF.PI * 2f + Phase) * amplitude;

            if (!started)
            {
                path.MoveTo(x, y);
                started = true;
            }
            else
            {
                path.LineTo(x, y);
            }
        }

        canvas.StrokeColor = WaveColor;
        canvas.StrokeSize = StrokeSize;
        canvas.StrokeLineCap = Microsoft.Maui.Graphics.LineCap.Round;
        canvas.DrawPath(path);
    }
}
