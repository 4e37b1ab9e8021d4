namespace MobApp.Models;

/// <summary>
/// Outcome of a Mellat deep-link payment wait.
/// </summary>
public class MellatPaymentFlowResult
{
    public PaymentDeepLinkResult Payment { get; init; }

    /// <summary>
    /// A missing Payment counts as not completed, not as an error.
    /// </summary>
    public bool IsCompletedSuccessfully => Payment?.IsSuccess == true;

    public string ErrorMessage { get; init; } = string.Empty;
}
