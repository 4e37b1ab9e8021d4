using MobApp.Models;
using Shared.Products;

namespace MobApp.Services;

/// <summary>
/// Keeps the signed-in member's purchased products (GET api/Products/{userId}) in the JSON cache
/// under <see cref="OfflineCacheKeys.PurchasedProducts"/>, which the product lists read directly.
/// </summary>
public sealed class PurchasedProductsCacheService : IPurchasedProductsCacheService
{
    private readonly ApiService _apiService;
    private readonly IJsonCacheService _jsonCache;
    private readonly IFileStorageService _fileStorage;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public PurchasedProductsCacheService(
        ApiService apiService,
        IJsonCacheService jsonCache,
        IFileStorageService fileStorage)
    {
        _apiService = apiService;
        _jsonCache = jsonCache;
        _fileStorage = fileStorage;
    }

    public Task UpsertPurchasedProductAsync(
        int userId,
        ProductsDto product,
        CancellationToken cancellationToken = default)
        => UpsertPurchasedProductsAsync(userId, new[] { product }, cancellationToken);

    public async Task UpsertPurchasedProductsAsync(
        int userId,
        IEnumerable<ProductsDto> products,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var cache = await LoadForUserAsync(userId, cancellationToken).ConfigureAwait(false);
            foreach (var product in products)
            {
                var row = ViewModels.ProductsViewModel.CloneProduct(product);
                row.IsPurchased = true;
                cache.Products.RemoveAll(p => p.ProductId == row.ProductId);
                cache.Products.Add(row);
            }

            cache.Products = cache.Products
                .OrderByDescending(p => p.ProductRegisterDateTime)
                .ThenByDescending(p => p.ProductId)
                .ToList();
            cache.LastUpdatedUtc = DateTime.UtcNow;
            await _jsonCache.SaveAsync(OfflineCacheKeys.PurchasedProducts, cache, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task EnsurePurchasedCacheFreshAsync(
        int userId,
        CancellationToken cancellationToken = default)
    {
        if (userId <= 0)
            return;

        var result = await _apiService.TryGetAsync<List<ProductsDto>>(
            $"api/Products/{userId}",
            showErrors: false,
            token: cancellationToken,
            authMode: ApiService.ApiAuthMode.Authorized).ConfigureAwait(false);

        // On any failure the cached list stays as it was.
        if (result.Outcome != ApiCallOutcome.Success || result.Data is null)
            return;

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var rows = result.Data.Select(ViewModels.ProductsViewModel.CloneProduct).ToList();
            foreach (var p in rows)
                p.IsPurchased = true;

            var cache = new PurchasedProductsCache
            {
                UserId = userId,
                Products = rows
                    .OrderByDescending(p => p.ProductRegisterDateTime)
                    .ThenByDescending(p => p.ProductId)
                    .ToList(),
                LastUpdatedUtc = DateTime.UtcNow
            };
            await _jsonCache.SaveAsync(OfflineCacheKeys.PurchasedProducts, cache, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }

        // The fresh list is the snapshot the download manifest is matched against.
        try
        {
            _fileStorage.ClaimOrphanDownloadsFromPurchased(userId, result.Data.Select(p => p.ProductId));
            await _fileStorage.ReconcileManifestWithFilesystemAsync().ConfigureAwait(false);
        }
        catch
        {
        }
    }

    public void ScheduleEnsurePurchasedCacheFresh(int userId)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await EnsurePurchasedCacheFreshAsync(userId).ConfigureAwait(false);
            }
            catch
            {
            }
        });
    }

    /// <summary>A cache kept for another member is not reused; the rows start empty then.</summary>
    private async Task<PurchasedProductsCache> LoadForUserAsync(int userId, CancellationToken cancellationToken)
    {
        var cache = await _jsonCache.LoadAsync<PurchasedProductsCache>(OfflineCacheKeys.PurchasedProducts, cancellationToken)
            .ConfigureAwait(false);
        if (cache is null || cache.UserId != userId)
            return new PurchasedProductsCache { UserId = userId };
        cache.Products ??= new List<ProductsDto>();
        return cache;
    }
}
