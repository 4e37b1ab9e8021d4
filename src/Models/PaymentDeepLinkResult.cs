/*
 * Holds the fields of a payment result delivered by deep link, with status checks.
 */
namespace MobApp.Models;

public class PaymentDeepLinkResult
{
    public string Status { get; set; } = string.Empty;

    public string SaleOrderId { get; set; } = string.Empty;

    public long Amount { get; set; }

    public int Code { get; set; }

    public string PaymentType { get; set; } = string.Empty;

    /// <summary>
    /// Both checks ignore case; any other status, including empty, is neither success nor
    /// ambiguous.
    /// </summary>
    public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);

    public bool IsAmbiguous => string.Equals(Status, "ambiguous", StringComparison.OrdinalIgnoreCase);
}
