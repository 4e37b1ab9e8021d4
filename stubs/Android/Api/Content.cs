// Stand-in for Mono.Android's Android.Content (Context, Intent, broadcasts) types used by the app.
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string ConnectivityService = "connectivity";
        public const string AudioService = "audio";
        public const string NotificationService = "notification";
        public const string InputMethodService = "input_method";

        protected Context() { }
        protected Context(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

        public virtual Context ApplicationContext => (Context?)DeviceState.Application ?? this;
        public virtual string PackageName => DeviceState.PackageName;
        public virtual Resources Resources => DeviceState.Resources;
        public virtual PackageManager PackageManager => DeviceState.PackageManager;
        public virtual ContentResolver ContentResolver { get; } = new();

        public virtual Java.Lang.Object? GetSystemService(string name) => DeviceState.GetSystemService(name);

        public int GetColor(int id) => DeviceState.GetColor(id);

        /// <summary>
        /// Defaults to Exported; apps targeting recent Android releases get a SecurityException
        /// when they register for non-system broadcasts without choosing Exported or NotExported.
        /// </summary>
        public virtual Intent? RegisterReceiver(BroadcastReceiver? receiver, IntentFilter? filter)
            => RegisterReceiver(receiver, filter, ReceiverFlags.Exported);

        public virtual Intent? RegisterReceiver(BroadcastReceiver? receiver, IntentFilter? filter, ReceiverFlags flags)
            => RegisterReceiver(receiver, filter, null, null, flags);

        public virtual Intent? RegisterReceiver(BroadcastReceiver? receiver, IntentFilter? filter, string? broadcastPermission, Android.OS.Handler? scheduler)
            => RegisterReceiver(receiver, filter, broadcastPermission, scheduler, ReceiverFlags.Exported);

        // With a permission, only a sender holding it (here the system, such as Play Services) reaches the receiver.
        public virtual Intent? RegisterReceiver(BroadcastReceiver? receiver, IntentFilter? filter, string? broadcastPermission, Android.OS.Handler? scheduler, ReceiverFlags flags)
        {
            // The scheduler is not passed on, so OnReceive is not moved to that handler's thread
            // as it is on Android.
            if (receiver is not null && filter is not null)
                DeviceState.Register(receiver, filter, flags, broadcastPermission);
            // Always null; Android returns the current sticky broadcast that matches the filter,
            // if there is one.
            return null;
        }

        public virtual void UnregisterReceiver(BroadcastReceiver? receiver)
        {
            if (receiver is null || !DeviceState.Unregister(receiver))
                throw new Java.Lang.IllegalArgumentException("Receiver not registered: " + receiver);
        }

        public virtual void SendBroadcast(Intent? intent)
        {
            if (intent is not null)
                DeviceState.SendBroadcast(this, intent);
        }

        public virtual void StartActivity(Intent? intent)
        {
            if (intent is not null)
                DeviceState.StartActivity(this, intent, null);
        }

        public virtual void StartService(Intent? service)
        {
            if (service is not null)
                DeviceState.StartService(service);
        }

        public virtual void StartForegroundService(Intent? service)
        {
            if (service is not null)
                DeviceState.StartService(service);
        }

        /// <summary>
        /// An implicit intent gives false here; Android throws IllegalArgumentException because a
        /// service intent must be explicit.
        /// </summary>
        public virtual bool StopService(Intent? service)
            => service?.ComponentType is { } type && DeviceState.StopService(type);
    }

    public class ContextWrapper : Context
    {
        public ContextWrapper() { }
        public ContextWrapper(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }
    }

    public sealed class ContentResolver : Java.Lang.Object
    {
    }

    [Flags]
    public enum ReceiverFlags { Exported = 2, NotExported = 4 }

    [Flags]
    public enum ActivityFlags
    {
        ClearTop = 0x04000000,
        NewTask = 0x10000000,
        SingleTop = 0x20000000,
    }

    public interface IParcelable : IJavaObject
    {
    }

    public class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionMain = "android.intent.action.MAIN";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";

        private Bundle? _extras;

        public Intent() { }
        public Intent(string? action) => Action = action;
        public Intent(string? action, Android.Net.Uri? uri) : this(action) => Data = uri;
        public Intent(Context packageContext, Type type) => ComponentType = type;

        public Intent(string? action, Android.Net.Uri? uri, Context packageContext, Type type)
            : this(action, uri) => ComponentType = type;

        internal Intent(Intent other)
        {
            Action = other.Action;
            Data = other.Data;
            Flags = other.Flags;
            ComponentType = other.ComponentType;
            _extras = other._extras is null ? null : new Bundle(other._extras);
        }

        public string? Action { get; set; }
        public Android.Net.Uri? Data { get; set; }
        public ActivityFlags Flags { get; set; }

        // The explicit target (the class a component name would name), or null for an implicit intent.
        public Type? ComponentType { get; set; }

        /// <summary>
        /// An extras bundle that was created but is empty also gives null here; Android returns a
        /// copy whenever extras exist.
        /// </summary>
        public Bundle? Extras => _extras is { Count: > 0 } ? new Bundle(_extras) : null;

        public Intent SetAction(string? action)
        {
            Action = action;
            return this;
        }

        public Intent SetData(Android.Net.Uri? data)
        {
            Data = data;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        private Intent Put(string name, object? value)
        {
            (_extras ??= new Bundle()).Put(name, value);
            return this;
        }

        internal void MergeExtras(Intent other)
        {
            if (other._extras is null)
                return;
            foreach (var key in other._extras.Keys)
                if (other._extras.TryGet(key, out var v))
                    Put(key, v);
        }

        public Intent PutExtra(string name, bool value) => Put(name, value);
        public Intent PutExtra(string name, int value) => Put(name, value);
        public Intent PutExtra(string name, long value) => Put(name, value);
        public Intent PutExtra(string name, string? value) => Put(name, value);
        public Intent PutExtra(string name, IParcelable? value) => Put(name, value);

        private T GetExtra<T>(string name, T defaultValue)
            => _extras is not null && _extras.TryGet(name, out var v) && v is T t ? t : defaultValue;

        public string? GetStringExtra(string name) => GetExtra<string?>(name, null);
        public bool GetBooleanExtra(string name, bool defaultValue) => GetExtra(name, defaultValue);
        public int GetIntExtra(string name, int defaultValue) => GetExtra(name, defaultValue);
        public long GetLongExtra(string name, long defaultValue) => GetExtra(name, defaultValue);

        public Java.Lang.Object? GetParcelableExtra(string name) => GetExtra<IParcelable?>(name, null) as Java.Lang.Object;

        public Java.Lang.Object? GetParcelableExtra(string name, Java.Lang.Class clazz)
            => GetParcelableExtra(name) is { } value && clazz.Type.IsInstanceOfType(value) ? value : null;

        public override string ToString() => $"Intent {{ act={Action} dat={Data} cmp={ComponentType?.Name} }}";
    }

    public class IntentFilter : Java.Lang.Object
    {
        /// <summary>
        /// Holds actions only; Android filters also match categories, data schemes and types.
        /// </summary>
        private readonly List<string> _actions = new();

        public IntentFilter() { }
        public IntentFilter(string action) => _actions.Add(action);

        public void AddAction(string action) => _actions.Add(action);
        public bool HasAction(string? action) => action is not null && _actions.Contains(action);
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        protected BroadcastReceiver() { }
        protected BroadcastReceiver(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

        public abstract void OnReceive(Context? context, Intent? intent);
    }

    public sealed class IntentSender : Java.Lang.Object
    {
        internal IntentSender(PendingIntent pendingIntent) => PendingIntent = pendingIntent;
        internal PendingIntent PendingIntent { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
        public string? Permission { get; set; }
        public string? Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;
        public string[] Actions { get; }
        public string[]? Categories { get; set; }
        public string? DataScheme { get; set; }
        public string? DataHost { get; set; }
    }
}

namespace Android.Content.Res
{
    [Flags]
    public enum UiMode { NightUndefined = 0, NightNo = 0x10, NightYes = 0x20, NightMask = 0x30 }

    public sealed class Configuration : Java.Lang.Object
    {
        /// <summary>
        /// Reports only the night bits; Android's UiMode also carries the UI type bits, so code
        /// should mask with NightMask before comparing.
        /// </summary>
        public UiMode UiMode => DeviceState.NightMode ? UiMode.NightYes : UiMode.NightNo;
        public float FontScale => DeviceState.FontScale;
    }

    public sealed class ColorStateList : Java.Lang.Object
    {
        private ColorStateList(int color) => DefaultColor = color;
        public int DefaultColor { get; }
        public static ColorStateList ValueOf(int color) => new(color);
    }

    public sealed class Resources : Java.Lang.Object
    {
        // System resources this device answers by name: (type, name) -> (id, value).
        private static readonly Dictionary<(string Type, string Name), int> SystemIds = new()
        {
            [("dimen", "status_bar_height")] = 0x01050000,
            [("dimen", "navigation_bar_height")] = 0x01050001,
            [("integer", "config_navBarInteractionMode")] = 0x010e0000,
        };

        public Configuration Configuration { get; } = new();
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new();

        /// <summary>
        /// Only the three listed names under package "android" resolve; every other lookup,
        /// including the app's own resources, gives 0, whereas Android finds any existing resource.
        /// </summary>
        public int GetIdentifier(string name, string? defType, string? defPackage)
            => defPackage == "android" && defType is not null && SystemIds.TryGetValue((defType, name), out var id) ? id : 0;

        /// <summary>
        /// Unknown ids throw as on Android, but only navigation mode 2 (gesture) or 0 (three
        /// buttons) is reported, never 1 (two buttons).
        /// </summary>
        public int GetInteger(int id) => id switch
        {
            0x010e0000 => DeviceState.GestureNavigation ? 2 : 0,
            _ => throw new NotFoundException(id),
        };

        public int GetDimensionPixelSize(int id) => id switch
        {
            0x01050000 => (int)(DeviceState.StatusBarHeightDp * DeviceState.Density + 0.5f),
            0x01050001 => (int)(DeviceState.NavigationBarHeightDp * DeviceState.Density + 0.5f),
            _ => throw new NotFoundException(id),
        };

        public sealed class NotFoundException : Exception
        {
            public NotFoundException(int id) : base($"Resource ID #0x{id:x}") { }
        }
    }
}

namespace Android.Content.PM
{
    public class ActivityInfo : Java.Lang.Object
    {
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800,
        Density = 0x1000,
    }

    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

    [Flags]
    public enum ForegroundService { TypeMediaPlayback = 2 }

    public enum PackageInstallStatus { PendingUserAction = -1, Success = 0, Failure = 1, FailureAborted = 3 }

    public enum PackageInstallMode { FullInstall = 1, InheritExisting = 2 }

    public sealed class PackageManager : Java.Lang.Object
    {
        public PackageInstaller PackageInstaller { get; } = new();

        public bool CanRequestPackageInstalls() => DeviceState.UnknownSourcesAllowed;

        /// <summary>
        /// Any package other than the app's own gives null; Android returns a launch intent for any
        /// visible installed package that has a launcher activity.
        /// </summary>
        public Intent? GetLaunchIntentForPackage(string packageName)
        {
            if (packageName != DeviceState.PackageName)
                return null;
            var launcher = DeviceState.FindMainLauncher();
            if (launcher is null)
                return null;
            return new Intent(Intent.ActionMain) { ComponentType = launcher, Flags = ActivityFlags.NewTask };
        }
    }

    public sealed class PackageInstaller : Java.Lang.Object
    {
        private int _nextSessionId;
        private readonly Dictionary<int, SessionParams> _sessions = new();

        public int CreateSession(SessionParams @params)
        {
            lock (_sessions)
            {
                var id = ++_nextSessionId;
                _sessions[id] = @params;
                return id;
            }
        }

        public Session OpenSession(int sessionId)
        {
            lock (_sessions)
            {
                if (!_sessions.TryGetValue(sessionId, out var p))
                    throw new InvalidOperationException("No such session " + sessionId);
                return new Session(this, sessionId, p);
            }
        }

        private void Forget(int sessionId)
        {
            lock (_sessions)
                _sessions.Remove(sessionId);
        }

        public sealed class SessionParams : Java.Lang.Object
        {
            public SessionParams(PackageInstallMode mode) => Mode = mode;
            public PackageInstallMode Mode { get; }
            public string? AppPackageName { get; private set; }
            public void SetAppPackageName(string? appPackageName) => AppPackageName = appPackageName;
        }

        public sealed class Session : Java.Lang.Object
        {
            private readonly PackageInstaller _owner;
            private readonly int _id;
            private readonly SessionParams _params;
            private readonly string _folder;

            internal Session(PackageInstaller owner, int id, SessionParams p)
            {
                _owner = owner;
                _id = id;
                _params = p;
                _folder = Path.Combine(DeviceState.DataDirectory, "installer", "session-" + id);
            }

            public Stream OpenWrite(string name, long offsetBytes, long lengthBytes)
            {
                Directory.CreateDirectory(_folder);
                var stream = new FileStream(Path.Combine(_folder, name), FileMode.OpenOrCreate, FileAccess.Write);
                stream.Position = offsetBytes;
                return stream;
            }

            public void Fsync(Stream @out)
            {
                if (@out is FileStream fs)
                    fs.Flush(true);
                else
                    @out.Flush();
            }

            /// <summary>
            /// Only the first written file is installed and the result is Success at once; Android
            /// installs all written files as one package and, for an app without install
            /// privileges, first reports PendingUserAction with an intent asking for the user's
            /// confirmation.
            /// </summary>
            public void Commit(IntentSender statusReceiver)
            {
                // The device installs the written package (copies it to its package store) and
                // reports the outcome through the caller's PendingIntent.
                var written = Directory.Exists(_folder) ? Directory.GetFiles(_folder) : Array.Empty<string>();
                var status = PackageInstallStatus.Failure;
                if (written.Length > 0)
                {
                    var target = Path.Combine(DeviceState.DataDirectory, "packages", (_params.AppPackageName ?? DeviceState.PackageName) + ".apk");
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(written[0], target, overwrite: true);
                    DeviceState.InstalledPackagePath = target;
                    status = PackageInstallStatus.Success;
                }
                if (Directory.Exists(_folder))
                    Directory.Delete(_folder, recursive: true);
                _owner.Forget(_id);

                var fillIn = new Intent();
                fillIn.PutExtra("android.content.pm.extra.STATUS", (int)status);
                fillIn.PutExtra("android.content.pm.extra.SESSION_ID", _id);
                statusReceiver.PendingIntent.Send(fillIn);
            }

            public void Abandon()
            {
                if (Directory.Exists(_folder))
                    Directory.Delete(_folder, recursive: true);
                _owner.Forget(_id);
            }

            public void Close() { }
        }
    }
}
