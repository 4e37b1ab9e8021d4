using System.Collections.Generic;
using System.Threading.Tasks;

namespace MobApp.Services;

public interface IFileStorageService
{
    /// <summary>
    /// Returns the whole decrypted file in memory.
    /// </summary>
    Task<byte[]> GetDecryptedFileAsync(int productId);

    /// <summary>
    /// Writes plain audio to destinationPath for the player; the caller owns that temp file and its
    /// deletion.
    /// </summary>
    Task DecryptToTempPlaybackFileAsync(int productId, string destinationPath);

    bool IsFileDownloaded(int productId);

    /// <summary>
    /// Downloads are tracked per user, so the file being on disk is not enough for this to return
    /// true.
    /// </summary>
    bool IsDownloadedForUser(int userId, int productId);

    Task<bool> IsDownloadedForCurrentUserAsync(int productId);

    /// <summary>
    /// Brings the manifest in line with the file on disk for this product; returns whether it changed.
    /// </summary>
    Task<bool> EnsureManifestConsistencyAsync(int productId);

    Task<IReadOnlyList<int>> GetDownloadedProductIdsAsync();
    Task<int?> GetCurrentUserIdAsync();

    /// <summary>
    /// Assigns downloads with no recorded owner to userId, but only for products in
    /// purchasedProductIds.
    /// </summary>
    void ClaimOrphanDownloadsFromPurchased(int userId, IEnumerable<int> purchasedProductIds);

    void DeleteFileIfExists(int productId);

    long GetFileSizeBytes(int productId);

    /// <summary>
    /// Deletes on-device downloads whose IDs are not in the snapshot (call after offline purchases cache is updated).
    /// </summary>
    Task ReconcileManifestWithFilesystemAsync();

    /// <summary>
    /// Position is in seconds; GetPlaybackPosition reads back the same unit.
    /// </summary>
    void SavePlaybackPosition(int productId, double positionSeconds);

    double GetPlaybackPosition(int productId);
    void SaveLastPlayedProduct(int productId);
    int GetLastPlayedProduct();
}
