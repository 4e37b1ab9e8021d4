namespace MobApp.Models.Enums;

/// <summary>
/// Transaction status (success or failed).
/// </summary>
public enum TransactionStatus
{
    /// <summary>
    /// Values come from declaration order, so reordering changes stored or sent numbers.
    /// </summary>
    Success,
    Failed
}
