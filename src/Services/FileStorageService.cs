using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;
using MobApp.Models;
using MobApp.Utilities;

namespace MobApp.Services;

/// <summary>
/// Encrypted downloads (<c>product_{id}.enc</c> through <see cref="IEncryptionService"/>), the
/// per-user download manifest and playback positions.
/// </summary>
public class FileStorageService : IFileStorageService
{
    private const string ManifestFileName = "downloads_manifest.json";
    private const string LastPlayedKey = "last_played_product";

    private readonly IEncryptionService _encryptionService;
    private readonly IJsonCacheService _jsonCacheService;
    private readonly object _manifestLock = new();

    public FileStorageService(IEncryptionService encryptionService, IJsonCacheService jsonCacheService)
    {
        _encryptionService = encryptionService;
        _jsonCacheService = jsonCacheService;
    }

    private static string FileId(int productId) => $"product_{productId}";

    private static string ManifestPath => Path.Combine(FileSystem.AppDataDirectory, ManifestFileName);

    private static string EncryptedPath(int productId) => Path.Combine(FileSystem.AppDataDirectory, $"{FileId(productId)}.enc");

    public Task<byte[]> GetDecryptedFileAsync(int productId) =>
        _encryptionService.LoadAndDecryptFileAsync(FileId(productId));

    public Task DecryptToTempPlaybackFileAsync(int productId, string destinationPath) =>
        _encryptionService.DecryptToFileAsync(FileId(productId), destinationPath);

    public bool IsFileDownloaded(int productId) => _encryptionService.FileExists(FileId(productId));

    public bool IsDownloadedForUser(int userId, int productId)
    {
        if (!IsFileDownloaded(productId))
            return false;

        lock (_manifestLock)
            return LoadManifest().TryGetValue(productId, out var owner) && owner == userId;
    }

    public async Task<bool> IsDownloadedForCurrentUserAsync(int productId)
    {
        var userId = await GetCurrentUserIdAsync().ConfigureAwait(false);
        return userId is > 0 && IsDownloadedForUser(userId.Value, productId);
    }

    /// <summary>
    /// Adds the entry of a file that is on disk but not listed (owner: the current user), drops
    /// the entry of a listed file that is gone; returns whether the manifest changed.
    /// </summary>
    public async Task<bool> EnsureManifestConsistencyAsync(int productId)
    {
        var userId = await GetCurrentUserIdAsync().ConfigureAwait(false);
        var onDisk = IsFileDownloaded(productId);

        lock (_manifestLock)
        {
            var manifest = LoadManifest();
            var listed = manifest.TryGetValue(productId, out var owner);

            if (onDisk && (!listed || (owner is null && userId is > 0)))
                manifest[productId] = userId is > 0 ? userId : null;
            else if (!onDisk && listed)
                manifest.Remove(productId);
            else
                return false;

            SaveManifest(manifest);
            return true;
        }
    }

    public async Task<IReadOnlyList<int>> GetDownloadedProductIdsAsync()
    {
        var userId = await GetCurrentUserIdAsync().ConfigureAwait(false);
        if (userId is not > 0)
            return [];

        lock (_manifestLock)
        {
            return LoadManifest()
                .Where(e => e.Value == userId && IsFileDownloaded(e.Key))
                .Select(e => e.Key)
                .ToList();
        }
    }

    public async Task<int?> GetCurrentUserIdAsync()
    {
        var jwt = await JwtAccess.GetAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(jwt))
            return null;

        return JwtHelper.GetUserId(jwt);
    }

    public void ClaimOrphanDownloadsFromPurchased(int userId, IEnumerable<int> purchasedProductIds)
    {
        lock (_manifestLock)
        {
            var manifest = LoadManifest();
            var changed = false;
            foreach (var id in purchasedProductIds)
            {
                if (!IsFileDownloaded(id))
                    continue;

                if (manifest.TryGetValue(id, out var owner) && owner is not null)
                    continue;

                manifest[id] = userId;
                changed = true;
            }

            if (changed)
                SaveManifest(manifest);
        }
    }

    public void DeleteFileIfExists(int productId)
    {
        TryDelete(EncryptedPath(productId));
        TryDelete(EncryptedPath(productId) + ".tmp");
        TryDelete(Path.Combine(FileSystem.CacheDirectory, $"audio_{productId}.mp3"));

        lock (_manifestLock)
        {
            var manifest = LoadManifest();
            if (manifest.Remove(productId))
                SaveManifest(manifest);
        }
    }

    public long GetFileSizeBytes(int productId)
    {
        var info = new FileInfo(EncryptedPath(productId));
        return info.Exists ? info.Length : 0;
    }

    public async Task ReconcileManifestWithFilesystemAsync()
    {
        var userId = await GetCurrentUserIdAsync().ConfigureAwait(false);
        var cache = await _jsonCacheService.LoadAsync<PurchasedProductsCache>(OfflineCacheKeys.PurchasedProducts).ConfigureAwait(false);
        if (userId is not > 0 || cache is null || cache.UserId != userId)
            return;

        var purchased = cache.Products.Select(p => p.ProductId).ToHashSet();
        List<int> stale;
        lock (_manifestLock)
        {
            var manifest = LoadManifest();
            foreach (var id in manifest.Keys.Where(id => !IsFileDownloaded(id)).ToList())
                manifest.Remove(id);
            SaveManifest(manifest);
            stale = manifest.Where(e => e.Value == userId && !purchased.Contains(e.Key)).Select(e => e.Key).ToList();
        }

        foreach (var id in stale)
            DeleteFileIfExists(id);
    }

    public void SavePlaybackPosition(int productId, double positionSeconds) =>
        Preferences.Default.Set($"playback_position_{productId}", positionSeconds);

    public double GetPlaybackPosition(int productId) =>
        Preferences.Default.Get($"playback_position_{productId}", 0d);

    public void SaveLastPlayedProduct(int productId) => Preferences.Default.Set(LastPlayedKey, productId);

    public int GetLastPlayedProduct() => Preferences.Default.Get(LastPlayedKey, 0);

    /// <summary>Product id → owner user id (null: downloaded with no signed-in user).</summary>
    private static Dictionary<int, int?> LoadManifest()
    {
        try
        {
            if (File.Exists(ManifestPath))
                return JsonSerializer.Deserialize<Dictionary<int, int?>>(File.ReadAllText(ManifestPath)) ?? new();
        }
        catch
        {
        }

        return new();
    }

    private static void SaveManifest(Dictionary<int, int?> manifest)
    {
        var tempPath = ManifestPath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(manifest));
        File.Move(tempPath, ManifestPath, true);
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }
}
