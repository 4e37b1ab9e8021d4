namespace MobApp.Services;

/// <summary>
/// One-shot request, set before navigating to the products page, that it should show the Newest
/// tab when it next appears.
/// </summary>
public sealed class ProductsNavigationIntent
{
    private int _newestRequested;

    public void RequestNewest() => Interlocked.Exchange(ref _newestRequested, 1);

    /// <summary>Returns true once per request and clears it.</summary>
    public bool ConsumeNewestRequest() => Interlocked.Exchange(ref _newestRequested, 0) == 1;
}
