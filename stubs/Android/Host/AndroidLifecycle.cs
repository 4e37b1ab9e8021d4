// Stand-in for MAUI's Android lifecycle events (Microsoft.Maui.LifecycleEvents, Android part).
using Android.App;

namespace Microsoft.Maui.LifecycleEvents;

public static class AndroidLifecycle
{
    public delegate bool OnBackPressed(Activity activity);
}

public interface IAndroidLifecycleBuilder : ILifecycleBuilder
{
}

public static class AndroidLifecycleExtensions
{
    public static ILifecycleBuilder AddAndroid(this ILifecycleBuilder builder, Action<IAndroidLifecycleBuilder> configureDelegate)
    {
        configureDelegate(new AndroidLifecycleBuilder(builder));
        return builder;
    }

    public static IAndroidLifecycleBuilder OnBackPressed(this IAndroidLifecycleBuilder builder, AndroidLifecycle.OnBackPressed del)
    {
        builder.AddEvent(nameof(AndroidLifecycle.OnBackPressed), del);
        return builder;
    }

    sealed class AndroidLifecycleBuilder(ILifecycleBuilder inner) : IAndroidLifecycleBuilder
    {
        public void AddEvent<TDelegate>(string eventName, TDelegate action) where TDelegate : Delegate
            => inner.AddEvent(eventName, action);
    }
}
