namespace MobApp.Models.Enums;

/// <summary>
/// Payment method for purchases (credit or direct bank transfer).
/// Numeric values match API <c>PaymentMethod</c>.
/// </summary>
public enum PaymentMethod
{
    /// <summary>
    /// Numbers must keep matching the API's PaymentMethod, so never renumber or reorder these
    /// members.
    /// </summary>
    Credit = 0,
    Direct = 1
}
