namespace MobApp.Services;

/// <summary>
/// Service interface for managing user session data across the application.
/// </summary>
public interface IUserService
{
    /// <summary>
    /// Gets the currently logged-in user ID.
    /// </summary>
    int UserId { get; }

    /// <summary>
    /// Gets the user's display title (e.g., "Mr.", "Mrs.").
    /// </summary>
    string UserTitle { get; }

    /// <summary>
    /// Gets the user's display name.
    /// </summary>
    string UserName { get; }

    /// <summary>
    /// Gets the user's current credit balance.
    /// </summary>
    int UserCredit { get; }

    /// <summary>
    /// Gets the user's member code (starts with 'M').
    /// </summary>
    string UserMemberCode { get; }

    /// <summary>
    /// Gets the secondary line under the member code on Home (e.g. LINE display name after bind).
    /// </summary>
    string LegionSubtitle { get; }

    /// <summary>
    /// Sets all user properties.
    /// </summary>
    void SetUser(int id, string title, int credit, string userMemberCode, string userName);

    /// <summary>
    /// Updates only the user's credit balance.
    /// </summary>
    void UpdateCredit(int credit);

    /// <summary>
    /// Updates only the user's member code.
    /// </summary>
    void UpdateMemberCode(string memberCode);

    /// <summary>
    /// Updates the subtitle (LINE display name when bound, otherwise empty).
    /// </summary>
    void UpdateLegionSubtitle(string subtitle);

    /// <summary>
    /// Re-resolves the subtitle from <see cref="Helpers.UserLineBindingHelper"/> (binding file + per-user prefs).
    /// </summary>
    void RefreshLegionSubtitle();

    /// <summary>
    /// Clears all user session data.
    /// </summary>
    void ClearUser();
}

/// <summary>
/// Stable SQLite cache keys (must stay in sync with CacheDbContext + repositories).
/// </summary>
public static class OfflineCacheKeys
{
    /// <summary>
    /// These strings are the stored row keys; renaming one leaves existing cached data unreachable
    /// under the old key.
    /// </summary>
    public const string PurchasedProducts = "purchased_products";
    public const string Branches = "branches_list";
    public const string ProductsCatalog = "products_catalog";
}
