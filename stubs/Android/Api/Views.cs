// Stand-in for Mono.Android's Android.Views, Android.Widget and Android.Text types used by the app.
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Text;

namespace Android
{
    public static class Resource
    {
        public static class Id
        {
            public const int Background = 0x01020000;
            public const int Content = 0x01020002;
            public const int Progress = 0x0102000d;
        }

        public static class Drawable
        {
            public const int IcMediaPause = 0x01080023;
            public const int IcMediaPlay = 0x01080024;
        }
    }
}

namespace Android.Views
{
    [Flags]
    public enum SystemUiFlags
    {
        Visible = 0,
        LightNavigationBar = 0x10,
        LightStatusBar = 0x2000,
        LayoutStable = 0x100,
        LayoutHideNavigation = 0x200,
        LayoutFullscreen = 0x400,
    }

    [Flags]
    public enum GravityFlags
    {
        NoGravity = 0,
        Left = 0x03,
        Right = 0x05,
        CenterVertical = 0x10,
        CenterHorizontal = 0x01,
        Center = 0x11,
    }

    public class View : Java.Lang.Object
    {
        private IOnClickListener? _clickListener;

        public View(Context context) => Context = context;

        public Context Context { get; }
        public Resources Resources => Context.Resources;
        public int Id { get; set; } = -1;
        public ViewGroup? Parent { get; internal set; }

        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }

        public ColorStateList? BackgroundTintList { get; set; }
        public SystemUiFlags SystemUiVisibility { get; set; }

        internal Window? OwnerWindow { get; set; }
        internal Window? AttachedWindow => OwnerWindow ?? Parent?.AttachedWindow;

        // The window's token while the view is attached to a window, as IMM calls need.
        public IBinder? WindowToken => AttachedWindow?.Token;

        public void SetPadding(int left, int top, int right, int bottom)
        {
            PaddingLeft = left;
            PaddingTop = top;
            PaddingRight = right;
            PaddingBottom = bottom;
        }

        public void SetOnClickListener(IOnClickListener? l) => _clickListener = l;

        // A tap on the view: runs its click listener.
        public bool PerformClick()
        {
            if (_clickListener is null)
                return false;
            _clickListener.OnClick(this);
            return true;
        }

        public bool Post(Action action)
        {
            DeviceState.Post(action);
            return true;
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            DeviceState.Post(action, delayMillis);
            return true;
        }

        // Views fill the window from its top-left corner (edge to edge), so every view sits at 0,0 of the screen.
        public void GetLocationOnScreen(int[] outLocation)
        {
            outLocation[0] = 0;
            outLocation[1] = 0;
        }

        public interface IOnClickListener : IJavaObject
        {
            void OnClick(View? v);
        }
    }

    public class ViewGroup : View
    {
        private readonly List<View> _children = new();

        public ViewGroup(Context context) : base(context) { }

        public int ChildCount => _children.Count;

        public View? GetChildAt(int index) => index >= 0 && index < _children.Count ? _children[index] : null;

        public void AddView(View child)
        {
            // A child that already has a parent is added anyway and its Parent moved here, where
            // Android throws in that case.
            child.Parent = this;
            _children.Add(child);
        }

        public void RemoveView(View child)
        {
            if (_children.Remove(child))
                child.Parent = null;
        }

        public View? FindViewById(int id)
        {
            if (Id == id)
                return this;
            foreach (var child in _children)
            {
                var found = child is ViewGroup g ? g.FindViewById(id) : child.Id == id ? child : null;
                if (found is not null)
                    return found;
            }
            return null;
        }
    }

    public class Window : Java.Lang.Object
    {
        private readonly Android.Widget.FrameLayout _decor;

        public Window(Context context)
        {
            _decor = new Android.Widget.FrameLayout(context) { OwnerWindow = this };
            _decor.AddView(new Android.Widget.FrameLayout(context) { Id = Android.Resource.Id.Content });
        }

        internal IBinder Token { get; } = new Binder();

        public View DecorView => _decor;

        public Android.Graphics.Color StatusBarColor { get; private set; }
        public Android.Graphics.Color NavigationBarColor { get; private set; }
        public bool StatusBarContrastEnforced { get; set; } = true;
        public bool NavigationBarContrastEnforced { get; set; } = true;
        public Drawable? BackgroundDrawable { get; private set; }
        public bool DecorFitsSystemWindows { get; internal set; } = true;
        public bool LightStatusBars { get; internal set; }
        public bool LightNavigationBars { get; internal set; }

        public void SetStatusBarColor(Android.Graphics.Color color) => StatusBarColor = color;
        public void SetNavigationBarColor(Android.Graphics.Color color) => NavigationBarColor = color;
        public void SetBackgroundDrawable(Drawable? drawable) => BackgroundDrawable = drawable;
    }
}

namespace Android.Views.InputMethods
{
    [Flags]
    public enum HideSoftInputFlags { None = 0, ImplicitOnly = 1, NotAlways = 2 }

    public sealed class InputMethodManager : Java.Lang.Object
    {
        internal InputMethodManager() { }

        // Whether the soft keyboard is up; the host shows it when an input field gets focus.
        public bool IsSoftInputShown { get; set; }

        /// <summary>
        /// Any non-null token hides the keyboard here, while Android hides it only when the token
        /// belongs to the window holding the focused input.
        /// </summary>
        public bool HideSoftInputFromWindow(IBinder? windowToken, HideSoftInputFlags flags)
        {
            if (windowToken is null || !IsSoftInputShown)
                return false;
            IsSoftInputShown = false;
            return true;
        }
    }
}

namespace Android.Text
{
    public interface IEditable : Java.Lang.ICharSequence
    {
    }

    public interface ITextWatcher : IJavaObject
    {
        void AfterTextChanged(IEditable? s);
        void BeforeTextChanged(Java.Lang.ICharSequence? s, int start, int count, int after);
        void OnTextChanged(Java.Lang.ICharSequence? s, int start, int before, int count);
    }

    internal sealed class Editable : Java.Lang.Object, IEditable
    {
        private readonly string _text;
        public Editable(string text) => _text = text;
        public override string ToString() => _text;
    }
}

namespace Android.Widget
{
    public class FrameLayout : Android.Views.ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
    }

    public class TextView : Android.Views.View
    {
        private readonly List<ITextWatcher> _watchers = new();
        private string _text = "";

        public TextView(Context context) : base(context) { }

        public ColorStateList? HintTextColors { get; private set; }

        // Setting the text runs the text watchers around the change, as a user's typing does.
        public string? Text
        {
            get => _text;
            set
            {
                var old = _text;
                var text = value ?? "";
                var watchers = _watchers.ToArray();
                foreach (var w in watchers)
                    w.BeforeTextChanged(new Java.Lang.String(old), 0, old.Length, text.Length);
                _text = text;
                OnTextReplaced();
                foreach (var w in watchers)
                    w.OnTextChanged(new Java.Lang.String(text), 0, old.Length, text.Length);
                foreach (var w in watchers)
                    w.AfterTextChanged(new Editable(text));
            }
        }

        private protected virtual void OnTextReplaced() { }

        public void SetHintTextColor(ColorStateList? colors) => HintTextColors = colors;
        public void AddTextChangedListener(ITextWatcher? watcher)
        {
            if (watcher is not null)
                _watchers.Add(watcher);
        }

        public void RemoveTextChangedListener(ITextWatcher? watcher)
        {
            if (watcher is not null)
                _watchers.Remove(watcher);
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }

        public int SelectionStart { get; private set; }
        public int SelectionEnd { get; private set; }

        /// <summary>
        /// Replacing the text puts the cursor at its end, while Android's setText puts it at the
        /// start.
        /// </summary>
        private protected override void OnTextReplaced() => SelectionStart = SelectionEnd = Text!.Length;

        public void SetSelection(int index)
        {
            // Android throws IndexOutOfBoundsException here, which Mono.Android surfaces as a Java
            // exception, not this .NET one.
            if (index < 0 || index > (Text?.Length ?? 0))
                throw new ArgumentOutOfRangeException(nameof(index));
            SelectionStart = SelectionEnd = index;
        }
    }

    public class ProgressBar : Android.Views.View
    {
        public ProgressBar(Context context) : base(context) { }

        public int Max { get; set; } = 100;
        public int Progress { get; set; }
        public Drawable? ProgressDrawable { get; set; }
    }

    public class SeekBar : ProgressBar
    {
        public SeekBar(Context context) : base(context) { }

        public bool SplitTrack { get; set; } = true;
    }
}
