/*
 * Connects product DTOs to list thumbnail callbacks and tracks live views by product id. The
 * scheduling and path-preparation helpers hand only the DTOs to the image cache service at a
 * target size, 56 by default. The apply helpers push each DTO's ResolvedImageSource to its
 * callback on the main thread. WireThumbnailUpdates keeps a callback current through
 * PropertyChanged until UnwireThumbnailUpdates removes the same handler, and ProductViewRegistry
 * maps product ids to weakly held Border views.
 */
using System.Collections.Concurrent;
using MobApp.Services;
using Shared.Products;

namespace MobApp.Utilities;

/// <summary>Миниатюры товаров для списков (56dip).</summary>
public static class ProductThumbnailHelper
{
    public const int ListThumbnailSizeDip = 56;

    public static void ScheduleThumbnailImages(
        IProductImageCacheService cache,
        IList<(ProductsDto Dto, Action<ImageSource?> Apply)> pairs,
        int targetSizeDip = ListThumbnailSizeDip)
    {
        if (pairs.Count == 0)
            return;

        // The Apply callbacks are not used here; only the DTOs go to the cache, first for
        // resolved-source scheduling and then for warming.
        cache.ScheduleResolvedImages(pairs.Select(p => p.Dto), targetSizeDip);
        cache.WarmImageCache(pairs.Select(p => p.Dto), targetSizeDip);
    }

    public static System.ComponentModel.PropertyChangedEventHandler WireThumbnailUpdates(
        ProductsDto dto,
        Action<ImageSource?> apply)
    {
        System.ComponentModel.PropertyChangedEventHandler handler = (_, e) =>
        {
            // A change to either property reapplies the current ResolvedImageSource; a value that
            // is not an ImageSource reaches the callback as null.
            if (e.PropertyName is nameof(ProductsDto.ResolvedImageSource) or nameof(ProductsDto.ProductImageLocalPath))
                ApplyOnMain(apply, dto.ResolvedImageSource as ImageSource);
        };
        dto.PropertyChanged += handler;
        // Applies once immediately so the callback need not wait for the first change. The
        // returned handler must be kept and passed to UnwireThumbnailUpdates, because the DTO's
        // event keeps the callback alive until then.
        ApplyOnMain(apply, dto.ResolvedImageSource as ImageSource);
        return handler;
    }

    private static void ApplyOnMain(Action<ImageSource?> apply, ImageSource? source)
    {
        // Runs inline on the main thread; from any other thread it is posted without waiting, so
        // the callback may run after this method returns.
        if (MainThread.IsMainThread)
            apply(source);
        else
            MainThread.BeginInvokeOnMainThread(() => apply(source));
    }

    public static void UnwireThumbnailUpdates(ProductsDto dto, System.ComponentModel.PropertyChangedEventHandler handler)
        => dto.PropertyChanged -= handler;

    /// <summary>Готовит пути миниатюр без обновления ResolvedImageSource.</summary>
    public static Task PrepareThumbnailPathsAsync(
        IProductImageCacheService cache,
        IList<(ProductsDto Dto, Action<ImageSource?> Apply)> pairs,
        int targetSizeDip = ListThumbnailSizeDip,
        CancellationToken cancellationToken = default)
    {
        if (pairs.Count == 0)
            return Task.CompletedTask;

        return cache.ApplyDisplayPathsAsync(pairs.Select(p => p.Dto), targetSizeDip, cancellationToken, assignResolvedSources: false);
    }

    /// <summary>Готовит пути миниатюр и применяет картинки на главном потоке.</summary>
    public static async Task ApplyThumbnailsAsync(
        IProductImageCacheService cache,
        IList<(ProductsDto Dto, Action<ImageSource?> Apply)> pairs,
        int targetSizeDip = ListThumbnailSizeDip,
        CancellationToken cancellationToken = default)
    {
        if (pairs.Count == 0)
            return;

        await cache.ApplyDisplayPathsAsync(pairs.Select(p => p.Dto), targetSizeDip, cancellationToken, assignResolvedSources: true).ConfigureAwait(false);

        // ApplyDisplayPathsAsync (ConfigureAwait false) завершается на фоновом потоке.
        // Обновляем UI-элементы через MainThread, не блокируя фоновый поток.
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            // All callbacks run in one main-thread call, after the cache has assigned the resolved
            // sources.
            foreach (var (dto, apply) in pairs)
                apply(dto.ResolvedImageSource as ImageSource);
        });
    }

    /// <summary>Стабильный ключ кэша для транзакции (не меняется при обновлении ленты).</summary>
    public static int TransactionCacheProductId(long transactionId)
        => -unchecked((int)(transactionId % int.MaxValue));
}

/// <summary>Регистр активных Border по productId.</summary>
public static class ProductViewRegistry
{
    /// <summary>
    /// The last registration for an id wins; holding borders weakly lets collected views drop out
    /// without an Unregister call.
    /// </summary>
    private static readonly ConcurrentDictionary<int, WeakReference<Microsoft.Maui.Controls.Border>> _map = new();

    public static void Register(int productId, Microsoft.Maui.Controls.Border border)
        => _map[productId] = new WeakReference<Microsoft.Maui.Controls.Border>(border);

    public static void Unregister(int productId)
        => _map.TryRemove(productId, out _);

    public static Microsoft.Maui.Controls.Border? GetView(int productId)
    {
        if (_map.TryGetValue(productId, out var weak))
        {
            if (weak.TryGetTarget(out var border))
                return border;
            // A collected border's entry is pruned on lookup, so later lookups for that id return
            // null straight away.
            _map.TryRemove(productId, out _);
        }
        return null;
    }
}
