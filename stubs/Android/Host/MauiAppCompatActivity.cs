// Stand-in for MAUI's Android MauiAppCompatActivity: creates the app's Window when Android creates the activity.
using Android.OS;
using DeviceHost;
using Microsoft.Maui.Platform;
using Microsoft.Maui.LifecycleEvents;

namespace Microsoft.Maui;

public class MauiAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity
{
    public static MauiAppCompatActivity? Current { get; private set; }

    internal IWindow? MauiWindow { get; private set; }

    protected internal override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        Current = this;
        var app = MauiApplication.Current;
        var scope = app.Services.CreateScope();
        var context = HostPlatform.Current!.CreateContext(scope.ServiceProvider);
        var window = app.Application.CreateWindow(new ActivationState(context));
        MauiWindow = window;
        window.ToHandler(context);
        if (window is Microsoft.Maui.Controls.Element element)
            HostPlatform.Attach(element, context);
        window.Created();
    }

    protected internal override void OnResume()
    {
        base.OnResume();
        Current = this;
        MauiWindow?.Activated();
        MauiWindow?.Resumed();
    }

    protected internal override void OnPause()
    {
        MauiWindow?.Deactivated();
        base.OnPause();
    }

    protected internal override void OnDestroy()
    {
        MauiWindow?.Destroying();
        if (Current == this) Current = null;
        base.OnDestroy();
    }

    public override void OnBackPressed()
    {
        var handled = false;
        var events = MauiApplication.Current.Services.GetService<ILifecycleEventService>();
        foreach (var del in events?.GetEventDelegates<AndroidLifecycle.OnBackPressed>(nameof(AndroidLifecycle.OnBackPressed)) ?? [])
            handled = del(this) || handled;
        if (handled) return;
        // A shown toolkit popup takes the back key here before the window does, a step MAUI's own
        // activity does not have.
        if (Phone.PopupBackPressed()) return;
        if (MauiWindow?.BackButtonClicked() == true) return;
        base.OnBackPressed();
    }
}
