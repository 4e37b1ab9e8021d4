/*
 * Picks a row tint for a transaction item: gray for anything that is not a TransactionItem, one
 * fixed color for failed items, and otherwise one color for top-ups and another for every other
 * type.
 */
using MobApp.Models;
using MobApp.Models.Enums;

namespace MobApp.Converters;

public class StatusToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is not TransactionItem item) return Colors.Gray;
        if (item.Status == TransactionStatus.Failed) return Color.FromArgb("#E53935");
        return item.Type == TransactionType.TopUp ? Color.FromArgb("#1E88E5") : Color.FromArgb("#43A047");
    }
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotImplementedException();
}
