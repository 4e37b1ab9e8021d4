// Stand-in for MAUI's Android MauiApplication: builds the MauiApp and its IApplication when Android creates the application.
using Android.Runtime;
using DeviceHost;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui;

public abstract class MauiApplication : Android.App.Application, IPlatformApplication
{
    protected MauiApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership)
    {
        Current = this;
    }

    public static MauiApplication Current { get; private set; } = null!;

    public IServiceProvider Services { get; protected set; } = null!;

    public IApplication Application { get; protected set; } = null!;

    protected abstract MauiApp CreateMauiApp();

    public override void OnCreate()
    {
        // Without a host platform this stub throws, a check MAUI's MauiApplication does not make.
        var platform = HostPlatform.Current ?? throw new InvalidOperationException("The application runs on the device's main thread.");
        var mauiApp = CreateMauiApp();
        Services = mauiApp.Services;
        IPlatformApplication.Current = this;
        var context = platform.CreateContext(Services);
        Application = Services.GetRequiredService<IApplication>();
        Application.ToHandler(context);
        base.OnCreate();
    }
}
