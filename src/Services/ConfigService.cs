using System.Text.Json;
using MobApp.Models;

namespace MobApp.Services;

/// <summary>
/// The API base address, from the appsettings.json shipped beside the app; the environment
/// variable MOBAPP_API_BASE_URL, when set, points it elsewhere.
/// </summary>
public class ConfigService
{
    public const string SettingsFileName = "appsettings.json";
    public const string BaseUrlVariable = "MOBAPP_API_BASE_URL";

    private readonly ApiConfig _config = new();

    public ConfigService()
    {
        var fromEnvironment = Environment.GetEnvironmentVariable(BaseUrlVariable);
        _config.BaseUrl = (string.IsNullOrWhiteSpace(fromEnvironment) ? ReadSettingsBaseUrl() : fromEnvironment) ?? string.Empty;
    }

    public string CurrentApiBaseUrl => _config.BaseUrl;

    private static string? ReadSettingsBaseUrl()
    {
        var path = Path.Combine(AppContext.BaseDirectory, SettingsFileName);
        if (!File.Exists(path))
            return null;

        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        return doc.RootElement.TryGetProperty("ApiBaseUrl", out var value) ? value.GetString() : null;
    }
}
