/*
 * Value converter for XAML bindings that turns a DateTime into a zero-padded Persian calendar date
 * and supports only one-way conversion.
 */
using System.Globalization;

namespace MobApp.Utilities;

/// <summary>Shows a DateTime as a Jalali (Persian calendar) date, yyyy/MM/dd.</summary>
public class GregorianToJalaliConverter : IValueConverter
{
    private static readonly PersianCalendar Calendar = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Non-dates and dates outside the calendar's range give an empty string, since the
        // calendar's getters throw outside that range.
        if (value is not DateTime date || date < Calendar.MinSupportedDateTime || date > Calendar.MaxSupportedDateTime)
            return string.Empty;

        // For Persian year 1403, month 1, day 5 this gives "1403/01/05".
        return $"{Calendar.GetYear(date):0000}/{Calendar.GetMonth(date):00}/{Calendar.GetDayOfMonth(date):00}";
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
