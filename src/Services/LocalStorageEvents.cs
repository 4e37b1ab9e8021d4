namespace MobApp.Services;

/// <summary>App-wide notice that the set of downloaded products on the device changed.</summary>
public static class LocalStorageEvents
{
    public static event Action? DownloadsChanged;

    public static void NotifyDownloadsChanged() => DownloadsChanged?.Invoke();
}
