namespace MobApp.Models;

/// <summary>
/// Aggregated counters over the entire (filtered) transaction set,
/// independent of pagination.
/// </summary>
public class TransactionSummary
{
    /// <summary>Sum of <see cref="TransactionItem.Amount"/> over <see cref="Enums.TransactionType.Purchase"/> rows.</summary>
    public long TotalPurchaseAmount { get; set; }

    /// <summary>Sum of <see cref="TransactionItem.Amount"/> over <see cref="Enums.TransactionType.TopUp"/> rows.</summary>
    public long TotalTopUpAmount { get; set; }

    /// <summary>Count of rows with <see cref="Enums.TransactionStatus.Failed"/>.</summary>
    public int FailedCount { get; set; }
}
