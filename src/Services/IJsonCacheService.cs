using System.Threading;
using System.Threading.Tasks;

namespace MobApp.Services;

/// <summary>
/// Lightweight JSON cache for small reference/profile/purchased-list payloads.
/// </summary>
public interface IJsonCacheService
{
    Task SaveAsync<T>(string key, T data, CancellationToken cancellationToken = default);

    /// <summary>
    /// Callers must cope with a missing key, since no entry may have been saved yet.
    /// </summary>
    Task<T> LoadAsync<T>(string key, CancellationToken cancellationToken = default);

    Task DeleteAsync(string key, CancellationToken cancellationToken = default);
}
