using Microsoft.Maui.Storage;

namespace MobApp.Utilities;

/// <summary>
/// The signed-in member's token, kept in SecureStorage under "jwt" and cached in memory after the
/// first read.
/// </summary>
public static class JwtAccess
{
    private const string StorageKey = "jwt";

    private static readonly object Gate = new();
    private static string? _cached;
    private static bool _isCached;

    public static async Task<string?> GetAsync()
    {
        lock (Gate)
        {
            if (_isCached)
                return _cached;
        }

        string? token;
        try
        {
            token = await SecureStorage.Default.GetAsync(StorageKey).ConfigureAwait(false);
        }
        catch
        {
            // An unreadable secure store counts as no token.
            return null;
        }

        lock (Gate)
        {
            if (!_isCached)
            {
                _cached = token;
                _isCached = true;
            }

            return _cached;
        }
    }

    public static void SetCached(string token)
    {
        lock (Gate)
        {
            _cached = token;
            _isCached = true;
        }
    }

    /// <summary>Drops the cached value; the next read goes to SecureStorage again.</summary>
    public static void Invalidate()
    {
        lock (Gate)
        {
            _cached = null;
            _isCached = false;
        }
    }
}
