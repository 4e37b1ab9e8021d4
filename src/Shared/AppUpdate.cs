using System.Text.Json.Serialization;

namespace Shared.AppUpdate;

/// <summary>A newer build than the one installed; ApkSha256 is lowercase hex.</summary>
public class AppUpdateCheckResponse
{
    [JsonPropertyName("latestVersionName")] public string LatestVersionName { get; set; } = string.Empty;
    [JsonPropertyName("changelog")] public string? Changelog { get; set; }
    [JsonPropertyName("isForced")] public bool IsForced { get; set; }
    [JsonPropertyName("apkUrl")] public string ApkUrl { get; set; } = string.Empty;
    [JsonPropertyName("apkSha256")] public string ApkSha256 { get; set; } = string.Empty;
}
