namespace MobApp.Utilities;

/// <summary>
/// Allowed wallet top-up range in rial, inclusive at both ends.
/// </summary>
public static class CreditAmountLimits
{
    public const long MinAmount = 100_000;
    public const long MaxAmount = 5_000_000;

    public static bool IsValid(long amount) => amount >= MinAmount && amount <= MaxAmount;
}
