using MobApp.Models;
using Shared.Products;

namespace MobApp.Services;

/// <summary>
/// Keeps the anonymous GET api/Products catalogue on disk and in memory; a sync asks only for rows
/// newer than the cached latest product (remainID / remainProductsDate).
/// </summary>
public sealed class ProductsCatalogService : IProductsCatalogService
{
    private readonly ApiService _apiService;
    private readonly IJsonCacheService _jsonCache;
    private readonly SemaphoreSlim _syncGate = new(1, 1);
    private readonly object _lock = new();
    private ProductsCatalogCache? _cache;

    public event Action? CatalogUpdated;

    public ProductsCatalogService(ApiService apiService, IJsonCacheService jsonCache)
    {
        _apiService = apiService;
        _jsonCache = jsonCache;

        // Read once at start so TryGetCached and HasCachedItems can answer synchronously.
        try
        {
            _cache = _jsonCache.LoadAsync<ProductsCatalogCache>(OfflineCacheKeys.ProductsCatalog).GetAwaiter().GetResult();
        }
        catch
        {
            _cache = null;
        }
    }

    public ProductsCatalogCache? TryGetCached()
    {
        lock (_lock)
            return _cache;
    }

    public bool HasCachedItems
    {
        get
        {
            lock (_lock)
                return _cache?.Items is { Count: > 0 };
        }
    }

    public bool NeedsRefresh(int latestProductId)
    {
        lock (_lock)
            return _cache?.Items is not { Count: > 0 } || _cache.LatestProductId != latestProductId;
    }

    public async Task EnsureSyncedAsync(int? knownLatestProductId = null, CancellationToken cancellationToken = default)
    {
        if (knownLatestProductId.HasValue && !NeedsRefresh(knownLatestProductId.Value))
            return;

        await _syncGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again: a sync that held the gate may already have brought the cache up to date.
            if (knownLatestProductId.HasValue && !NeedsRefresh(knownLatestProductId.Value))
                return;

            var current = TryGetCached();
            if (current?.Items is not { Count: > 0 })
            {
                if (await FetchAndReplaceAsync(cancellationToken).ConfigureAwait(false))
                    CatalogUpdated?.Invoke();
                return;
            }

            var url = "api/Products?remainID=" + current.LatestProductId
                + "&remainProductsDate=" + Uri.EscapeDataString(current.LatestRegisterDateTime.ToString("o"));
            var result = await _apiService.TryGetAsync<List<ProductsDto>>(
                url,
                showErrors: false,
                token: cancellationToken,
                authMode: ApiService.ApiAuthMode.Anonymous).ConfigureAwait(false);
            if (result.Outcome != ApiCallOutcome.Success || result.Data is not { Count: > 0 } newer)
                return;

            // Newer rows replace cached rows with the same id.
            var newerIds = newer.Select(p => p.ProductId).ToHashSet();
            var merged = newer.Concat(current.Items.Where(p => !newerIds.Contains(p.ProductId))).ToList();
            await StoreAsync(merged, cancellationToken).ConfigureAwait(false);
            CatalogUpdated?.Invoke();
        }
        finally
        {
            _syncGate.Release();
        }
    }

    public async Task RefreshFullCatalogAsync(CancellationToken cancellationToken = default)
    {
        await _syncGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await FetchAndReplaceAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _syncGate.Release();
        }
    }

    public Task<List<ProductsDto>> GetCatalogProductsAsync(CancellationToken cancellationToken = default)
    {
        // Fresh instances every call, because callers change the flags on what they get.
        var cache = TryGetCached();
        var items = cache?.Items?.Select(ViewModels.ProductsViewModel.CloneProduct).ToList() ?? new List<ProductsDto>();
        return Task.FromResult(items);
    }

    public void ScheduleEnsureSynced(int? knownLatestProductId = null)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await EnsureSyncedAsync(knownLatestProductId).ConfigureAwait(false);
            }
            catch
            {
            }
        });
    }

    private async Task<bool> FetchAndReplaceAsync(CancellationToken cancellationToken)
    {
        var result = await _apiService.TryGetAsync<List<ProductsDto>>(
            "api/Products",
            showErrors: false,
            token: cancellationToken,
            authMode: ApiService.ApiAuthMode.Anonymous).ConfigureAwait(false);
        if (result.Outcome != ApiCallOutcome.Success || result.Data is null)
            return false;

        await StoreAsync(result.Data, cancellationToken).ConfigureAwait(false);
        return true;
    }

    private async Task StoreAsync(List<ProductsDto> items, CancellationToken cancellationToken)
    {
        // Client-side state never goes into the shared catalogue.
        var rows = items
            .Select(ViewModels.ProductsViewModel.CloneProduct)
            .OrderByDescending(p => p.ProductRegisterDateTime)
            .ThenByDescending(p => p.ProductId)
            .ToList();
        foreach (var p in rows)
        {
            p.IsPurchased = false;
            p.IsDownloadedLocally = false;
            p.ProductImageLocalPath = null;
        }

        var latest = rows.OrderByDescending(p => p.ProductId).FirstOrDefault();
        var cache = new ProductsCatalogCache
        {
            Items = rows,
            LatestProductId = latest?.ProductId ?? 0,
            LatestRegisterDateTime = latest?.ProductRegisterDateTime ?? DateTime.MinValue,
            LastUpdatedUtc = DateTime.UtcNow
        };

        await _jsonCache.SaveAsync(OfflineCacheKeys.ProductsCatalog, cache, cancellationToken).ConfigureAwait(false);
        lock (_lock)
            _cache = cache;
    }
}
