// Stand-in for Mono.Android's Android.App types (Application, Activity, Service, notifications) used by the app.
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Media.Session;
using Android.OS;
using Android.Runtime;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }

    public enum StartCommandResult { NotSticky = 2, Sticky = 1, RedeliverIntent = 3 }

    [Flags]
    public enum StartCommandFlags { None = 0, Redelivery = 1, Retry = 2 }

    [Flags]
    public enum StopForegroundFlags { Remove = 1, Detach = 2 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
        public string? Label { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string? Theme { get; set; }
        public string? Label { get; set; }
        public bool MainLauncher { get; set; }
        public bool Exported { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
        public ForegroundService ForegroundServiceType { get; set; }
    }

    public class Application : ContextWrapper
    {
        public Application() => DeviceState.Application = this;

        public Application(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
            => DeviceState.Application = this;

        // The application context: the running Application, or the device's own context before one exists.
        public static Context Context => (Context?)DeviceState.Application ?? DeviceState.SystemContext;

        public virtual void OnCreate() { }
    }

    public class Activity : ContextWrapper
    {
        private Android.Views.Window? _window;

        public Activity() { }
        public Activity(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public Intent? Intent { get; set; }
        public Android.Views.Window Window => _window ??= new Android.Views.Window(this);
        public bool IsFinishing { get; internal set; }
        internal bool IsResumedState { get; set; }

        protected internal virtual void OnCreate(Bundle? savedInstanceState) { }
        protected internal virtual void OnResume() { }
        protected internal virtual void OnPause() { }
        protected internal virtual void OnDestroy() { }
        protected internal virtual void OnNewIntent(Intent? intent) { }
        protected internal virtual void OnActivityResult(int requestCode, Result resultCode, Intent? data) { }

        // Default back handling: the activity finishes.
        public virtual void OnBackPressed() => Finish();

        public virtual void Finish() => DeviceState.FinishActivity(this);

        public override void StartActivity(Intent? intent)
        {
            if (intent is not null)
                DeviceState.StartActivity(this, intent, null);
        }

        public virtual void StartActivityForResult(Intent intent, int requestCode)
            => DeviceState.StartActivity(this, intent, requestCode);
    }

    public abstract class Service : ContextWrapper
    {
        protected Service() { }
        protected Service(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public Looper MainLooper => Looper.MainLooper;

        public abstract IBinder? OnBind(Intent? intent);
        public virtual void OnCreate() { }

        public virtual StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId)
            => StartCommandResult.Sticky;

        public virtual void OnTaskRemoved(Intent? rootIntent) { }
        public virtual void OnDestroy() { }

        public void StopSelf() => DeviceState.StopService(GetType());

        public void StartForeground(int id, Notification notification)
            => DeviceState.PostNotification(id, notification, foregroundOf: this);

        /// <summary>
        /// The service type is ignored; Android checks it against the types declared for the
        /// service and throws on a mismatch.
        /// </summary>
        public void StartForeground(int id, Notification notification, ForegroundService foregroundServiceType)
            => StartForeground(id, notification);

        public void StopForeground(StopForegroundFlags flags) => DeviceState.StopForeground(this, flags);
    }

    public sealed class PendingIntent : Java.Lang.Object
    {
        internal enum Kind { Broadcast, Activity }

        private readonly Kind _kind;
        private readonly Context _context;

        private PendingIntent(Kind kind, Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            _kind = kind;
            _context = context;
            RequestCode = requestCode;
            Intent = new Intent(intent);
            Flags = flags;
            IntentSender = new IntentSender(this);
        }

        public int RequestCode { get; }
        public Intent Intent { get; }
        public PendingIntentFlags Flags { get; }
        public IntentSender IntentSender { get; }

        /// <summary>
        /// Each call makes a new PendingIntent over a copy of the intent and does not check the
        /// flags; Android returns an existing matching PendingIntent (UpdateCurrent replacing its
        /// extras) and, for apps targeting recent releases, throws unless Immutable or Mutable is
        /// set.
        /// </summary>
        public static PendingIntent? GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
            => new(Kind.Broadcast, context, requestCode, intent, flags);

        public static PendingIntent? GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
            => new(Kind.Activity, context, requestCode, intent, flags);

        // Fires the pending operation, as the system does when a notification (action) is tapped.
        public void Send() => Send(null);

        /// <summary>
        /// Only the fill-in's extras are merged; Android's fill-in can also set the action, data
        /// and other fields that the stored intent leaves empty.
        /// </summary>
        internal void Send(Intent? fillIn)
        {
            var intent = new Intent(Intent);
            if (fillIn is not null && !Flags.HasFlag(PendingIntentFlags.Immutable))
                intent.MergeExtras(fillIn);
            if (_kind == Kind.Broadcast)
                _context.SendBroadcast(intent);
            else
                _context.StartActivity(intent);
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        UpdateCurrent = 0x08000000,
        Immutable = 0x04000000,
        Mutable = 0x02000000,
    }

    public enum NotificationImportance { None = 0, Min = 1, Low = 2, Default = 3, High = 4 }

    public enum NotificationVisibility { Secret = -1, Private = 0, Public = 1 }

    public sealed class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public string? Description { get; set; }
    }

    public sealed class NotificationManager : Java.Lang.Object
    {
        internal NotificationManager() { }

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (DeviceState.NotificationChannels)
                DeviceState.NotificationChannels[channel.Id] = channel;
        }

        public void Notify(int id, Notification notification) => DeviceState.PostNotification(id, notification, null);
    }

    public sealed class Notification : Java.Lang.Object
    {
        private Notification() { }

        public string? ChannelId { get; private set; }
        public string? ContentTitle { get; private set; }
        public string? ContentText { get; private set; }
        public int SmallIcon { get; private set; }
        public PendingIntent? ContentIntent { get; private set; }
        public bool Ongoing { get; private set; }
        public NotificationVisibility Visibility { get; private set; }
        public int Color { get; private set; }
        public bool Colorized { get; private set; }
        public Style? NotificationStyle { get; private set; }
        public Bitmap? LargeIcon { get; private set; }
        public IReadOnlyList<Action> Actions { get; private set; } = Array.Empty<Action>();

        public abstract class Style : Java.Lang.Object
        {
        }

        public sealed class MediaStyle : Style
        {
            public MediaSession.Token? MediaSession { get; private set; }
            public int[] ActionsInCompactView { get; private set; } = Array.Empty<int>();

            public MediaStyle SetMediaSession(MediaSession.Token? token)
            {
                MediaSession = token;
                return this;
            }

            public MediaStyle SetShowActionsInCompactView(params int[] actions)
            {
                ActionsInCompactView = actions;
                return this;
            }
        }

        public sealed class Action : Java.Lang.Object
        {
            private Action(Icon? icon, string? title, PendingIntent? intent)
            {
                Icon = icon;
                Title = title;
                ActionIntent = intent;
            }

            public Icon? Icon { get; }
            public string? Title { get; }
            public PendingIntent? ActionIntent { get; }

            public sealed class Builder : Java.Lang.Object
            {
                private readonly Action _action;
                public Builder(Icon? icon, string? title, PendingIntent? intent) => _action = new Action(icon, title, intent);
                public Action Build() => _action;
            }
        }

        public sealed class Builder : Java.Lang.Object
        {
            private readonly Notification _n = new();
            private readonly List<Action> _actions = new();

            public Builder(Context context, string channelId) => _n.ChannelId = channelId;

            public Builder SetContentTitle(string? title) { _n.ContentTitle = title; return this; }
            public Builder SetContentText(string? text) { _n.ContentText = text; return this; }
            public Builder SetSmallIcon(int icon) { _n.SmallIcon = icon; return this; }
            public Builder SetContentIntent(PendingIntent? intent) { _n.ContentIntent = intent; return this; }
            public Builder SetOngoing(bool ongoing) { _n.Ongoing = ongoing; return this; }
            public Builder SetVisibility(NotificationVisibility visibility) { _n.Visibility = visibility; return this; }
            public Builder SetColor(int argb) { _n.Color = argb; return this; }
            public Builder SetColorized(bool colorize) { _n.Colorized = colorize; return this; }
            public Builder SetStyle(Style? style) { _n.NotificationStyle = style; return this; }
            public Builder AddAction(Action? action) { if (action is not null) _actions.Add(action); return this; }
            public Builder SetLargeIcon(Bitmap? icon) { _n.LargeIcon = icon; return this; }

            public Notification Build()
            {
                _n.Actions = _actions.ToArray();
                return _n;
            }
        }
    }
}
