/*
 * Describes how a credit increase ended, built through three factory methods: success carries the
 * new balance, while payment failure and flow error carry a message.
 */
namespace MobApp.Models;

public sealed class CreditIncreaseResult
{
    public CreditIncreaseOutcome Outcome { get; init; }

    public long NewBalance { get; init; }

    public string Message { get; init; }

    public static CreditIncreaseResult Succeeded(long newBalance) =>
        new()
        {
            Outcome = CreditIncreaseOutcome.Success,
            NewBalance = newBalance
        };

    /// <summary>
    /// A null message falls back to the same fixed default text that Error uses.
    /// </summary>
    public static CreditIncreaseResult Failed(string message = null) =>
        new()
        {
            Outcome = CreditIncreaseOutcome.PaymentFailed,
            Message = message ?? "افزایش اعتبار ناموفق بود."
        };

    public static CreditIncreaseResult Error(string message = null) =>
        new()
        {
            Outcome = CreditIncreaseOutcome.FlowError,
            Message = message ?? "افزایش اعتبار ناموفق بود."
        };
}
