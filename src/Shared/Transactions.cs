/*
 * JSON shapes for a member's transaction history: one wallet or purchase event, a page of those
 * events with paging data, and the aggregate amounts and failure count. The lower-case JSON names
 * are fixed by the attributes, so renaming a C# property does not change the wire format.
 */
using System.Text.Json.Serialization;

namespace Shared.Transactions;

/// <summary>
/// One wallet or purchase event. Type: 0 purchase, 1 top-up. Status: 0 success, 1 failed.
/// PaymentMethod: 0 credit, 1 direct (bank gateway).
/// </summary>
public class TransactionItemDto
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("type")] public int Type { get; set; }
    [JsonPropertyName("status")] public int Status { get; set; }
    [JsonPropertyName("date")] public DateTime Date { get; set; }
    [JsonPropertyName("amount")] public long Amount { get; set; }
    [JsonPropertyName("productName")] public string? ProductName { get; set; }
    [JsonPropertyName("productImageString")] public string? ProductImageString { get; set; }
    /// <summary>
    /// Nullable, so a missing or null JSON value stays null instead of reading as 0, which would
    /// mean credit.
    /// </summary>
    [JsonPropertyName("paymentMethod")] public int? PaymentMethod { get; set; }
}

public class PagedTransactionResult
{
    /// <summary>
    /// Starts as an empty list, so a response without "items" never leaves the list null.
    /// </summary>
    [JsonPropertyName("items")] public List<TransactionItemDto> Items { get; set; } = new();
    [JsonPropertyName("totalCount")] public int TotalCount { get; set; }
    [JsonPropertyName("page")] public int Page { get; set; }
    [JsonPropertyName("hasMore")] public bool HasMore { get; set; }
}

public class TransactionSummaryDto
{
    [JsonPropertyName("totalPurchaseAmount")] public long TotalPurchaseAmount { get; set; }
    [JsonPropertyName("totalTopUpAmount")] public long TotalTopUpAmount { get; set; }
    [JsonPropertyName("failedCount")] public int FailedCount { get; set; }
}
