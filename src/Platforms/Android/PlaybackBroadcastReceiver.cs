/*
 * Turns notification play and pause broadcasts, and MediaSession callbacks through the Raise
 * methods, into the same static events, so one subscriber handles both sources.
 */
using Android.App;
using Android.Content;

namespace MobApp.Platforms.Android;

[BroadcastReceiver(Enabled = true, Exported = false)]
public class PlaybackBroadcastReceiver : BroadcastReceiver
{
    public const string ActionPlay = "ir.fenrovia.app.ACTION_PLAY";
    public const string ActionPause = "ir.fenrovia.app.ACTION_PAUSE";

    public static event Action? PlayRequested;
    public static event Action? PauseRequested;
    public static event Action<long>? SeekRequested;

    internal static void RaisePlay() => PlayRequested?.Invoke();
    internal static void RaisePause() => PauseRequested?.Invoke();
    /// <summary>
    /// Seek has no broadcast action; it arrives only from the session callback.
    /// </summary>
    internal static void RaiseSeek(long posMs) => SeekRequested?.Invoke(posMs);

    public override void OnReceive(Context? context, Intent? intent)
    {
        // Null intents and other actions are ignored.
        switch (intent?.Action)
        {
            case ActionPlay:
                PlayRequested?.Invoke();
                break;
            case ActionPause:
                PauseRequested?.Invoke();
                break;
        }
    }
}
