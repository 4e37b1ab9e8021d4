namespace MobApp.Services;

/// <summary>Outcome of an API call.</summary>
public enum ApiCallOutcome
{
    /// <summary>
    /// Cancelled is its own outcome so callers can skip error messages when the user or a token
    /// stopped the call.
    /// </summary>
    Success,
    NetworkError,
    Unauthorized,
    ServerError,
    Cancelled
}
