using System.Text.Json.Serialization;

namespace Shared.Payments;

/// <summary>PaymentType is "purchase" (ProductIds set) or "credit" (wallet top-up). Amount in rial.</summary>
public class MellatInitiateRequest
{
    [JsonPropertyName("amount")] public long Amount { get; set; }
    [JsonPropertyName("paymentType")] public string PaymentType { get; set; } = string.Empty;
    /// <summary>
    /// Null for a credit top-up, which has no products.
    /// </summary>
    [JsonPropertyName("productIds")] public List<int>? ProductIds { get; set; }
}

public class MellatInitiateResponse
{
    [JsonPropertyName("isSuccess")] public bool IsSuccess { get; set; }
    [JsonPropertyName("errorMessage")] public string? ErrorMessage { get; set; }
    [JsonPropertyName("paymentUrl")] public string? PaymentUrl { get; set; }
    [JsonPropertyName("saleOrderId")] public string? SaleOrderId { get; set; }
}

/// <summary>
/// Adds nothing, so a Saman request has exactly the Mellat wire shape.
/// </summary>
public class SamanInitiateRequest : MellatInitiateRequest
{
}

/// <summary>
/// Kept shape-identical to the Mellat response so the Saman flow can hand its data to code typed on
/// MellatInitiateResponse.
/// </summary>
public class SamanInitiateResponse : MellatInitiateResponse
{
}

/// <summary>Status is "success", "failed", "ambiguous" or "pending".</summary>
public class PaymentStatusResponse
{
    [JsonPropertyName("status")] public string Status { get; set; } = string.Empty;
    [JsonPropertyName("amount")] public long Amount { get; set; }
    [JsonPropertyName("resultCode")] public int? ResultCode { get; set; }
}
