using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MobApp.Models;
using Shared.Products;

namespace MobApp.Services;

/// <summary>
/// Disk cache for anonymous <see cref="ProductsController.GetAll"/> rows; sync by latest product id header.
/// </summary>
public interface IProductsCatalogService
{
    /// <summary>Fires after a background catalog sync updates the on-disk cache.</summary>
    event Action? CatalogUpdated;
    /// <summary>
    /// Returns null when no catalog has been cached yet.
    /// </summary>
    ProductsCatalogCache? TryGetCached();


    bool HasCachedItems { get; }

    /// <summary>
    /// Compares the latest product id from the header with the cached catalog to decide whether to
    /// sync.
    /// </summary>
    bool NeedsRefresh(int latestProductId);

    /// <summary>
    /// Passing the id already known from a header avoids asking the server for it again.
    /// </summary>
    Task EnsureSyncedAsync(int? knownLatestProductId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces the whole cache rather than doing an incremental sync.
    /// </summary>
    Task RefreshFullCatalogAsync(CancellationToken cancellationToken = default);

    Task<List<ProductsDto>> GetCatalogProductsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Fire-and-forget form of EnsureSyncedAsync; listen to CatalogUpdated for the result.
    /// </summary>
    void ScheduleEnsureSynced(int? knownLatestProductId = null);
}
