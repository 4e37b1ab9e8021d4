namespace MobApp.Models.Enums;

/// <summary>
/// Filter options for transaction list.
/// </summary>
public enum TransactionFilter
{
    /// <summary>
    /// Values come from declaration order, so inserting or reordering members changes every number
    /// after it.
    /// </summary>
    All,
    Purchase,
    TopUp,
    Success,
    Failed,
}
