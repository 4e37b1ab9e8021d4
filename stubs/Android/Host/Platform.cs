// Stand-in for MAUI Essentials' Android members of Platform (CurrentActivity, AppContext).
using Android.App;
using Android.Content;

namespace Microsoft.Maui.ApplicationModel;

public static class PlatformAndroidExtensions
{
    extension(Platform)
    {
        public static Activity? CurrentActivity => DeviceState.TopActivity;

        public static Context AppContext => Android.App.Application.Context;
    }
}
