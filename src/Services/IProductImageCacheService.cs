using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Shared.Products;

namespace MobApp.Services;

public interface IProductImageCacheService
{
    /// <summary>Sets <see cref="ProductsDto.ImageDisplaySource"/> per product (UI / search / legacy rows).</summary>
    Task ApplyDisplayPathsAsync(
        IEnumerable<ProductsDto> products,
        CancellationToken cancellationToken = default);

    /// <summary>Purchased grid: cover art cached to disk at list-art size only (no file:// tiles).</summary>
    Task ApplyDisplayPathsAsync(
        IEnumerable<ProductsDto> products,
        int targetSizeDip,
        CancellationToken cancellationToken = default,
        bool assignResolvedSources = true);

    /// <summary>Resolves cover art to disk and updates <see cref="ProductsDto.ImageDisplaySource"/>.</summary>
    void ScheduleResolvedImages(IEnumerable<ProductsDto> products, int targetSizeDip);

    /// <summary>Fire-and-forget memory + disk prefetch for rows soon to scroll into view.</summary>
    void WarmImageCache(IEnumerable<ProductsDto> products, int targetSizeDip);

    /// <summary>
    /// targetSizeDip is part of the cache key, so the same path at a different size is a separate
    /// entry.
    /// </summary>
    ImageSource? GetImageSource(string pathOrUrl, int targetSizeDip);

    /// <summary>
    /// Synchronous lookup that never loads; use it while binding rows so scrolling does not wait on
    /// disk or network.
    /// </summary>
    bool TryGetCachedImageSource(string pathOrUrl, int targetSizeDip, out ImageSource? source);

    /// <summary>
    /// Loads from disk or network when not already cached.
    /// </summary>
    Task<ImageSource?> GetImageSourceAsync(string pathOrUrl, int targetSizeDip);
}
