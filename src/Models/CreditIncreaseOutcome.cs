/*
 * Names three ends of a credit increase: success, failed payment, flow error.
 */
using System.Text.Json.Serialization;

namespace MobApp.Models
{
    // ==================== Enums ====================
    public enum CreditIncreaseOutcome
    {
        Success,
        PaymentFailed,
        FlowError
    }
 
}
