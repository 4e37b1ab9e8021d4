using Microsoft.Maui.ApplicationModel;
using Shared.AppUpdate;

namespace MobApp.Services;

/// <summary>
/// Asks the server for a build newer than the installed one.
/// </summary>
public class AppUpdateService
{
    private readonly ApiService _apiService;

    public AppUpdateService(ApiService apiService)
    {
        _apiService = apiService;
    }

    /// <summary>The newer build, or null when there is none or the server could not be asked.</summary>
    public async Task<AppUpdateCheckResponse?> CheckForUpdateAsync()
    {
        var installed = AppInfo.Current.VersionString;

        var result = await _apiService.TryGetAsync<AppUpdateCheckResponse>(
            $"api/AppUpdate/check?versionName={Uri.EscapeDataString(installed)}",
            showErrors: false,
            authMode: ApiService.ApiAuthMode.Anonymous);

        var update = result.Data;
        if (result.Outcome != ApiCallOutcome.Success || update is null || string.IsNullOrWhiteSpace(update.ApkUrl))
            return null;

        // The installed build is compared again here, so a server answer that is not newer never
        // shows the popup.
        if (Version.TryParse(update.LatestVersionName, out var latest)
            && Version.TryParse(installed, out var current)
            && latest <= current)
            return null;

        return update;
    }
}
