/*
 * Receives the Play services SMS-retrieved broadcast and forwards its consent intent, when one is
 * present alongside a status, to a static callback the app sets.
 */
using Android.App;
using Android.Content;
using Android.OS;

/// <summary>
/// The permission attribute limits delivery to senders holding that Play services permission.
/// </summary>
[BroadcastReceiver(Enabled = true, Exported = true, Permission = "com.google.android.gms.auth.api.phone.permission.SEND")]
[IntentFilter(new[] { "com.google.android.gms.auth.api.phone.SMS_RETRIEVED" })]
public class SmsResultReceiver : BroadcastReceiver
{
    // Static, so one subscriber is shared process-wide; assigning replaces any earlier one, and
    // while it is null consent intents are dropped.
    public static Action<Intent>? OnSmsLaunchConsent;

    public override void OnReceive(Context? context, Intent? intent)
    {
        if (intent!.Action == "com.google.android.gms.auth.api.phone.SMS_RETRIEVED")
        {
            var extras = intent.Extras;
            if (extras == null)
                return;

            // Only continue when a status is present
            var statusObj = extras.Get("com.google.android.gms.auth.api.phone.EXTRA_STATUS");
            if (statusObj != null)
            {
                // Check for consent intent which means the popup must be shown
                var consentIntent = (Intent?)extras.Get("com.google.android.gms.auth.api.phone.EXTRA_CONSENT_INTENT");
                if (consentIntent != null)
                {
                    OnSmsLaunchConsent?.Invoke(consentIntent);
                }
            }
        }
    }
}
