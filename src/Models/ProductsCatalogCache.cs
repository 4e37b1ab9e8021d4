using Shared.Products;

namespace MobApp.Models;

/// <summary>
/// Local cache for GET /api/Products, with freshness markers for incremental sync.
/// </summary>
public sealed class ProductsCatalogCache
{
    /// <summary>
    /// Full cached catalogue; new rows from an incremental sync are meant to be added to it.
    /// </summary>
    public List<ProductsDto> Items { get; set; } = new();
    /// <summary>Largest <see cref="ProductsDto.ID"/> in <see cref="Items"/>; pass as <c>remainID</c> to receive only newer rows.</summary>
    public int LatestProductId { get; set; }

    /// <summary>
    /// <c>ProductRegisterDateTime</c> of the row with <see cref="LatestProductId"/> (or the newest value on first sync).
    /// Pass as <c>remainProductsDate</c> so the server can apply <c>ID &gt; remainID OR ProductRegisterDateTime &gt; remainProductsDate</c>.
    /// </summary>
    public DateTime LatestRegisterDateTime { get; set; }
    /// <summary>
    /// Time of the last refresh, in UTC as the name states.
    /// </summary>
    public DateTime LastUpdatedUtc { get; set; }
}
