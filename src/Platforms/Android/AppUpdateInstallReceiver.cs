/*
 * Non-exported receiver for install-status broadcasts with one exact action, handing each matching
 * intent to the current AppUpdateInstaller, when one is set.
 */
using Android.App;
using Android.Content;

namespace MobApp.Platforms.Android;

[BroadcastReceiver(Enabled = true, Exported = false)]
[IntentFilter(new[] { "ir.fenrovia.app.APP_UPDATE_INSTALL_STATUS" })]
public sealed class AppUpdateInstallReceiver : BroadcastReceiver
{
    public override void OnReceive(Context? context, Intent? intent)
    {
        if (intent is null)
        {
            return;
        }
        // Ordinal comparison drops null or other actions.
        if (!string.Equals(
                intent.Action,
                "ir.fenrovia.app.APP_UPDATE_INSTALL_STATUS",
                StringComparison.Ordinal))
        {
            return;
        }
        AppUpdateInstaller.Current?.HandleInstallStatusIntent(intent);
    }
}
