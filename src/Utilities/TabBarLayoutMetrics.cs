using Microsoft.Maui.Devices;

namespace MobApp.Utilities;

/// <summary>
/// همان اندازه‌های بار پایین و ناوبری بالا وقتی عرض نسبت به مرجع ۳۶۰ دیپ بزرگ‌تر است
/// (مثلاً ۴۰۰ یا ۴۳۰) افزایش می‌یابند؛ تنظیم یک‌جا برای تطابق با عرض صفحه.
/// </summary>
public static class TabBarLayoutMetrics
{
    /// <summary>عرض مرجع طراحی (دیپ).</summary>
    public const double BaselineWidthDip = 360;

    /// <summary>فاصله افقی بار اصلی: ۶/۱٪ عرض؛ در بزرگ‌نمایی فونت کمتر می‌شود.</summary>
    public const double HorizontalMarginFraction = 0.061;
    /// <summary>کف کسر عرض برای فاصله افقی در فونت بزرگ.</summary>
    public const double MinHorizontalMarginFraction = 0.024;

    /// <summary>عرض صفحه به واحد دیپ.</summary>
    public static double ScreenWidthDip
    {
        get
        {
            var d = DeviceDisplay.MainDisplayInfo;
            // A non-positive density counts as 1 to avoid dividing by zero. For example, 1080 px
            // at density 3 gives 360 dip.
            var density = d.Density <= 0 ? 1 : d.Density;
            return d.Width / density;
        }
    }

    /// <summary>ضریب بزرگ‌نمایی فونت اندروید (مثلاً 1.25 وقتی اندازه متن بزرگ‌تر است).</summary>
    public static double FontScale
    {
        get
        {
            try
            {
                // Android-only call. A null anywhere in the chain, or any exception, yields 1.
                var v = Android.App.Application.Context?.Resources?.Configuration?.FontScale;
                return v.GetValueOrDefault(1f);
            }
            catch
            {
                return 1.0;
            }
        }
    }

    /// <summary>ضریب مستقل عرض قاب؛ فونت بزرگ را در این مقدار حساب نمی‌کنیم.</summary>
    public static double WidthScale => Math.Clamp(ScreenWidthDip / BaselineWidthDip, 0.85, 1.25);

    /// <summary>ضریب ترکیبی عرض و بزرگ‌نمایی فونت برای ارتفاع‌ها و فاصله‌های عمودی.</summary>
    public static double Scale => Math.Clamp(WidthScale * FontScale, 0.85, 1.5);

    /// <summary>
    /// ضریب رشد اندازه فونت برچسب‌های بار اصلی؛ فقط ۳۰٪ از بزرگ‌نمایی فونت سیستم را دنبال می‌کند.
    /// </summary>
    public static double LabelTypeScale => Math.Clamp(1.0 + ((FontScale - 1.0) * 0.3), 0.9, 1.15);

    /// <summary>
    /// حاشیهٔ افقی بار: در فونت عادی کسری از عرض صفحه؛ در فونت بزرگ کمتر می‌شود تا کف مشخص‌شده.
    /// </summary>
    public static double HorizontalMargin
    {
        get
        {
            var extra = Math.Max(FontScale, 1.0);
            // At font scale 2 this gives 0.061/2 = 0.0305. At scale 3 it gives 0.0203, which is
            // raised to the 0.024 floor. Scales below 1 never widen the margin.
            var f = Math.Max(HorizontalMarginFraction / extra, MinHorizontalMarginFraction);
            return ScreenWidthDip * f;
        }
    }
    /// <summary>
    /// Scale is WidthScale times FontScale, clamped to 0.85–1.5. For example, at 400 dip and font
    /// 1.25: 1.111 × 1.25 = 1.389, giving 66.7 dip.
    /// </summary>
    public static double BarMinHeight => 48 * Scale;
    public static double BarPadding => 4 * Scale;
    public static double BarPaddingHorizontal => 4 * WidthScale;
    public static double BarCornerRadius => BarMinHeight * 0.5;

    public static double ItemCornerRadius => Math.Max(BarCornerRadius, (BarMinHeight - BarPadding) * 0.5);

    public static double ItemBgHorizontalMargin => 0.5 * WidthScale;
    
    public static double ItemContentHPadding => 3 * WidthScale;
    public static double ItemContentVPadding => 3 * Scale;
    public static double ItemContentSpacing => 1 * Scale;
    /// <summary>
    /// Font 1.3 gives a LabelTypeScale of 1 + 0.3 × 0.3 = 1.09, so at 360 dip the icon is 21.8.
    /// Font 2.0 would give 1.3, which is clamped to 1.15.
    /// </summary>
    public static double IconFontSize => 20 * WidthScale * LabelTypeScale;
    public static double LabelFontSize => 10 * WidthScale * LabelTypeScale;
    public static double ShadowRadius => 14 * WidthScale;
    public static double ShadowOffsetY => 6 * WidthScale;
    public static double FloatingTabBarHeight => 56 * Scale;
}
