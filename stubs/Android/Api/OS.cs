// Stand-in for Mono.Android's Android.OS and Android.Util types used by the app.
using Android.App;

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        M = 23, N = 24, O = 26, P = 28, Q = 29, R = 30, S = 31, Tiramisu = 33, UpsideDownCake = 34,
    }

    public static class Build
    {
        public static string Brand => DeviceState.Brand;
        public static string Manufacturer => DeviceState.Manufacturer;
        public static string Model => DeviceState.Model;

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => DeviceState.SdkInt;
        }
    }

    public interface IBinder : Android.Runtime.IJavaObject
    {
    }

    internal sealed class Binder : Java.Lang.Object, IBinder
    {
    }

    public sealed class Bundle : Java.Lang.Object
    {
        private readonly Dictionary<string, object?> _values = new();

        public Bundle() { }
        internal Bundle(Bundle other) => _values = new(other._values);

        internal int Count => _values.Count;
        internal IEnumerable<string> Keys => _values.Keys.ToArray();
        internal void Put(string key, object? value) => _values[key] = value;
        internal bool TryGet(string key, out object? value) => _values.TryGetValue(key, out value);

        public Java.Lang.Object? Get(string key)
        {
            if (!_values.TryGetValue(key, out var value) || value is null)
                return null;
            return value switch
            {
                Java.Lang.Object o => o,
                string s => new Java.Lang.String(s),
                _ => new Java.Lang.Boxed(value),
            };
        }
    }

    public sealed class Looper : Java.Lang.Object
    {
        private Looper() { }

        public static Looper MainLooper { get; } = new();

        /// <summary>
        /// Only the main thread has a looper here, while on Android a worker thread that prepared a
        /// looper gets its own.
        /// </summary>
        public static Looper? MyLooper() => DeviceState.IsMainThread ? MainLooper : null;
    }

    public class Handler : Java.Lang.Object
    {
        public Handler(Looper looper) => Looper = looper;

        public Looper Looper { get; }

        public bool Post(System.Action action)
        {
            // The handler's looper is ignored and every action goes to the one device queue, where
            // Android runs it on that looper's thread.
            DeviceState.Post(action);
            return true;
        }

        public bool PostDelayed(System.Action action, long delayMillis)
        {
            DeviceState.Post(action, delayMillis);
            return true;
        }
    }

    public static class Environment
    {
        public static Java.IO.File DataDirectory => new(DeviceState.DataDirectory);
    }

    public sealed class StatFs : Java.Lang.Object
    {
        /// <summary>
        /// A fixed 4096-byte block, where Android reports the file system's own block size.
        /// </summary>
        private const long BlockSize = 4096;
        private readonly string _path;

        public StatFs(string path) => _path = path;

        public long BlockSizeLong => BlockSize;

        public long AvailableBlocksLong
        {
            get
            {
                if (DeviceState.StorageFreeBytes is { } free)
                    return free / BlockSize;
                var full = Path.GetFullPath(_path);
                var drive = DriveInfo.GetDrives()
                    .Where(d => d.IsReady && full.StartsWith(d.RootDirectory.FullName, StringComparison.Ordinal))
                    .OrderByDescending(d => d.RootDirectory.FullName.Length)
                    .First();
                return drive.AvailableFreeSpace / BlockSize;
            }
        }
    }
}

namespace Android.Util
{
    public sealed class DisplayMetrics : Java.Lang.Object
    {
        public float Density => DeviceState.Density;
    }
}
