/*
 * Shows product thumbnails in a MAUI list by first giving each product an immediate display path
 * and then replacing it with a locally cached file once a background download finishes. The
 * immediate path is a cached file if one exists, otherwise the image URL. Custom images are
 * decoded off the UI thread with SkiaSharp at a power-of-two sample size fitted to the target size
 * in device pixels. The resulting sources are kept in an LRU of up to 80 entries keyed by path
 * plus size. Default covers skip decoding and the LRU. Product properties are written on the main
 * thread, while the LRU and the default-cover set each have their own lock.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using MobApp.Utilities;
using Shared.Products;
using SkiaSharp;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using SkiaSharp.Views.Maui.Controls;

namespace MobApp.Services
{
    public sealed class ProductImageCacheService : IProductImageCacheService
    {
        /// <summary>
        /// When RememberInLru pushes the index past this count, entries are dropped from the tail,
        /// which is the least recently used end.
        /// </summary>
        private const int MaxMemoryEntries = 80;

        /// <summary>
        /// A request that runs past the 20-second timeout surfaces as an
        /// OperationCanceledException, which DownloadToFileAsync rethrows and
        /// EnsureCachedAndUpdateAsync swallows, so the product keeps its current path.
        /// </summary>
        private readonly HttpClient _httpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        /// <summary>
        /// Serializes default-cover downloads, so products sharing one default URL fetch it once;
        /// later waiters find the file in the second existence check.
        /// </summary>
        private readonly SemaphoreSlim _defaultDownloadLock = new(1, 1);
        private readonly object _memoryLock = new();
        /// <summary>
        /// Maps a "path_size" key to its node in _memoryLru; both collections are changed together
        /// under _memoryLock so they always describe the same entries.
        /// </summary>
        private readonly Dictionary<string, LinkedListNode<MemoryCacheEntry>> _memoryIndex =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Ordered most recently used first; hits and inserts move a node to the front, and
        /// eviction takes from the back.
        /// </summary>
        private readonly LinkedList<MemoryCacheEntry> _memoryLru = new();

        private readonly object _defaultCoverLock = new();
        /// <summary>
        /// Paths that were seen for products without a custom image; it only grows, and it lets
        /// IsDefaultCoverKey recognise default covers whose path carries no telltale name fragment,
        /// such as a raw URL.
        /// </summary>
        private readonly HashSet<string> _defaultCoverKeys = new(StringComparer.OrdinalIgnoreCase);

        public Task ApplyDisplayPathsAsync(
            IEnumerable<ProductsDto> products,
            CancellationToken cancellationToken = default)
        {
            // A list with no explicit size resolves images at 160 dip.
            return ApplyDisplayPathsAsync(products, 160, cancellationToken);
        }

        public Task ApplyDisplayPathsAsync(
            IEnumerable<ProductsDto> products,
            int targetSizeDip,
            CancellationToken cancellationToken = default)
        {
            return ApplyDisplayPathsAsync(products, targetSizeDip, cancellationToken, assignResolvedSources: true);
        }

        /// <summary>
        /// The work runs in three phases: paths are computed on the calling thread, then assigned
        /// on the main thread, then a download task is started per product. Sizes below 48 are
        /// raised to 48, so a request for 20 dip decodes as 48.
        /// </summary>
        public async Task ApplyDisplayPathsAsync(
            IEnumerable<ProductsDto> products,
            int targetSizeDip,
            CancellationToken cancellationToken,
            bool assignResolvedSources)
        {
            // The list is materialized once because it is indexed twice and captured by the
            // main-thread lambda.
            var productList = products as IList<ProductsDto> ?? products.ToList();
            targetSizeDip = Math.Max(48, targetSizeDip);
            DisplayDensity.CaptureIfMainThread();

            // Paths are computed before switching threads so the File.Exists checks inside
            // GetImmediateDisplayPath run on the caller rather than on the UI thread.
            var immediatePaths = new string[productList.Count];
            for (var i = 0; i < productList.Count; i++)
            {
                var product = productList[i];
                immediatePaths[i] = GetImmediateDisplayPath(product);
                // The fallback URL of a product without a custom image is registered too, so later
                // lookups on that URL skip decoding and the LRU.
                if (!product.HasCustomImage)
                {
                    RegisterDefaultCoverKey(immediatePaths[i]);
                }
            }

            await RunOnMainAsync(() =>
            {
                for (var i = 0; i < productList.Count; i++)
                {
                    var product = productList[i];
                    product.ProductImageLocalPath = immediatePaths[i];
                    if (assignResolvedSources)
                    {
                        AssignOrScheduleResolvedImage(product, targetSizeDip, cancellationToken);
                    }
                }
            }).ConfigureAwait(false);

            // With false, only ProductImageLocalPath is set; no image source is resolved and
            // nothing is downloaded.
            if (!assignResolvedSources)
            {
                return;
            }

            foreach (var product in productList)
            {
                // The tasks are not awaited; each one later swaps in the cached file path and
                // resolves the image for it on the main thread.
                _ = EnsureCachedAndUpdateAsync(product, targetSizeDip, cancellationToken);
            }
        }

        /// <summary>Assigns cached bitmaps on the UI thread; decodes background items off-thread.</summary>
        public void ScheduleResolvedImages(IEnumerable<ProductsDto> products, int targetSizeDip)
        {
            targetSizeDip = Math.Max(48, targetSizeDip);
            DisplayDensity.CaptureIfMainThread();

            var productList = products as IList<ProductsDto> ?? products.ToList();

            // Called from a background thread, the method reposts itself with the already built
            // list, and the reposted call then captures the display density on the main thread.
            if (!MainThread.IsMainThread)
            {
                MainThread.BeginInvokeOnMainThread(() => ScheduleResolvedImages(productList, targetSizeDip));
                return;
            }

            foreach (var product in productList)
            {
                if (string.IsNullOrEmpty(product.ProductImageLocalPath))
                {
                    product.ProductImageLocalPath = GetImmediateDisplayPath(product);
                }

                // A product is only reprocessed when its size changed or nothing is resolved yet,
                // so repeated calls at the same size do no work.
                if (product.ResolvedImageSourceSizeDip != targetSizeDip
                    || product.ResolvedImageSource is null)
                {
                    AssignOrScheduleResolvedImage(product, targetSizeDip, CancellationToken.None);
                }
            }
        }

        /// <summary>Downloads remote images to disk in the background so the next list layout can show them instantly.</summary>
        public void WarmImageCache(IEnumerable<ProductsDto> products, int targetSizeDip)
        {
            targetSizeDip = Math.Max(48, targetSizeDip);
            // Each task is the same download-then-update step used by ApplyDisplayPathsAsync, so
            // finished downloads also replace ProductImageLocalPath and resolve the image, not
            // just fill the disk cache.
            foreach (var product in products)
            {
                _ = EnsureCachedAndUpdateAsync(product, targetSizeDip, CancellationToken.None);
            }
        }

        /// <summary>
        /// The checks run in order: a default cover gets an undecoded source, an LRU hit is applied
        /// at once, and anything else is decoded asynchronously.
        /// </summary>
        private void AssignOrScheduleResolvedImage(
            ProductsDto product,
            int targetSizeDip,
            CancellationToken cancellationToken)
        {
            if (!MainThread.IsMainThread)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                    AssignOrScheduleResolvedImage(product, targetSizeDip, cancellationToken));
                return;
            }

            var pathOrUrl = product.ProductImageLocalPath;
            if (string.IsNullOrEmpty(pathOrUrl))
            {
                return;
            }

            // Default covers must take this branch because TryGetCachedImageSource always reports
            // a miss for them.
            if (!product.HasCustomImage || IsDefaultCoverKey(pathOrUrl))
            {
                ApplyResolvedImage(
                    product,
                    CreateLightweightImageSource(pathOrUrl),
                    targetSizeDip);
                return;
            }

            if (TryGetCachedImageSource(pathOrUrl, targetSizeDip, out var cachedSource)
                && cachedSource != null)
            {
                ApplyResolvedImage(product, cachedSource, targetSizeDip);
                return;
            }

            // The path is captured so AssignDecodedAsync can tell whether the product moved to
            // another image while decoding.
            var pathAtStart = pathOrUrl;
            _ = AssignDecodedAsync(product, pathAtStart, targetSizeDip, cancellationToken);
        }


        /// <summary>
        /// Both exception handlers swallow everything, so the discarded task never faults; a failed
        /// decode simply leaves the product's current source in place.
        /// </summary>
        private async Task AssignDecodedAsync(
            ProductsDto product,
            string pathAtStart,
            int targetSizeDip,
            CancellationToken cancellationToken)
        {
            try
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                var source = await GetImageSourceAsync(pathAtStart, targetSizeDip)
                    .ConfigureAwait(false);

                await RunOnMainAsync(() =>
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // A stale result is dropped unless the product's current path counts as a
                    // default cover, in which case the decoded source is still applied.
                    if (!string.Equals(product.ProductImageLocalPath, pathAtStart, StringComparison.Ordinal)
                        && !IsDefaultCoverKey(product.ProductImageLocalPath ?? string.Empty))
                    {
                        return;
                    }

                    // The source is non-null here because GetImageSourceAsync returns null only
                    // for an empty path, and pathAtStart was checked non-empty by the caller.
                    ApplyResolvedImage(product, source!, targetSizeDip);
                }).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
        }

        private static void ApplyResolvedImage(
            ProductsDto product,
            ImageSource source,
            int targetSizeDip)
        {
            if (!MainThread.IsMainThread)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                    ApplyResolvedImage(product, source, targetSizeDip));
                return;
            }

            // When the scroll gate accepts the source and size, the product is left unchanged here
            // and the gate holds them.
            if (ProductListScrollGate.TryDefer(product, source, targetSizeDip))
            {
                return;
            }

            product.ResolvedImageSource = source;
            product.ResolvedImageSourceSizeDip = targetSizeDip;
        }

        /// <summary>
        /// An http or https URL loads by URI and a file URI loads by its local path; any other
        /// string, including a relative path, is treated as a file name. A rooted path can parse as
        /// a file URI, hence the LocalPath branch.
        /// </summary>
        private static ImageSource CreateLightweightImageSource(string pathOrUrl)
        {
            if (Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var uri))
            {
                if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                {
                    return ImageSource.FromUri(uri);
                }

                if (uri.Scheme == Uri.UriSchemeFile && !string.IsNullOrEmpty(uri.LocalPath))
                {
                    return ImageSource.FromFile(uri.LocalPath);
                }
            }

            return ImageSource.FromFile(pathOrUrl);
        }

        public ImageSource? GetImageSource(string pathOrUrl, int targetSizeDip)
        {
            TryGetCachedImageSource(pathOrUrl, targetSizeDip, out var source);
            return source;
        }

        /// <summary>
        /// Keys join the path and size, so "/cache/product_7_ab12cd34.jpg" at 160 dip becomes
        /// "/cache/product_7_ab12cd34.jpg_160". A hit moves the entry to the front of the LRU.
        /// </summary>
        public bool TryGetCachedImageSource(string pathOrUrl, int targetSizeDip, out ImageSource? source)
        {
            source = null;

            if (string.IsNullOrEmpty(pathOrUrl) || IsDefaultCoverKey(pathOrUrl))
            {
                return false;
            }

            var cacheKey = pathOrUrl + "_" + targetSizeDip;

            lock (_memoryLock)
            {
                if (_memoryIndex.TryGetValue(cacheKey, out var node))
                {
                    _memoryLru.Remove(node);
                    _memoryLru.AddFirst(node);
                    source = node.Value.Source;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// After a cache miss, the file is decoded on the thread pool, and the result is wrapped
        /// and stored on the main thread. If decoding yields nothing, as for remote URLs or missing
        /// files, an undecoded source is created and remembered under the same key.
        /// </summary>
        public async Task<ImageSource?> GetImageSourceAsync(string pathOrUrl, int targetSizeDip)
        {
            if (string.IsNullOrEmpty(pathOrUrl))
            {
                return null;
            }

            if (TryGetCachedImageSource(pathOrUrl, targetSizeDip, out var cached) && cached != null)
            {
                return cached;
            }

            if (IsDefaultCoverKey(pathOrUrl))
            {
                return await RunOnMainAsync(() => CreateLightweightImageSource(pathOrUrl))
                    .ConfigureAwait(false);
            }

            // The density is read here, on the calling thread, and passed into the worker rather
            // than read inside it.
            var density = DisplayDensity.PixelsPerDip;
            var capturedPath = pathOrUrl;
            var bitmap = await Task.Run(() => TryDecodeLocalFile(capturedPath, targetSizeDip, density))
                .ConfigureAwait(false);

            return await RunOnMainAsync(() =>
            {
                // Another call may have stored this key while this one was decoding; that entry
                // wins, and the freshly decoded bitmap is disposed.
                if (TryGetCachedImageSource(capturedPath, targetSizeDip, out var fromCache) && fromCache != null)
                {
                    bitmap?.Dispose();
                    return fromCache;
                }

                ImageSource source = bitmap != null
                    ? new SKBitmapImageSource { Bitmap = bitmap }
                    : CreateLightweightImageSource(capturedPath);

                RememberInLru(capturedPath + "_" + targetSizeDip, source);
                return source;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// For an existing key the entry is only promoted, and the new source is ignored. The 81st
        /// distinct key evicts the tail entry.
        /// </summary>
        private void RememberInLru(string cacheKey, ImageSource source)
        {
            lock (_memoryLock)
            {
                if (_memoryIndex.TryGetValue(cacheKey, out var existing))
                {
                    _memoryLru.Remove(existing);
                    _memoryLru.AddFirst(existing);
                    return;
                }

                var entry = new MemoryCacheEntry { Key = cacheKey, Source = source };
                var node = _memoryLru.AddFirst(entry);
                _memoryIndex[cacheKey] = node;

                while (_memoryIndex.Count > MaxMemoryEntries)
                {
                    var evict = _memoryLru.Last;
                    if (evict is null)
                    {
                        break;
                    }

                    _memoryLru.RemoveLast();
                    _memoryIndex.Remove(evict.Value.Key);
                }
            }
        }

        private void RegisterDefaultCoverKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            lock (_defaultCoverLock)
            {
                _defaultCoverKeys.Add(key);
            }
        }

        private bool IsDefaultCoverKey(string pathOrUrl)
        {
            // Files written by GetDefaultCoverFilePath carry this prefix, so they are recognised
            // without taking the lock.
            if (pathOrUrl.Contains("default_cover_", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (pathOrUrl.Contains("defaultcover", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            lock (_defaultCoverLock)
            {
                return _defaultCoverKeys.Contains(pathOrUrl);
            }
        }

        /// <summary>Loads at a reduced sample size to avoid OOM on large images.</summary>
        private static SKBitmap? TryDecodeLocalFile(string pathOrUrl, int targetSizeDip, double density)
        {
            // Remote URLs return null, so downloads happen only through DownloadToFileAsync and
            // never during decoding.
            string? filePath = null;

            if (Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var uri))
            {
                if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                {
                    return null;
                }

                if (uri.Scheme == Uri.UriSchemeFile && !string.IsNullOrEmpty(uri.LocalPath))
                {
                    filePath = uri.LocalPath;
                }
            }

            filePath ??= pathOrUrl;
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return null;
            }

            return DecodeBitmapWithTargetSize(filePath, targetSizeDip, density);
        }

        /// <summary>
        /// The method picks the largest power-of-two sample size that keeps the longest side at or
        /// above the target in pixels. For example, 160 dip at density 3 gives 480 px. A 4000×3000
        /// image has a ratio of about 8.33, so the sample size becomes 8 and the output is 500×375.
        /// Below a ratio of 2 the image decodes at full size, and any exception yields null.
        /// </summary>
        private static SKBitmap? DecodeBitmapWithTargetSize(
            string filePath,
            int targetSizeDip,
            double density)
        {
            try
            {
                using var codec = SKCodec.Create(filePath);
                if (codec == null)
                {
                    return null;
                }

                var origInfo = codec.Info;

                // If the density is not positive, the method assumes 2.5 pixels per dip.
                if (density <= 0)
                {
                    density = 2.5;
                }

                var targetPx = targetSizeDip * density;

                var maxSide = Math.Max(origInfo.Width, origInfo.Height);
                var ratio = maxSide / targetPx;

                var sampleSize = 1;
                if (ratio >= 2)
                {
                    while (sampleSize * 2 <= ratio)
                    {
                        sampleSize *= 2;
                    }
                }

                var newWidth = Math.Max(1, origInfo.Width / sampleSize);
                var newHeight = Math.Max(1, origInfo.Height / sampleSize);

                var newInfo = new SKImageInfo(newWidth, newHeight, origInfo.ColorType, origInfo.AlphaType);
                return DecodeSampled(codec, newInfo, sampleSize);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Decodes at 1/sampleSize. The codec decodes only at the sizes it supports (a PNG only at
        /// full size), so the bitmap is then resized to sampledInfo's size.
        /// </summary>
        internal static SKBitmap? DecodeSampled(SKCodec codec, SKImageInfo sampledInfo, int sampleSize)
        {
            // The codec reports the nearest size it can decode to directly; decoding happens at
            // that size and only then falls back to a resize.
            var scaled = codec.GetScaledDimensions(1f / sampleSize);
            var decodeInfo = sampledInfo.WithSize(scaled.Width, scaled.Height);
            var result = new SKBitmap(decodeInfo);
            var scanlineResult = codec.GetPixels(decodeInfo, result.GetPixels());

            // IncompleteInput still returns the bitmap, so a truncated file shows whatever pixels
            // were decoded.
            if (scanlineResult != SKCodecResult.Success && scanlineResult != SKCodecResult.IncompleteInput)
            {
                result.Dispose();
                return null;
            }

            if (decodeInfo.Size == sampledInfo.Size)
            {
                return result;
            }

            // The intermediate bitmap is disposed after Resize produces a separate copy at
            // sampledInfo's size with linear filtering.
            using (result)
            {
                return result.Resize(sampledInfo, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            }
        }

        /// <summary>
        /// A product with a custom image uses its cached file, which is named by product id and URL
        /// hash; otherwise it uses the shared default-cover file. Either falls back to the raw
        /// image string when no file exists.
        /// </summary>
        private static string GetImmediateDisplayPath(ProductsDto product)
        {
            if (!product.HasCustomImage)
            {
                return GetDefaultCoverPathIfExists(product.ProductImageString) ?? product.ProductImageString;
            }

            var cachedPath = GetCustomImagePathIfExists(product.ProductId, product.ProductImageString);
            return cachedPath ?? product.ProductImageString;
        }

        private async Task EnsureCachedAndUpdateAsync(
            ProductsDto product,
            int targetSizeDip,
            CancellationToken cancellationToken)
        {
            try
            {
                string? localPath;
                if (product.HasCustomImage)
                {
                    localPath = await EnsureCustomImageCachedAsync(
                        product.ProductId,
                        product.ProductImageString,
                        cancellationToken);
                }
                else
                {
                    localPath = await EnsureDefaultCoverCachedAsync(
                        product.ProductImageString,
                        cancellationToken);
                }

                // A null path means the download failed or there was no URL, and the product keeps
                // its immediate path.
                if (localPath == null || cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                await RunOnMainAsync(() =>
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    if (!product.HasCustomImage)
                    {
                        // The cached default-cover file is registered here before it becomes the
                        // product's path.
                        RegisterDefaultCoverKey(localPath);
                    }

                    product.ProductImageLocalPath = localPath;
                    AssignOrScheduleResolvedImage(product, targetSizeDip, cancellationToken);
                }).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        private static string? GetDefaultCoverPathIfExists(string? defaultUrl)
        {
            if (string.IsNullOrEmpty(defaultUrl))
            {
                return null;
            }

            var path = GetDefaultCoverFilePath(defaultUrl);
            return File.Exists(path) ? path : null;
        }

        private static string? GetCustomImagePathIfExists(int productId, string? imageUrl)
        {
            if (string.IsNullOrEmpty(imageUrl))
            {
                return null;
            }

            var path = GetCustomImageFilePath(productId, imageUrl);
            return File.Exists(path) ? path : null;
        }

        /// <summary>
        /// This produces names such as "default_cover_1a2b3c4d.png"; the prefix is what
        /// IsDefaultCoverKey matches first.
        /// </summary>
        private static string GetDefaultCoverFilePath(string defaultUrl)
        {
            var extension = GetExtension(defaultUrl);
            var hash = ComputeUrlHash(defaultUrl);
            return Path.Combine(FileSystem.CacheDirectory, $"default_cover_{hash}{extension}");
        }

        private static string GetCustomImageFilePath(int productId, string imageUrl)
        {
            var extension = GetExtension(imageUrl);
            var hash = ComputeUrlHash(imageUrl);
            // The product id is part of the name, so two products with the same image URL get
            // separate cached files.
            return Path.Combine(FileSystem.CacheDirectory, $"product_{productId}_{hash}{extension}");
        }

        private static string GetExtension(string url)
        {
            var ext = Path.GetExtension(url)?.ToLowerInvariant();
            // A URL with no extension is cached as ".jpg".
            return string.IsNullOrEmpty(ext) ? ".jpg" : ext;
        }

        private static string ComputeUrlHash(string url)
        {
            // The hash keeps the first 4 bytes of the SHA-256 digest, giving 8 lowercase hex
            // characters.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))[..4]).ToLowerInvariant();
        }

        private async Task<string?> EnsureDefaultCoverCachedAsync(
            string? defaultUrl,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(defaultUrl))
            {
                return null;
            }

            var filePath = GetDefaultCoverFilePath(defaultUrl);

            // This check skips the semaphore entirely once the file exists.
            if (File.Exists(filePath))
            {
                return filePath;
            }

            // WaitAsync sits outside the try, so a cancellation while waiting throws without
            // reaching Release, and the semaphore is released only after it was acquired.
            await _defaultDownloadLock.WaitAsync(cancellationToken);
            try
            {
                if (File.Exists(filePath))
                {
                    return filePath;
                }

                return await DownloadToFileAsync(defaultUrl, filePath, cancellationToken);
            }
            finally
            {
                _defaultDownloadLock.Release();
            }
        }

        private async Task<string?> EnsureCustomImageCachedAsync(
            int productId,
            string? imageUrl,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(imageUrl))
            {
                return null;
            }

            var filePath = GetCustomImageFilePath(productId, imageUrl);

            if (File.Exists(filePath))
            {
                return filePath;
            }

            // These downloads are not serialized; two calls for the same file can both download,
            // and the last Move overwrites the first.
            return await DownloadToFileAsync(imageUrl, filePath, cancellationToken);
        }

        private async Task<string?> DownloadToFileAsync(
            string url,
            string filePath,
            CancellationToken cancellationToken)
        {
            // Written under a name of its own and moved into place whole, so a cancelled or
            // concurrent write never leaves a partial file at the cached path.
            var tempPath = $"{filePath}.{Guid.NewGuid():N}.tmp";
            try
            {
                // The whole response is buffered in memory before it is written.
                var bytes = await _httpClient.GetByteArrayAsync(url, cancellationToken);
                await File.WriteAllBytesAsync(tempPath, bytes, cancellationToken);
                File.Move(tempPath, filePath, true);
                return filePath;
            }
            catch (HttpRequestException)
            {
                return null;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return null;
            }
            finally
            {
                // The temp file still exists here only if the write or Move did not complete.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }

        /// <summary>
        /// On the main thread the action runs inline, so callers already there see its effects
        /// before the call returns, without a queue hop.
        /// </summary>
        private static Task RunOnMainAsync(Action action)
        {
            if (MainThread.IsMainThread)
            {
                action();
                return Task.CompletedTask;
            }

            return MainThread.InvokeOnMainThreadAsync(action);
        }

        private static Task<T> RunOnMainAsync<T>(Func<T> func)
        {
            if (MainThread.IsMainThread)
            {
                return Task.FromResult(func());
            }

            return MainThread.InvokeOnMainThreadAsync(func);
        }

        private sealed class MemoryCacheEntry
        {
            /// <summary>
            /// The key is stored so eviction from the list tail can also remove the matching index
            /// entry.
            /// </summary>
            public required string Key { get; init; }
            public required ImageSource Source { get; init; }
        }
    }
}
