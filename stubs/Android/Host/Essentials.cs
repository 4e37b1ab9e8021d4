// Stand-ins for the MAUI Essentials the app uses, as an Android phone provides them, stored under the device's data folder.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace DeviceHost;

static class Essentials
{
    public static void Install(string dataDir, MainLooper looper)
    {
        var files = new DeviceFileSystem(dataDir);
        Set(typeof(FileSystem), "SetCurrent", files);
        Set(typeof(Preferences), "SetDefault", new DevicePreferences(Path.Combine(dataDir, "shared_prefs.json")));
        Set(typeof(SecureStorage), "SetDefault", new DeviceSecureStorage(Path.Combine(dataDir, "secure_storage.json")));
        Set(typeof(Connectivity), "SetCurrent", DeviceConnectivity.Instance);
        Set(typeof(AppInfo), "SetCurrent", new DeviceAppInfo());
        Set(typeof(DeviceInfo), "SetCurrent", new DeviceInfoStandIn());
        Set(typeof(DeviceDisplay), "SetCurrent", new DeviceDisplayStandIn());
        Set(typeof(Launcher), "SetDefault", new DeviceLauncher());
        Set(typeof(Map), "SetDefault", new DeviceMap());
        Set(typeof(PhoneDialer), "SetDefault", new DevicePhoneDialer());
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [new Func<bool>(() => looper.IsMainThread), new Action<Action>(looper.Post)]);
    }

    static void Set(Type type, string method, object implementation)
        => type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [implementation]);

    /// <summary>What the app asked the phone to open (links, maps, dialer), in order.</summary>
    public static List<string> Opened { get; } = new();
}

sealed class DeviceFileSystem : IFileSystem
{
    public DeviceFileSystem(string dataDir)
    {
        AppDataDirectory = Directory.CreateDirectory(Path.Combine(dataDir, "files")).FullName;
        CacheDirectory = Directory.CreateDirectory(Path.Combine(dataDir, "cache")).FullName;
    }

    public string CacheDirectory { get; }
    public string AppDataDirectory { get; }

    /// <summary>
    /// Files come from the app's base folder on disk, where Android reads them from the package's
    /// assets.
    /// </summary>
    public Task<Stream> OpenAppPackageFileAsync(string filename)
        => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename)
        => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

/// <summary>A JSON file of string values, saved on each change.</summary>
sealed class JsonStore(string path)
{
    readonly Dictionary<string, Dictionary<string, string>> _data =
        File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path)) ?? new() : new();

    public string? Get(string group, string key)
    {
        lock (_data) return _data.TryGetValue(group, out var g) && g.TryGetValue(key, out var v) ? v : null;
    }

    public void Set(string group, string key, string? value)
    {
        lock (_data)
        {
            if (!_data.TryGetValue(group, out var g)) _data[group] = g = new();
            if (value is null) g.Remove(key); else g[key] = value;
            Save();
        }
    }

    public bool Remove(string group, string key)
    {
        lock (_data)
        {
            var removed = _data.TryGetValue(group, out var g) && g.Remove(key);
            Save();
            return removed;
        }
    }

    public void Clear(string group)
    {
        lock (_data) { _data.Remove(group); Save(); }
    }

    void Save() => File.WriteAllText(path, JsonSerializer.Serialize(_data));
}

sealed class DevicePreferences(string path) : IPreferences
{
    readonly JsonStore _store = new(path);

    public bool ContainsKey(string key, string? sharedName = null) => _store.Get(sharedName ?? "", key) is not null;
    public void Remove(string key, string? sharedName = null) => _store.Remove(sharedName ?? "", key);
    public void Clear(string? sharedName = null) => _store.Clear(sharedName ?? "");

    public void Set<T>(string key, T value, string? sharedName = null)
        => _store.Set(sharedName ?? "", key, value switch
        {
            null => null,
            DateTime d => d.ToBinary().ToString(CultureInfo.InvariantCulture),
            DateTimeOffset o => o.ToString("O", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        });

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        var s = _store.Get(sharedName ?? "", key);
        if (s is null) return defaultValue;
        object value = typeof(T) == typeof(DateTime) ? DateTime.FromBinary(long.Parse(s, CultureInfo.InvariantCulture))
            : typeof(T) == typeof(DateTimeOffset) ? DateTimeOffset.Parse(s, CultureInfo.InvariantCulture)
            : Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture);
        return (T)value;
    }
}

sealed class DeviceSecureStorage(string path) : ISecureStorage
{
    /// <summary>
    /// Values are written as plain JSON text, while MAUI's Android SecureStorage encrypts them with
    /// a key from the Android Keystore.
    /// </summary>
    readonly JsonStore _store = new(path);

    // Android's SecureStorage reads and writes on a worker thread.
    public Task<string?> GetAsync(string key) => Task.Run(() => _store.Get("", key));
    public Task SetAsync(string key, string value) => Task.Run(() => _store.Set("", key, value));
    public bool Remove(string key) => _store.Remove("", key);
    public void RemoveAll() => _store.Clear("");
}

/// <summary>The phone's network: online (Wi-Fi) until a test or the prompt turns it off.</summary>
public sealed class DeviceConnectivity : IConnectivity
{
    public static DeviceConnectivity Instance { get; } = new();

    bool _online = true;

    public NetworkAccess NetworkAccess => _online ? NetworkAccess.Internet : NetworkAccess.None;
    public IEnumerable<ConnectionProfile> ConnectionProfiles => _online ? [ConnectionProfile.WiFi] : [];
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;

    public void SetOnline(bool online)
    {
        if (_online == online) return;
        _online = online;
        ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));
    }
}

sealed class DeviceAppInfo : IAppInfo
{
    /// <summary>
    /// These are fixed values, including a light theme and right-to-left layout, where MAUI reads
    /// the installed package and the device's configuration.
    /// </summary>
    public string PackageName => "com.mobapp";
    public string Name => "MobApp";
    public string VersionString => "1.0";
    public Version Version => new(1, 0);
    public string BuildString => "1";
    public void ShowSettingsUI() => Essentials.Opened.Add("settings:" + PackageName);
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.RightToLeft;
}

sealed class DeviceInfoStandIn : IDeviceInfo
{
    public string Model => "Device";
    public string Manufacturer => "Device";
    public string Name => "Device";
    public string VersionString => "14";
    public Version Version => new(14, 0);
    public DevicePlatform Platform => DevicePlatform.Android;
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Virtual;
}

sealed class DeviceDisplayStandIn : IDeviceDisplay
{
    public bool KeepScreenOn { get; set; }
    /// <summary>
    /// A fixed 1080 by 2400 portrait display at 60 Hz, and the change event drops its handlers, so
    /// no change is ever reported.
    /// </summary>
    public DisplayInfo MainDisplayInfo => new(1080, 2400, Android.App.DeviceState.Density, DisplayOrientation.Portrait, DisplayRotation.Rotation0, 60);
    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
}

sealed class DeviceLauncher : ILauncher
{
    /// <summary>
    /// Every URI counts as openable, where Android checks for an app that handles it.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    /// <summary>
    /// Opening only records the request in Opened, and no app is started.
    /// </summary>
    public Task<bool> OpenAsync(Uri uri) { Essentials.Opened.Add(uri.ToString()); return Task.FromResult(true); }
    public Task<bool> OpenAsync(OpenFileRequest request) { Essentials.Opened.Add("file:" + request.File?.FullPath); return Task.FromResult(true); }
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}

sealed class DeviceMap : IMap
{
    public Task OpenAsync(double latitude, double longitude, MapLaunchOptions options)
    {
        Essentials.Opened.Add(string.Create(CultureInfo.InvariantCulture, $"geo:{latitude},{longitude}?q={options?.Name}"));
        return Task.CompletedTask;
    }

    public Task OpenAsync(Placemark placemark, MapLaunchOptions options)
    {
        Essentials.Opened.Add($"geo:0,0?q={placemark?.Thoroughfare} {placemark?.Locality}".TrimEnd());
        return Task.CompletedTask;
    }

    public async Task<bool> TryOpenAsync(double latitude, double longitude, MapLaunchOptions options) { await OpenAsync(latitude, longitude, options); return true; }
    public async Task<bool> TryOpenAsync(Placemark placemark, MapLaunchOptions options) { await OpenAsync(placemark, options); return true; }
}

sealed class DevicePhoneDialer : IPhoneDialer
{
    /// <summary>
    /// Reported as supported without checking for a dialer app, as Android does.
    /// </summary>
    public bool IsSupported => true;
    public void Open(string number) => Essentials.Opened.Add("tel:" + number);
}
