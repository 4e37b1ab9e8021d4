/*
 * Clears the cached purchased products and branches from the JSON cache and from in-memory stores.
 * Services that are not registered are skipped.
 */
using Microsoft.Extensions.DependencyInjection;
using MobApp.Services;

namespace MobApp.Services;

public static class UserSessionCleanup
{
    public static async Task ClearPurchasedProductsCacheAsync()
    {
        var cache = App.Services?.GetService<IJsonCacheService>();
        if (cache is not null)
        {
            await cache.DeleteAsync(OfflineCacheKeys.PurchasedProducts).ConfigureAwait(false);
            await cache.DeleteAsync(OfflineCacheKeys.Branches).ConfigureAwait(false);
        }

        BranchesLocalCache.Clear();
        App.Services?.GetService<ProductsListSessionStore>()?.Clear();
    }
}
