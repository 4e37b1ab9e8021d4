/*
 * Remembers in preferences the last handled sale order and when it was handled, so a redirect for
 * the same order arriving again within two minutes is skipped. MarkProcessed records an order and
 * ShouldProcess checks against it.
 */
using System;

namespace MobApp.Services;

/// <summary>Prevents handling the same payment redirect twice.</summary>
public static class PaymentDeepLinkDedup
{
    private const string LastOrderKey = "last_handled_payment_order_id";
    private const string LastTimeKey = "last_handled_payment_order_utc_ticks";

    public static bool ShouldProcess(string saleOrderId)
    {
        if (string.IsNullOrWhiteSpace(saleOrderId))
        {
            return false;
        }

        var last = Microsoft.Maui.Storage.Preferences.Get(LastOrderKey, string.Empty);
        var ticks = Microsoft.Maui.Storage.Preferences.Get(LastTimeKey, 0L);

        // The order comparison ignores case; a different order is always processed.
        if (!string.Equals(last, saleOrderId, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (ticks == 0)
        {
            return true;
        }

        // Example: an order marked at 10:00:00 is refused until 10:02:00 and processed again after
        // that.
        return DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc) > TimeSpan.FromMinutes(2);
    }

    public static void MarkProcessed(string saleOrderId)
    {
        if (string.IsNullOrWhiteSpace(saleOrderId))
        {
            return;
        }

        Microsoft.Maui.Storage.Preferences.Set(LastOrderKey, saleOrderId);
        Microsoft.Maui.Storage.Preferences.Set(LastTimeKey, DateTime.UtcNow.Ticks);
    }
}
