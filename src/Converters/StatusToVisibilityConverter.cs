/*
 * Returns true only for a TransactionItem whose Status is Failed, giving a boolean for a
 * visibility-style binding; any other value gives false, and converting back throws.
 */
using MobApp.Models;
using MobApp.Models.Enums;

namespace MobApp.Converters;

public class StatusToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is not TransactionItem item) return false;
        return item.Status == TransactionStatus.Failed;
    }
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotImplementedException();
}
