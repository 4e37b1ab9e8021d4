/*
 * Returns the ANDROID_ID secure setting, read through the application context's content resolver,
 * as the device id.
 */
using Android.App;
using Android.Content;
using Android.Provider;
using Shared.Users;

namespace MobApp.Platforms.Android
{
    public class DeviceService : IDeviceService
    {
        public string GetDeviceId()
        {
            return Settings.Secure.GetString(global::Android.App.Application.Context.ContentResolver, Settings.Secure.AndroidId);
        }
    }
}
