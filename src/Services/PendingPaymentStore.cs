/*
 * Keeps a single in-flight payment session as JSON under one preference key, so saving a new one
 * replaces the old. Load drops and clears a session that is older than two hours or fails to
 * parse. LoadForOrder returns the session only when its sale order id matches, ignoring case.
 */
using MobApp.Models;
using System;
using System.Text.Json;

namespace MobApp.Services;

/// <summary>Persists in-flight payment intent across browser/app switches.</summary>
public static class PendingPaymentStore
{
    private const string PreferenceKey = "pending_mellat_payment_session";
    private static readonly TimeSpan MaxAge = TimeSpan.FromHours(2);

    public static void Save(PendingPaymentSession session)
    {
        var json = JsonSerializer.Serialize(session);
        Microsoft.Maui.Storage.Preferences.Set(PreferenceKey, json);
    }

    public static PendingPaymentSession? Load()
    {
        var json = Microsoft.Maui.Storage.Preferences.Get(PreferenceKey, string.Empty);
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            var session = JsonSerializer.Deserialize<PendingPaymentSession>(json);
            if (session is null || string.IsNullOrWhiteSpace(session.SaleOrderId))
            {
                return null;
            }

            // Example: a session started at 09:00 is still returned at 10:59 and cleared at 11:01.
            if (DateTime.UtcNow - session.StartedUtc > MaxAge)
            {
                Clear();
                return null;
            }

            return session;
        }
        catch
        {
            // Unreadable JSON is removed so it is not parsed again on each load.
            Clear();
            return null;
        }
    }

    public static PendingPaymentSession? LoadForOrder(string saleOrderId)
    {
        var session = Load();
        if (session is null)
        {
            return null;
        }

        return string.Equals(session.SaleOrderId, saleOrderId, StringComparison.OrdinalIgnoreCase)
            ? session
            : null;
    }

    public static void Clear()
    {
        Microsoft.Maui.Storage.Preferences.Remove(PreferenceKey);
    }
}
