namespace MobApp.Models;

/// <summary>Result of a top-up / purchase payment error dialog.</summary>
public enum PurchasePaymentOutcome
{
    /// <summary>
    /// Members cover both top-up and purchase flows, so a new case must make sense for each.
    /// </summary>
    Success,

    /// <summary>
    /// Kept apart from FlowError so the payment itself failing can be told from the flow around it
    /// breaking.
    /// </summary>
    PaymentFailed,

    FlowError,

    /// <summary>
    /// The wallet top-up went through but the purchase with the new credit did not.
    /// </summary>
    PurchaseFailed,

    /// <summary>
    /// The user left the payment wait; nothing is reported as failed.
    /// </summary>
    OperationCanceled
}
