/*
 * Keeps the caret of a MAUI Entry at the end of its text on Android. When the Entry gets a native
 * handler, the behavior takes the underlying EditText and hooks a nested watcher to it as both its
 * text-change listener and its click listener. Each edit or tap then moves the selection to the
 * end. A focus handler does the same, reading the text from the Entry itself. The fields keep the
 * current EditText and watcher so the listeners can be removed when the handler changes or the
 * behavior detaches.
 */
using Android.Text;
using Android.Views;
using Android.Widget;
using Microsoft.Maui.Controls;
using System;

namespace MobApp.Behaviors
{
    /// <summary>
    /// قفل نشانگر در انتهای متن + پشتیبانی از بقیه ترفندها (لمس، تایپ)
    /// </summary>
    public class CursorLockBehavior : Behavior<Entry>
    {
        /// <summary>
        /// _entry is set only between attach and detach. The other two fields track the native view
        /// and the listener last hooked to it.
        /// </summary>
        private Entry? _entry;
        private EditText? _editText;
        private CursorLockTextWatcher? _watcher;

        protected override void OnAttachedTo(Entry bindable)
        {
            base.OnAttachedTo(bindable);
            _entry = bindable;
            // Listeners are hooked from HandlerChanged, so they are set up whenever a handler
            // arrives, including a later replacement.
            _entry.HandlerChanged += OnHandlerChanged;
            _entry.Focused += OnEntryFocused;
        }

        protected override void OnDetachingFrom(Entry bindable)
        {
            bindable.HandlerChanged -= OnHandlerChanged;
            bindable.Focused -= OnEntryFocused;

            // Both listeners were set on the same EditText, so they are cleared together. If no
            // handler was ever seen, there is nothing to remove.
            if (_editText != null && _watcher != null)
            {
                _editText.RemoveTextChangedListener(_watcher);
                _editText.SetOnClickListener(null);
            }

            _entry = null;
            base.OnDetachingFrom(bindable);
        }

        private void OnHandlerChanged(object? sender, EventArgs e)
        {
            // A null handler returns at once and leaves the fields and any hooked listeners as
            // they are.
            if (_entry?.Handler == null) return;

            if (_entry.Handler is Microsoft.Maui.Handlers.EntryHandler handler)
            {
                // حذف listener قبلی اگر وجود داشت
                if (_editText != null && _watcher != null)
                {
                    _editText.RemoveTextChangedListener(_watcher);
                    _editText.SetOnClickListener(null);
                }

                // The explicit cast throws InvalidCastException if the platform view is not an
                // EditText.
                _editText = (EditText)handler.PlatformView;

                // ایجاد و اضافه کردن listener جدید
                _watcher = new CursorLockTextWatcher(_editText);
                _editText.AddTextChangedListener(_watcher);
                // Registering the watcher as click listener also moves the caret when the user
                // taps a field whose text has not changed.
                _editText.SetOnClickListener(_watcher);
            }
        }

        /// <summary>
        /// The caret move goes through the main thread, where the native EditText has to be
        /// touched.
        /// </summary>
        private void OnEntryFocused(object? sender, FocusEventArgs e)
        {
            // بعد از فوکوس نشانگر رو به انتها ببر
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
            {
                ForceCursorToEnd();
            });
        }

        private void ForceCursorToEnd()
        {
            // The length comes from the Entry's Text rather than from the EditText. Empty or null
            // text skips the call.
            var text = _entry?.Text ?? "";
            if (_editText != null && !string.IsNullOrEmpty(text))
            {
                _editText.SetSelection(text.Length);
            }
        }
        /// <summary>
        /// Serves as both text watcher and click listener for one EditText. It derives from
        /// Java.Lang.Object so Android can hold it as a Java listener.
        /// </summary>
        private class CursorLockTextWatcher : Java.Lang.Object, ITextWatcher, Android.Views.View.IOnClickListener
        {
            private readonly EditText _editText;
            /// <summary>
            /// True only while AfterTextChanged runs, so a nested callback during that time returns
            /// at once.
            /// </summary>
            private bool _isFormatting;

            public CursorLockTextWatcher(EditText editText)
            {
                _editText = editText;
            }

            /// <summary>
            /// Only the after-change callback does work. These two exist to satisfy the interface.
            /// </summary>
            public void BeforeTextChanged(Java.Lang.ICharSequence? s, int start, int count, int after) { }
            public void OnTextChanged(Java.Lang.ICharSequence? s, int start, int before, int count) { }

            public void AfterTextChanged(IEditable? s)
            {
                if (_isFormatting || s == null) return;

                try
                {
                    _isFormatting = true;
                    var text = _editText.Text ?? "";
                    if (!string.IsNullOrEmpty(text))
                    {
                        // Example: typing "d" after "abc" gives "abcd", so the selection goes to
                        // 4, the end.
                        _editText.SetSelection(text.Length);
                    }
                }
                finally
                {
                    _isFormatting = false;
                }
            }

            /// <summary>
            /// A tap on a non-empty field puts the caret at the end, wherever the user touched.
            /// </summary>
            public void OnClick(Android.Views.View? v)
            {
                var text = _editText.Text ?? "";
                if (!string.IsNullOrEmpty(text))
                {
                    _editText.SetSelection(text.Length);
                }
            }
        }
    }
}
