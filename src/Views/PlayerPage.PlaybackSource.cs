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
        // This runs before the download check so that the check reads a consistent manifest for
        // this product.
        await _fileStorageService.EnsureManifestConsistencyAsync(_productId);

        // Zaten indirilmis dosyada internet / URI probunu tamamen atla.
        if (await _fileStorageService.IsDownloadedForCurrentUserAsync(_productId))
        {
            // A downloaded item plays from the device without any network or URI probe.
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

                var _services = Microsoft.Maui.Controls.Application.Current.Handler.MauiContext.Services;
                ApiService _apiService = _services.GetRequiredService<ApiService>();
                var _configService = _services.GetRequiredService<ConfigService>();

                var _fileInfoTask = _apiService.GetJsonAsync($"api/Products/{_productId}/fileinfo", false, default(CancellationToken), ApiService.ApiAuthMode.Authorized);
                var _streamTokenTask = _apiService.GetJsonAsync($"api/Products/{_productId}/stream-token", false, default(CancellationToken), ApiService.ApiAuthMode.Authorized);

                // Both requests run at the same time. The awaits below only read results that are
                // already complete. A fault in either request surfaces here and reaches the catch
                // below.
                var _apiResults = await Task.WhenAll(_fileInfoTask, _streamTokenTask);
                var _fileInfoJson = await _fileInfoTask;
                var _tokenJson = await _streamTokenTask;

                if (string.IsNullOrWhiteSpace(_fileInfoJson) || string.IsNullOrWhiteSpace(_tokenJson))
                {
                    await HandleMediaFailureAsync();
                }
                else
                {
                    var _fileRoot = JsonSerializer.Deserialize<ProductFileRoot>(_fileInfoJson);
                    var _file = _fileRoot?.Files?.FirstOrDefault();

                    if (_file == null)
                    {
                        await MainThread.InvokeOnMainThreadAsync(HideInitialLoadingImmediate);
                        await HandleMediaFailureAsync();
                        return;
                    }

                    var _tokenResult = JsonSerializer.Deserialize<StreamTokenResponse>(_tokenJson);

                    if (_tokenResult?.Token == null)
                    {
                        throw new Exception("Failed to obtain stream token");
                    }

                    var _apiBaseUrl = _configService.CurrentApiBaseUrl.TrimEnd('/');
                    var _fileName = _file.FileName;
                    var _apiSize = _file.Size;

                    // A size of zero or less is stored as 0, meaning unknown, and that skips the
                    // storage check below.
                    _totalFileSize = _apiSize > 0 ? _apiSize : 0;
                    _downloadedBytes = 0;

                    if (_totalFileSize > 0)
                    {
                        var _availableSpace = GetAvailableFreeSpace();
                        // A free-space reading of zero or less counts as unknown and does not
                        // block streaming. Only a known shortfall stops here. Example: 300 MB
                        // required and 120 MB free shows the alert and returns.
                        if (_availableSpace > 0 && _availableSpace < _totalFileSize)
                        {
                            await MainThread.InvokeOnMainThreadAsync(HideInitialLoadingImmediate);
                            await MainThread.InvokeOnMainThreadAsync(async () =>
                                await DisplayAlertAsync("Error",
                                    $"Insufficient storage. Required: {_totalFileSize / (1024 * 1024)} MB, Available: {_availableSpace / (1024 * 1024)} MB",
                                    "OK"));
                            return;
                        }
                    }

                    // The file name and token are escaped so reserved characters cannot break the
                    // path or the query string.
                    var _mediaUri = $"{_apiBaseUrl}/api/products/stream/{Uri.EscapeDataString(_fileName)}?token={Uri.EscapeDataString(_tokenResult.Token)}";

                    _fileStorageService.SaveLastPlayedProduct(_productId);

                    var _localPlaybackUrl = await StartLocalMediaProxyAsync(_mediaUri, _apiSize);

                    // This is read after the proxy has started. It stays null if no proxy exists.
                    _playbackAudioPath = _localMediaProxy?.CacheFilePath;

                    var _source = new UriMediaSource { Uri = new Uri(_localPlaybackUrl) };
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        AudioPlayer.Source = _source;
                        RequestAutoStartPlayback(refreshPosition: false);
                    });
                }
            }
            catch (Exception)
            {
                // The loading indicator is hidden before rethrowing, so a failed request does not
                // leave it on screen.
                await MainThread.InvokeOnMainThreadAsync(HideInitialLoadingImmediate);
                throw;
            }
        }
    }
    #endregion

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
        // An empty area draws nothing.
        if (dirtyRect.Width <= 0f || dirtyRect.Height <= 0f)
        {
            return;
        }

        float _baseY = dirtyRect.Height * 0.5f;
        // The amplitude is capped at 2.2. A 4-high view gets 1.68, and anything taller than about
        // 5.2 gets 2.2.
        float _amplitude = Math.Min(dirtyRect.Height * 0.42f, 2.2f);
        // This aims for about seven cycles across the width, with a wavelength of at least 16. A
        // 70-wide view gets 16, and a 350-wide view gets 50.
        float _waveLength = Math.Max(16f, dirtyRect.Width / 7f);
        var _path = new Microsoft.Maui.Graphics.PathF();
        bool _started = false;
        // Points are sampled every 1.5 units, so the last point can fall short of the right edge
        // by less than one step.
        const float _step = 1.5f;

        for (float _x = 0f; _x <= dirtyRect.Width; _x += _step)
        {
            // Phase shifts the wave sideways, so advancing it between redraws animates the wave.
            float _y = _baseY + MathF.Sin(_x / _waveLength * MathF.PI * 2f + Phase) * _amplitude;

            if (!_started)
            {
                _path.MoveTo(_x, _y);
                _started = true;
            }
            else
            {
                _path.LineTo(_x, _y);
            }
        }

        canvas.StrokeColor = WaveColor;
        canvas.StrokeSize = StrokeSize;
        canvas.StrokeLineCap = Microsoft.Maui.Graphics.LineCap.Round;
        canvas.DrawPath(_path);
    }
}
