using Shared.Products;

namespace MobApp.Models;

/// <summary>
/// Local cache for GET /api/Products/{userId} so the user's purchased products
/// can be shown without a server round-trip on every app launch.
/// </summary>
public sealed class PurchasedProductsCache
{
    /// <summary>
    /// Owner of the cached list; a cache for a different user should not be shown.
    /// </summary>
    public int UserId { get; set; }
    public List<ProductsDto> Products { get; set; } = new();
    /// <summary>
    /// Time of the last refresh, in UTC as the name states.
    /// </summary>
    public DateTime LastUpdatedUtc { get; set; }
}
