/*
 * Turns the system broadcast sent before audio leaves headphones into a static BecomingNoisy
 * event. AudioBecomingNoisyRegistration registers the receiver at run time on the application
 * context. Its two static fields track the single live instance, so Register and Unregister can
 * each be called repeatedly.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Java.Lang;

namespace MobApp.Platforms.Android
{
    // OS broadcasts AUDIO_BECOMING_NOISY when audio output is about to switch to the speaker,
    // e.g. when headphones are unplugged.
    [BroadcastReceiver(Enabled = true, Exported = false)]
    public sealed class AudioBecomingNoisyReceiver : BroadcastReceiver
    {
        /// <summary>
        /// Static, so subscribers need no reference to the registered receiver instance.
        /// </summary>
        public static event System.Action BecomingNoisy;

        public override void OnReceive(Context context, Intent intent)
        {
            if (intent?.Action == "android.media.AUDIO_BECOMING_NOISY")
            {
                BecomingNoisy?.Invoke();
            }
        }
    }

    public static class AudioBecomingNoisyRegistration
    {
        private static AudioBecomingNoisyReceiver _receiver;
        private static bool _isRegistered;

        public static void Register()
        {
            if (_isRegistered) return;
            
            var context = global::Android.App.Application.Context;
            _receiver = new AudioBecomingNoisyReceiver();
            var filter = new IntentFilter("android.media.AUDIO_BECOMING_NOISY");
            // The overload taking flags exists only from API 33, so older versions use the plain
            // one.
            if ((int)Build.VERSION.SdkInt >= 33)
            {
                context.RegisterReceiver(_receiver, filter, ReceiverFlags.NotExported);
            }
            else
            {
                context.RegisterReceiver(_receiver, filter);
            }
            _isRegistered = true;
        }

        public static void Unregister()
        {
            // Unregistering a receiver that is already unregistered throws
            // IllegalArgumentException; it is swallowed so the fields still reset.
            if (!_isRegistered || _receiver == null) return;
            try
            {
                global::Android.App.Application.Context.UnregisterReceiver(_receiver);
            }
            catch (IllegalArgumentException)
            {
                // Already unregistered
            }
            _receiver = null;
            _isRegistered = false;
        }
    }
}
