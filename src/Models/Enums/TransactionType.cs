namespace MobApp.Models.Enums;

/// <summary>
/// Transaction type (purchase or top-up).
/// </summary>
public enum TransactionType
{
    /// <summary>
    /// Values come from declaration order, so reordering changes stored or sent numbers.
    /// </summary>
    Purchase,
    TopUp
}
