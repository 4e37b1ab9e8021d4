/*
 * Formats a MAUI Entry's numeric text on Android as a thousands-grouped number followed by an
 * optional bindable suffix. Like the caret-lock behavior, it waits for the Entry's EntryHandler,
 * takes the native EditText and hooks one nested watcher as its text and click listener, replacing
 * any earlier one. After each edit the watcher rebuilds the whole text from its digits and places
 * the caret just before the suffix. A tap moves the caret there too. The suffix is read through a
 * delegate at each event, so a changed Suffix applies from the next edit or tap.
 */
using Android.Text;
using Android.Views;
using Android.Widget;
using Microsoft.Maui.Controls;
using System;

namespace MobApp.Behaviors
{
    /// <summary>
    /// جداکننده هزارگان + قفل نشانگر در انتها + سازگاری با RTL
    /// </summary>
    public partial class ThousandsSeparatorBehavior : Behavior<Entry>
    {
        /// <summary>
        /// A bindable property, so the suffix can be bound. The default empty string means nothing
        /// is appended or stripped.
        /// </summary>
        public static readonly BindableProperty SuffixProperty =
            BindableProperty.Create(nameof(Suffix), typeof(string), typeof(ThousandsSeparatorBehavior), string.Empty);

        public string Suffix
        {
            get => (string)GetValue(SuffixProperty);
            set => SetValue(SuffixProperty, value);
        }

        private Entry? _entry;
        private EditText? _editText;
        private ThousandsTextWatcher? _watcher;

        protected override void OnAttachedTo(Entry bindable)
        {
            base.OnAttachedTo(bindable);
            _entry = bindable;
            _entry.HandlerChanged += OnHandlerChanged;
        }

        protected override void OnDetachingFrom(Entry bindable)
        {
            bindable.HandlerChanged -= OnHandlerChanged;

            // پاک کردن listener ها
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
            // Only an EntryHandler is handled. A null handler or another handler type leaves the
            // old listeners and fields untouched.
            if (_entry?.Handler is Microsoft.Maui.Handlers.EntryHandler handler)
            {
                // حذف listener قبلی اگر وجود داشت
                if (_editText != null && _watcher != null)
                {
                    _editText.RemoveTextChangedListener(_watcher);
                    _editText.SetOnClickListener(null);
                }

                _editText = (EditText)handler.PlatformView;

                // ایجاد و اضافه کردن listener جدید
                _watcher = new ThousandsTextWatcher(_editText, () => Suffix);
                // The watcher gets a lambda over Suffix rather than its current value, so later
                // changes to the property reach it.
                _editText.AddTextChangedListener(_watcher);
                _editText.SetOnClickListener(_watcher);
            }
        }

        private partial class ThousandsTextWatcher : Java.Lang.Object, ITextWatcher, Android.Views.View.IOnClickListener
        {
            private readonly EditText _editText;
            private readonly Func<string> _getSuffix;
            /// <summary>
            /// Set while AfterTextChanged rewrites the field. The Text assignment there raises the
            /// callback again, and this flag turns that call into an early return.
            /// </summary>
            private bool _isFormatting;

            public ThousandsTextWatcher(EditText editText, Func<string> getSuffix)
            {
                _editText = editText;
                _getSuffix = getSuffix;
            }

            public void BeforeTextChanged(Java.Lang.ICharSequence? s, int start, int count, int after) { }
            public void OnTextChanged(Java.Lang.ICharSequence? s, int start, int before, int count) { }
            /// <summary>
            /// Rewrites the text as the number grouped by thousands, followed by the suffix, and puts
            /// the caret before the suffix. Persian and Arabic digits are read as digits; any other
            /// character is dropped. The flag stops the rewrite from formatting itself again.
            /// </summary>
            public void AfterTextChanged(IEditable? s)
            {
                if (_isFormatting || s == null) return;

                try
                {
                    _isFormatting = true;
                    // The delegate is null-checked as well, and a missing suffix counts as empty.
                    var suffix = _getSuffix?.Invoke() ?? "";
                    var text = _editText.Text ?? "";
                    // The old suffix is cut off only if the text really ends with it. Example with
                    // suffix " T": "1,2345 T" becomes "1,2345".
                    if (suffix.Length > 0 && text.EndsWith(suffix, StringComparison.Ordinal))
                        text = text[..^suffix.Length];

                    // Continuing the example, "1,2345" keeps only its digits, "12345". Leading
                    // zeros are trimmed, so "007" gives "7" and "000" gives an empty string.
                    var digits = new string(text.Select(NormalizeDigit).Where(char.IsAsciiDigit).ToArray()).TrimStart('0');
                    // Parsing as decimal and printing with N0 under the invariant culture groups
                    // the digits with commas: 12345 becomes "12,345", and the suffix makes "12,345
                    // T". With no digits the field becomes empty, with no suffix.
                    var formatted = digits.Length == 0
                        ? ""
                        : decimal.Parse(digits, System.Globalization.CultureInfo.InvariantCulture).ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + suffix;

                    // Text is assigned only when it differs, so a result that already matches
                    // raises no further text change.
                    if (formatted != _editText.Text)
                        _editText.Text = formatted;
                    // The caret goes before the suffix: "12,345 T" has length 8, minus 2, so
                    // position 6. An empty result puts it at 0.
                    _editText.SetSelection(Math.Max(0, formatted.Length - (formatted.Length == 0 ? 0 : suffix.Length)));
                }
                finally
                {
                    _isFormatting = false;
                }
            }
            public void OnClick(Android.Views.View? v)
            {
                var text = _editText.Text ?? "";
                var suffix = _getSuffix?.Invoke() ?? "";
                // For "12,345 T" this is 8 - 2 = 6. When the text is shorter than the suffix, as
                // in an empty field with a suffix set, the value is negative and the caret stays
                // where it was.
                var baseLength = text.Length - suffix.Length;
                if (baseLength >= 0 && text.Length >= baseLength)
                    _editText.SetSelection(baseLength);
            }
            /// <summary>
            /// Maps Persian and Arabic-Indic digits to ASCII and returns any other character
            /// unchanged. The ASCII-digit filter then drops whatever is not a digit.
            /// </summary>
            private static char NormalizeDigit(char c)
            {
                return c switch
                {
                    // Extended Arabic numerals (FarsiAlefBe)
                    '۰' => '0', '۱' => '1', '۲' => '2', '۳' => '3',
                    '۴' => '4', '۵' => '5', '۶' => '6', '۷' => '7',
                    '۸' => '8', '۹' => '9',

                    // Arabic numerals
                    '٠' => '0', '١' => '1', '٢' => '2', '٣' => '3',
                    '٤' => '4', '٥' => '5', '٦' => '6', '٧' => '7',
                    '٨' => '8', '٩' => '9',

                    _ => c
                };
            }
        }
    }
}
