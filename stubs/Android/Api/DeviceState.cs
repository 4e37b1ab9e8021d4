// The device behind the Android API stand-in: its settings, the app's running components, and the calls the host drives it with.
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Media;
using Android.Media.Session;
using Android.OS;
using Microsoft.Maui.Dispatching;

namespace Android.App
{
    public sealed record RegisteredReceiver(BroadcastReceiver Receiver, IntentFilter Filter, ReceiverFlags Flags, string? Permission = null);

    public sealed record ActivityResultRequest(Activity Caller, Intent Intent, int RequestCode);

    public static class DeviceState
    {
        public const string SmsConsentAction = "com.google.android.gms.auth.api.phone.ACTION_USER_CONSENT";

        // ---- Device settings (the host may change them before boot) ----
        public static string DataDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "android-device");
        public static string PackageName { get; set; } = "ir.fenrovia.app";
        public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.UpsideDownCake;
        public static string Brand { get; set; } = "generic";
        public static string Manufacturer { get; set; } = "generic";
        public static string Model { get; set; } = "Android device";
        public static float Density { get; set; } = 3f;
        public static float FontScale { get; set; } = 1f;
        public static bool NightMode { get; set; }
        public static bool GestureNavigation { get; set; }
        public static double StatusBarHeightDp { get; set; } = 24;
        public static double NavigationBarHeightDp { get; set; } = 48;
        public static bool NetworkConnected { get; set; } = true;
        public static bool VpnActive { get; set; }
        public static bool UnknownSourcesAllowed { get; set; }
        // Free bytes of the data partition; null reads the free space of the host's disk.
        public static long? StorageFreeBytes { get; set; }
        public static Mode AudioMode { get; set; } = Mode.Normal;

        // The main thread's dispatcher; Looper.MainLooper, Handler and View.Post run through it.
        public static IDispatcher? MainDispatcher { get; set; }

        // ---- What runs on the device ----
        public static Application? Application { get; internal set; }
        internal static Context SystemContext { get; } = new ContextWrapper();

        private static readonly object Gate = new();
        private static readonly List<Activity> Stack = new();
        private static readonly List<RegisteredReceiver> ReceiverList = new();
        private static readonly Dictionary<Type, Service> RunningServices = new();
        private static readonly Dictionary<Type, int> ForegroundIds = new();
        private static readonly List<Intent> Started = new();
        private static readonly List<ActivityResultRequest> PendingResults = new();
        private static readonly Dictionary<int, Notification> Posted = new();
        private static int _nextStartId;

        public static Dictionary<string, NotificationChannel> NotificationChannels { get; } = new();
        public static List<MediaSession> MediaSessions { get; } = new();

        public static IReadOnlyList<Activity> Activities { get { lock (Gate) return Stack.ToArray(); } }
        public static Activity? TopActivity { get { lock (Gate) return Stack.LastOrDefault(); } }
        public static Activity? ForegroundActivity => TopActivity is { IsResumedState: true } a ? a : null;
        public static IReadOnlyList<RegisteredReceiver> Receivers { get { lock (Gate) return ReceiverList.ToArray(); } }
        public static IReadOnlyDictionary<Type, Service> Services { get { lock (Gate) return new Dictionary<Type, Service>(RunningServices); } }
        public static IReadOnlyDictionary<int, Notification> Notifications { get { lock (Gate) return new Dictionary<int, Notification>(Posted); } }

        // Intents that went to other apps (browser, dialer, maps, settings, consent prompt), in order.
        public static IReadOnlyList<Intent> StartedIntents { get { lock (Gate) return Started.ToArray(); } }

        // Requests made with StartActivityForResult that await DeliverActivityResult.
        public static IReadOnlyList<ActivityResultRequest> PendingActivityResults { get { lock (Gate) return PendingResults.ToArray(); } }

        // The other app's screen in front of the app, or null when the app is in front.
        public static Intent? ExternalScreen { get; private set; }

        // Raised (on the main thread) when another app's screen comes to the front.
        public static event Action<Intent>? ExternalActivityStarted;

        public static Browser Browser { get; } = new();
        public static string? InstalledPackagePath { get; internal set; }
        public static bool SmsConsentListening { get; internal set; }
        internal static string? SmsConsentSender { get; set; }

        // ---- Main thread ----
        internal static bool IsMainThread => MainDispatcher is null || !MainDispatcher.IsDispatchRequired;

        /// <summary>
        /// With no dispatcher and no delay, the action runs at once on the calling thread.
        /// Android's Handler.post always queues it on the looper and returns first. With a delay
        /// and no dispatcher, the action runs from a Task continuation, not from a looper.
        /// </summary>
        public static void Post(Action action, long delayMillis = 0)
        {
            var dispatcher = MainDispatcher;
            if (dispatcher is not null)
            {
                if (delayMillis > 0)
                    dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(delayMillis), action);
                else
                    dispatcher.Dispatch(action);
            }
            else if (delayMillis > 0)
                Task.Delay(TimeSpan.FromMilliseconds(delayMillis)).ContinueWith(_ => action());
            else
                action();
        }

        // ---- Host calls ----

        // Delivers the result of a StartActivityForResult request: the caller gets OnActivityResult, then OnResume.
        public static void DeliverActivityResult(ActivityResultRequest request, Result resultCode, Intent? data) => Post(() =>
        {
            lock (Gate)
            {
                if (!PendingResults.Remove(request))
                    return;
                if (ReferenceEquals(ExternalScreen, request.Intent))
                    ExternalScreen = null;
            }
            request.Caller.OnActivityResult(request.RequestCode, resultCode, data);
            ResumeTopIfInFront();
        });

        // The user answers the SMS consent prompt: allow returns the message to the app, deny cancels.
        public static bool AnswerSmsConsent(bool allow)
        {
            var request = PendingActivityResults.LastOrDefault(r => r.Intent.Action == SmsConsentAction);
            if (request is null)
                return false;
            Intent? data = null;
            if (allow)
            {
                data = new Intent();
                data.PutExtra(Android.Gms.Auth.Api.Phone.SmsRetriever.ExtraSmsMessage,
                    request.Intent.GetStringExtra(Android.Gms.Auth.Api.Phone.SmsRetriever.ExtraSmsMessage));
            }
            DeliverActivityResult(request, allow ? Result.Ok : Result.Canceled, data);
            return true;
        }

        // An SMS arrives. If the app started SMS user consent, Play Services broadcasts SMS_RETRIEVED with a consent intent.
        public static bool ReceiveSms(string body, string? sender = null)
        {
            lock (Gate)
            {
                if (!SmsConsentListening || (SmsConsentSender is not null && SmsConsentSender != sender))
                    return false;
                SmsConsentListening = false;
            }
            var consent = new Intent(SmsConsentAction);
            consent.PutExtra(Android.Gms.Auth.Api.Phone.SmsRetriever.ExtraSmsMessage, body);
            var broadcast = new Intent(Android.Gms.Auth.Api.Phone.SmsRetriever.SmsRetrievedAction);
            broadcast.PutExtra("com.google.android.gms.auth.api.phone.EXTRA_STATUS", new Java.Lang.Boxed(0));
            broadcast.PutExtra("com.google.android.gms.auth.api.phone.EXTRA_CONSENT_INTENT", consent);
            SendBroadcast(SystemContext, broadcast);
            return true;
        }

        // The device's back key: closes another app's screen (cancelling a pending result), or goes to the app's activity.
        public static void PressBack() => Post(() =>
        {
            var external = ExternalScreen;
            if (external is not null)
            {
                var request = PendingActivityResults.LastOrDefault(r => ReferenceEquals(r.Intent, external));
                if (request is not null)
                {
                    DeliverActivityResult(request, Result.Canceled, null);
                    return;
                }
                ExternalScreen = null;
                ResumeTopIfInFront();
                return;
            }
            TopActivity?.OnBackPressed();
        });

        // Switches from another app's screen back to the app (as from the recents list).
        public static void ReturnToApp() => Post(() =>
        {
            ExternalScreen = null;
            ResumeTopIfInFront();
        });

        // The system changes audio focus; the current focus holder's listener hears it.
        public static void RaiseAudioFocusChange(AudioFocus change)
            => AudioManagerInstance.RaiseFocusChange(change);

        // ---- Device internals ----
        internal static readonly AudioManager AudioManagerInstance = new();
        private static readonly NotificationManager NotificationManagerInstance = new();
        private static readonly Android.Views.InputMethods.InputMethodManager InputMethodManagerInstance = new();

        internal static Android.Content.Res.Resources Resources { get; } = new();
        internal static Android.Content.PM.PackageManager PackageManager { get; } = new();

        internal static Java.Lang.Object? GetSystemService(string name) => name switch
        {
            Context.ConnectivityService => new Android.Net.ConnectivityManager(),
            Context.AudioService => AudioManagerInstance,
            Context.NotificationService => NotificationManagerInstance,
            Context.InputMethodService => InputMethodManagerInstance,
            _ => null,
        };

        private static IEnumerable<Type> AppTypes()
        {
            var assemblies = new List<Assembly>();
            if (Application is not null)
                assemblies.Add(Application.GetType().Assembly);
            assemblies.AddRange(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !assemblies.Contains(a)));
            foreach (var asm in assemblies)
            {
                Type?[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                foreach (var t in types)
                    if (t is not null)
                        yield return t;
            }
        }

        internal static Type? FindMainLauncher()
            => AppTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t)
                && t.GetCustomAttribute<ActivityAttribute>() is { MainLauncher: true });

        // Finds the app activity whose [IntentFilter] matches an implicit intent (action, data scheme and host).
        internal static Type? ResolveActivity(Intent intent)
        {
            // Only the action, data scheme and host are matched here. Android also requires the
            // filter to list every category of the intent (CATEGORY_DEFAULT for startActivity) and
            // checks MIME type, port and path. Some intents therefore resolve here that Android
            // would not deliver.
            if (intent.Action is null)
                return null;
            foreach (var type in AppTypes().Where(t => typeof(Activity).IsAssignableFrom(t)))
            {
                foreach (var f in type.GetCustomAttributes<IntentFilterAttribute>())
                {
                    if (!f.Actions.Contains(intent.Action))
                        continue;
                    var data = intent.Data;
                    if (data is null && f.DataScheme is null)
                        return type;
                    if (data is null || f.DataScheme is null)
                        continue;
                    if (!string.Equals(f.DataScheme, data.Scheme, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (f.DataHost is null || string.Equals(f.DataHost, data.Host, StringComparison.OrdinalIgnoreCase))
                        return type;
                }
            }
            return null;
        }

        internal static void StartActivity(Context from, Intent intent, int? requestCode)
        {
            var target = intent.ComponentType ?? ResolveActivity(intent);
            if (target is not null && typeof(Activity).IsAssignableFrom(target))
            {
                Post(() => LaunchActivity(target, intent));
                return;
            }

            lock (Gate)
            {
                Started.Add(intent);
                if (requestCode is { } code && from is Activity caller)
                    PendingResults.Add(new ActivityResultRequest(caller, intent, code));
            }
            Post(() =>
            {
                if (TopActivity is { IsResumedState: true } top)
                {
                    top.IsResumedState = false;
                    top.OnPause();
                }
                ExternalScreen = intent;
                ExternalActivityStarted?.Invoke(intent);
            });

            if (intent.Action == Intent.ActionView && intent.Data is { } uri
                && (uri.Scheme == "http" || uri.Scheme == "https"))
                Browser.Open(uri.ToString());
        }

        // Brings an app activity to the front, as the activity manager does (launch modes SingleTask/SingleTop reuse).
        internal static void LaunchActivity(Type type, Intent intent)
        {
            ExternalScreen = null;
            // SingleInstance is handled like SingleTask here, reusing the activity within the one
            // shared stack. Android gives a SingleInstance activity a task of its own.
            var mode = type.GetCustomAttribute<ActivityAttribute>()?.LaunchMode ?? Android.Content.PM.LaunchMode.Multiple;
            Activity? existing;
            lock (Gate)
                existing = mode switch
                {
                    Android.Content.PM.LaunchMode.SingleTop => Stack.LastOrDefault() is { } t && t.GetType() == type ? t : null,
                    Android.Content.PM.LaunchMode.SingleTask or Android.Content.PM.LaunchMode.SingleInstance
                        => Stack.LastOrDefault(a => a.GetType() == type),
                    _ => null,
                };

            if (existing is not null)
            {
                foreach (var above in Activities.SkipWhile(a => !ReferenceEquals(a, existing)).Skip(1).Reverse())
                    Destroy(above);
                if (existing.IsResumedState)
                {
                    existing.IsResumedState = false;
                    existing.OnPause();
                }
                existing.OnNewIntent(intent);
                existing.IsResumedState = true;
                existing.OnResume();
                return;
            }

            if (TopActivity is { IsResumedState: true } top)
            {
                top.IsResumedState = false;
                top.OnPause();
            }
            // A new activity gets only OnCreate and OnResume here. The covered activity gets only
            // OnPause. Android also calls onStart before onResume and onStop on the covered
            // activity.
            var activity = (Activity)Activator.CreateInstance(type)!;
            activity.Intent = intent;
            lock (Gate)
                Stack.Add(activity);
            activity.OnCreate(null);
            activity.IsResumedState = true;
            activity.OnResume();
        }

        internal static void FinishActivity(Activity activity) => Post(() =>
        {
            if (!Activities.Contains(activity))
                return;
            Destroy(activity);
            ResumeTopIfInFront();
        });

        private static void Destroy(Activity activity)
        {
            activity.IsFinishing = true;
            if (activity.IsResumedState)
            {
                activity.IsResumedState = false;
                activity.OnPause();
            }
            // OnStop is not called before OnDestroy, whereas Android stops an activity before
            // destroying it.
            activity.OnDestroy();
            lock (Gate)
                Stack.Remove(activity);
        }

        private static void ResumeTopIfInFront()
        {
            if (ExternalScreen is null && TopActivity is { IsResumedState: false } top)
            {
                top.IsResumedState = true;
                top.OnResume();
            }
        }

        internal static void Register(BroadcastReceiver receiver, IntentFilter filter, ReceiverFlags flags, string? permission = null)
        {
            lock (Gate)
                ReceiverList.Add(new RegisteredReceiver(receiver, filter, flags, permission));
        }

        internal static bool Unregister(BroadcastReceiver receiver)
        {
            lock (Gate)
                return ReceiverList.RemoveAll(r => ReferenceEquals(r.Receiver, receiver)) > 0;
        }

        // Explicit broadcasts reach the named (manifest) receiver class; implicit ones reach registered receivers by action
        // (a receiver registered with a permission only from the system, which holds them all).
        internal static void SendBroadcast(Context from, Intent intent)
        {
            var context = Android.App.Application.Context;
            if (intent.ComponentType is { } type && typeof(BroadcastReceiver).IsAssignableFrom(type))
            {
                Post(() => ((BroadcastReceiver)Activator.CreateInstance(type)!).OnReceive(context, intent));
                return;
            }
            foreach (var r in Receivers.Where(r => r.Filter.HasAction(intent.Action) && (r.Permission is null || from == SystemContext)))
                Post(() =>
                {
                    if (Receivers.Contains(r))
                        r.Receiver.OnReceive(context, intent);
                });
        }

        internal static void StartService(Intent intent)
        {
            // Android throws IllegalArgumentException for an implicit service intent from API 21
            // on. This stub throws InvalidOperationException, so a catch written for the Java
            // exception type will not catch it.
            if (intent.ComponentType is not { } type || !typeof(Service).IsAssignableFrom(type))
                throw new InvalidOperationException("Service Intent must be explicit: " + intent);
            Post(() =>
            {
                Service? service;
                var created = false;
                lock (Gate)
                {
                    if (!RunningServices.TryGetValue(type, out service))
                    {
                        service = (Service)Activator.CreateInstance(type)!;
                        RunningServices[type] = service;
                        created = true;
                    }
                }
                if (created)
                    service.OnCreate();
                service.OnStartCommand(intent, StartCommandFlags.None, Interlocked.Increment(ref _nextStartId));
            });
        }

        internal static bool StopService(Type type)
        {
            bool running;
            lock (Gate)
                running = RunningServices.ContainsKey(type);
            Post(() =>
            {
                Service? service;
                lock (Gate)
                {
                    if (!RunningServices.Remove(type, out service))
                        return;
                }
                StopForeground(service, StopForegroundFlags.Remove);
                service.OnDestroy();
            });
            return running;
        }

        internal static void PostNotification(int id, Notification notification, Service? foregroundOf)
        {
            lock (Gate)
            {
                Posted[id] = notification;
                if (foregroundOf is not null)
                    ForegroundIds[foregroundOf.GetType()] = id;
            }
        }

        internal static void StopForeground(Service service, StopForegroundFlags flags)
        {
            lock (Gate)
            {
                if (ForegroundIds.Remove(service.GetType(), out var id) && flags.HasFlag(StopForegroundFlags.Remove))
                    Posted.Remove(id);
            }
        }

        internal static string AndroidId
        {
            get
            {
                var file = Path.Combine(DataDirectory, "settings", "android_id");
                lock (Gate)
                {
                    if (File.Exists(file))
                        return File.ReadAllText(file).Trim();
                    var id = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
                    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                    File.WriteAllText(file, id);
                    return id;
                }
            }
        }

        private static Dictionary<int, string>? _colorNames;
        private static Dictionary<string, string>? _colorValues;

        // Looks the id up in the app's Resource.Color constants, then reads the named value from values/colors.xml.
        internal static int GetColor(int id)
        {
            lock (Gate)
            {
                _colorNames ??= AppTypes()
                    .Where(t => t.Name == "Color" && t.DeclaringType?.Name == "Resource")
                    .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static))
                    .Where(f => f.FieldType == typeof(int))
                    .GroupBy(f => (int)f.GetValue(null)!)
                    .ToDictionary(g => g.Key, g => g.First().Name);
                if (_colorValues is null)
                {
                    // Only the unqualified values/colors.xml is read, so NightMode and qualified
                    // folders such as values-night are ignored. Android's resource lookup picks
                    // the qualified value for the current configuration.
                    var path = Path.Combine(AppContext.BaseDirectory, "Platforms", "Android", "Resources", "values", "colors.xml");
                    _colorValues = File.Exists(path)
                        ? XDocument.Load(path).Root!.Elements("color")
                            .ToDictionary(e => (string)e.Attribute("name")!, e => e.Value.Trim())
                        : new Dictionary<string, string>();
                }
                if (_colorNames.TryGetValue(id, out var name) && _colorValues.TryGetValue(name, out var value))
                    return Android.Graphics.Color.ParseColor(value).ToArgb();
            }
            throw new Android.Content.Res.Resources.NotFoundException(id);
        }
    }
}
