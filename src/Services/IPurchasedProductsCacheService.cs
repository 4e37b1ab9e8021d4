/*
 * Declares the per-user purchased-products cache. It inserts or updates one product or a batch,
 * and refreshes the cache either awaited or scheduled in the background.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Products;

namespace MobApp.Services;

/// <summary>
/// Disk + SQLite cache of purchased products for home grid / search / downloads fallback.
/// </summary>
public interface IPurchasedProductsCacheService
{
    Task UpsertPurchasedProductAsync(
        int userId,
        ProductsDto product,
        CancellationToken cancellationToken = default);

    Task UpsertPurchasedProductsAsync(
        int userId,
        IEnumerable<ProductsDto> products,
        CancellationToken cancellationToken = default);

    Task EnsurePurchasedCacheFreshAsync(
        int userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns void, so callers cannot await completion or observe failure, unlike
    /// EnsurePurchasedCacheFreshAsync.
    /// </summary>
    void ScheduleEnsurePurchasedCacheFresh(int userId);
}
