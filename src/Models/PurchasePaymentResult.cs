/*
 * Describes how a product purchase ended through three factory methods: success carries the
 * purchase response with no message, while payment failure and flow error carry a message and no
 * purchase.
 */
using Shared.Products;

namespace MobApp.Models;

public sealed class PurchasePaymentResult
{
    public PurchasePaymentOutcome Outcome { get; init; }

    public PurchaseProductResponse Purchase { get; init; }

    public string Message { get; init; }

    public static PurchasePaymentResult Succeeded(PurchaseProductResponse purchase) =>
        new()
        {
            Outcome = PurchasePaymentOutcome.Success,
            Purchase = purchase
        };

    /// <summary>
    /// A null message falls back to a fixed default text shared with Error.
    /// </summary>
    public static PurchasePaymentResult Failed(string message = null) =>
        new()
        {
            Outcome = PurchasePaymentOutcome.PaymentFailed,
            Message = message ?? "خرید ناموفق بود."
        };

    public static PurchasePaymentResult Error(string message = null) =>
        new()
        {
            Outcome = PurchasePaymentOutcome.FlowError,
            Message = message ?? "خرید ناموفق بود."
        };
}
