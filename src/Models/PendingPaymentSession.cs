namespace MobApp.Models;

/// <summary>
/// Payment session persisted before opening the payment app so a restarted app can resume validation.
/// </summary>
public sealed class PendingPaymentSession
{
    public string SaleOrderId { get; init; } = string.Empty;

    public long Amount { get; init; }

    public string PaymentType { get; init; } = string.Empty;

    /// <summary>
    /// Comma-separated product IDs to mark purchased after validation.
    /// </summary>
    public string ProductIdsCsv { get; init; } = string.Empty;

    /// <summary>
    /// Start time of the session, in UTC as the name states.
    /// </summary>
    public DateTime StartedUtc { get; init; }

    /// <summary>
    /// Returns an empty list for a blank CSV; for example " 3, x,0,,7 " gives [3, 7].
    /// </summary>
    public IReadOnlyList<int> GetProductIds()
    {
        if (string.IsNullOrWhiteSpace(ProductIdsCsv))
        {
            return Array.Empty<int>();
        }

        return ProductIdsCsv
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s, out var id) ? id : 0)
            .Where(id => id > 0)
            .ToList();
    }
}
