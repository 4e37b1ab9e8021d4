// Stand-in for the AndroidX bindings (Activity, AppCompat, Core, Lifecycle) used by the app.
using Android.App;
using Android.Runtime;
using Window = Android.Views.Window;

namespace AndroidX.Lifecycle
{
    public interface ILifecycleOwner : IJavaObject
    {
    }
}

namespace AndroidX.Activity
{
    public abstract class OnBackPressedCallback : Java.Lang.Object
    {
        protected OnBackPressedCallback(bool enabled) => Enabled = enabled;

        public bool Enabled { get; set; }

        public abstract void HandleOnBackPressed();

        public void Remove() => Dispatcher?.Remove(this);

        internal OnBackPressedDispatcher? Dispatcher { get; set; }
    }

    public sealed class OnBackPressedDispatcher : Java.Lang.Object
    {
        private readonly List<OnBackPressedCallback> _callbacks = new();
        private readonly System.Action _fallback;

        internal OnBackPressedDispatcher(System.Action fallback) => _fallback = fallback;

        /// <summary>
        /// The owner is ignored, so the callback stays registered and active until it is removed;
        /// AndroidX adds it only while the owner is started and removes it when the owner is
        /// destroyed.
        /// </summary>
        public void AddCallback(AndroidX.Lifecycle.ILifecycleOwner owner, OnBackPressedCallback onBackPressedCallback)
            => AddCallback(onBackPressedCallback);

        public void AddCallback(OnBackPressedCallback onBackPressedCallback)
        {
            onBackPressedCallback.Dispatcher = this;
            _callbacks.Add(onBackPressedCallback);
        }

        internal void Remove(OnBackPressedCallback callback) => _callbacks.Remove(callback);

        public bool HasEnabledCallbacks => _callbacks.Any(c => c.Enabled);

        // The most recently added enabled callback handles the press; with none, the activity's default runs.
        public void OnBackPressed()
        {
            var callback = _callbacks.LastOrDefault(c => c.Enabled);
            if (callback is not null)
                callback.HandleOnBackPressed();
            else
                _fallback();
        }
    }

    public class ComponentActivity : Android.App.Activity, AndroidX.Lifecycle.ILifecycleOwner
    {
        public ComponentActivity() => OnBackPressedDispatcher = new OnBackPressedDispatcher(() => base.OnBackPressed());

        public OnBackPressedDispatcher OnBackPressedDispatcher { get; }

        public override void OnBackPressed() => OnBackPressedDispatcher.OnBackPressed();
    }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : AndroidX.Activity.ComponentActivity
    {
    }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
    }
}

namespace AndroidX.Core.Graphics
{
    public sealed class Insets : Java.Lang.Object
    {
        internal Insets(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
    }
}

namespace AndroidX.Core.View
{
    public interface IOnApplyWindowInsetsListener : IJavaObject
    {
        WindowInsetsCompat OnApplyWindowInsets(Android.Views.View v, WindowInsetsCompat insets);
    }

    public sealed class WindowInsetsCompat : Java.Lang.Object
    {
        private readonly AndroidX.Core.Graphics.Insets _statusBars;
        private readonly AndroidX.Core.Graphics.Insets _navigationBars;

        // The system bars of the device, in pixels.
        internal WindowInsetsCompat()
        {
            var density = DeviceState.Density;
            _statusBars = new(0, (int)(DeviceState.StatusBarHeightDp * density + 0.5), 0, 0);
            _navigationBars = new(0, 0, 0, (int)(DeviceState.NavigationBarHeightDp * density + 0.5));
        }

        /// <summary>
        /// Only the status-bar top and the navigation-bar bottom are reported, with zero sides;
        /// AndroidX gives insets for every type mask, such as the keyboard or a display cutout, and
        /// side navigation bars in landscape.
        /// </summary>
        public AndroidX.Core.Graphics.Insets GetInsets(int typeMask)
        {
            var top = (typeMask & Type.StatusBars()) != 0 ? _statusBars.Top : 0;
            var bottom = (typeMask & Type.NavigationBars()) != 0 ? _navigationBars.Bottom : 0;
            return new(0, top, 0, bottom);
        }

        public static class Type
        {
            public static int StatusBars() => 1;
            public static int NavigationBars() => 2;
        }
    }

    public sealed class WindowInsetsControllerCompat : Java.Lang.Object
    {
        private readonly Window _window;

        internal WindowInsetsControllerCompat(Window window) => _window = window;

        public bool AppearanceLightStatusBars { get => _window.LightStatusBars; set => _window.LightStatusBars = value; }
        public bool AppearanceLightNavigationBars { get => _window.LightNavigationBars; set => _window.LightNavigationBars = value; }
    }

    public static class WindowCompat
    {
        public static void SetDecorFitsSystemWindows(Window window, bool decorFitsSystemWindows)
            => window.DecorFitsSystemWindows = decorFitsSystemWindows;

        public static WindowInsetsControllerCompat GetInsetsController(Window window, Android.Views.View view) => new(window);
    }

    public static class ViewCompat
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Android.Views.View, IOnApplyWindowInsetsListener> Listeners = new();

        public static void SetOnApplyWindowInsetsListener(Android.Views.View v, IOnApplyWindowInsetsListener? listener)
        {
            Listeners.Remove(v);
            if (listener is not null)
                Listeners.Add(v, listener);
        }

        // Dispatches the window's insets to the view's listener on the main thread (after the current work, as a layout pass would).
        public static void RequestApplyInsets(Android.Views.View view)
        {
            if (view.WindowToken is null)
                return;
            DeviceState.Post(() =>
            {
                if (Listeners.TryGetValue(view, out var listener))
                    listener.OnApplyWindowInsets(view, new WindowInsetsCompat());
            });
        }

        public static WindowInsetsCompat? GetRootWindowInsets(Android.Views.View view)
            => view.WindowToken is null ? null : new WindowInsetsCompat();

        /// <summary>
        /// Returns the insets unchanged, while AndroidX passes them to the view's own
        /// OnApplyWindowInsets.
        /// </summary>
        public static WindowInsetsCompat OnApplyWindowInsets(Android.Views.View view, WindowInsetsCompat insets) => insets;
    }
}
