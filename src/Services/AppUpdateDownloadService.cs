using System.Net.Http;
using System.Security.Cryptography;
using Microsoft.Maui.Storage;

namespace MobApp.Services;

public sealed class AppUpdateDownloadResult
{
    public bool Success { get; init; }
    public string? ApkPath { get; init; }
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// Downloads the update package to the cache folder and accepts it only when its SHA-256 matches
/// the one the server announced.
/// </summary>
public class AppUpdateDownloadService
{
    private const string ApkFileName = "update.apk";

    private readonly ConfigService _configService;
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromMinutes(10) };

    public AppUpdateDownloadService(ConfigService configService)
    {
        _configService = configService;
    }

    /// <summary>Progress is a 0..1 fraction, or -1 while the total size is unknown.</summary>
    public async Task<AppUpdateDownloadResult> DownloadAndVerifyAsync(string url, string sha256, IProgress<double>? progress)
    {
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(sha256))
            return Failed("اطلاعات به‌روزرسانی ناقص است.");

        var folder = Directory.CreateDirectory(Path.Combine(FileSystem.CacheDirectory, "updates")).FullName;
        var apkPath = Path.Combine(folder, ApkFileName);
        var tempPath = apkPath + ".part";

        try
        {
            using var response = await _httpClient
                .GetAsync(ResolveUrl(url), HttpCompletionOption.ResponseHeadersRead)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return Failed("دانلود ناموفق بود.");

            var total = response.Content.Headers.ContentLength;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            await using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            await using (var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                progress?.Report(total > 0 ? 0 : -1);
                while ((read = await input.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                    hash.AppendData(buffer, 0, read);
                    received += read;
                    progress?.Report(total > 0 ? (double)received / total.Value : -1);
                }
            }

            var actual = Convert.ToHexString(hash.GetHashAndReset());
            if (!string.Equals(actual, sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tempPath);
                return Failed("فایل دریافت‌شده معتبر نیست.");
            }

            File.Move(tempPath, apkPath, overwrite: true);
            return new AppUpdateDownloadResult { Success = true, ApkPath = apkPath };
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException or UnauthorizedAccessException)
        {
            try { File.Delete(tempPath); } catch { }
            return Failed("دانلود ناموفق بود.");
        }
    }

    private Uri ResolveUrl(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var absolute) && absolute.Scheme is "http" or "https")
            return absolute;

        var baseUrl = _configService.CurrentApiBaseUrl;
        return new Uri(new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/"), url.TrimStart('/'));
    }

    private static AppUpdateDownloadResult Failed(string message) =>
        new() { Success = false, ErrorMessage = message };
}
