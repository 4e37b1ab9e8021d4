using System;
using System.Net.Http;
using CommunityToolkit.Maui;
using MobApp.Views.Components;
using SkiaSharp.Extended.UI.Controls;
using SkiaSharp.Views.Maui.Controls.Hosting;
#if ANDROID
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Widget;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.LifecycleEvents;
#endif
using Microsoft.Maui;
using MobApp.Controls;
using MobApp.Services;
using MobApp.Utilities;
using MobApp.ViewModels;
using MobApp.Views;
using Shared;
#if ANDROID
using AndroidX.Activity;
using Activity = Android.App.Activity;
#endif

namespace MobApp
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            var containerBuilder = builder.Services;
            builder
                .UseMauiApp<App>()
                .UseMauiCommunityToolkit()
                .UseMauiCommunityToolkitMediaElement()
                .UseSkiaSharp()
                .ConfigureMauiHandlers(handlers =>
                {
#if ANDROID
                    MobApp.Platforms.Android.SliderHandlerExtensions.Configure();
#endif
                })
                .ConfigureFonts(fonts =>
                {
                    fonts.AddFont("MaterialIcons-Regular.ttf", "GoogleMaterialFont");
                    fonts.AddFont("tabler-icons.ttf", "TablerIcons");
                    fonts.AddFont("tabler-icons-filled.ttf", "TablerIconsFilled");
                });
#if ANDROID
            builder.ConfigureLifecycleEvents(events =>
            {
                events.AddAndroid(android => android.OnBackPressed(_ => MainActivity.TryInvokeHardwareBackHandlers()));
            });
#endif

            #region Services

            containerBuilder.AddSingleton<ApiService>();
            containerBuilder.AddSingleton<IConnectivity>(Connectivity.Current);
            containerBuilder.AddSingleton<ConnectivityStateService>();
            containerBuilder.AddSingleton<ConfigService>();
            containerBuilder.AddSingleton<IUserService, UserService>();
            containerBuilder.AddSingleton<AppUpdateDownloadService>();
            containerBuilder.AddSingleton<PaymentApiService>();
            containerBuilder.AddSingleton<MellatPaymentFlowService>();
            containerBuilder.AddSingleton<SamanPaymentFlowService>();
            containerBuilder.AddSingleton<PaymentRecoveryService>();
            containerBuilder.AddSingleton<ITransactionService, TransactionService>();
            containerBuilder.AddSingleton<IProductImageCacheService, ProductImageCacheService>();
            containerBuilder.AddSingleton<IProductsCatalogService, ProductsCatalogService>();
            containerBuilder.AddSingleton<IPurchasedProductsCacheService, PurchasedProductsCacheService>();
            containerBuilder.AddSingleton<IJsonCacheService, JsonCacheService>();
            containerBuilder.AddSingleton<IFileStorageService, FileStorageService>();
            containerBuilder.AddSingleton<IEncryptionService, AesEncryptionService>();
            containerBuilder.AddSingleton<PlaybackStateService>();
            containerBuilder.AddSingleton<ProductsNavigationIntent>();
            containerBuilder.AddSingleton<ProductsListSessionStore>();
#if ANDROID
            containerBuilder.AddSingleton<IAppUpdateInstaller, MobApp.Platforms.Android.AppUpdateInstaller>();
            containerBuilder.AddSingleton<IAudioFocusService, MobApp.Platforms.Android.AndroidAudioFocusService>();
            containerBuilder.AddSingleton<IMediaNotificationService, MobApp.Platforms.Android.AndroidMediaNotificationService>();
            containerBuilder.AddSingleton<IPlaybackWaveformProbe, MobApp.Platforms.Android.AndroidPlaybackWaveformProbe>();
            containerBuilder.AddSingleton<Shared.Users.IDeviceService, MobApp.Platforms.Android.DeviceService>();
#endif
            

            


            #endregion

            #region ViewModels

            containerBuilder.AddSingleton<MainTabsViewModel>();
            containerBuilder.AddTransient<ProfilePageViewModel>();
            containerBuilder.AddTransient<HomePageViewModel>();
            containerBuilder.AddTransient<ProductsViewModel>();
            containerBuilder.AddTransient<PurchaseHistoryViewModel>();
            containerBuilder.AddTransient<StorageManagementViewModel>();
            containerBuilder.AddSingleton<AppUpdateService>();

            #endregion

            #region Views
            containerBuilder.AddTransient<StartupLoadingPage>();
            containerBuilder.AddTransient<LoginPage>();
            containerBuilder.AddTransient<OtpPage>();
            containerBuilder.AddTransient<RegisterPage>();
            containerBuilder.AddTransient<AppShell>();
            containerBuilder.AddTransient<HomePage>();
            containerBuilder.AddTransient<ProductsPage>();
            containerBuilder.AddTransient<ProfilePage>();
            containerBuilder.AddTransient<BranchesPage>();
            containerBuilder.AddTransient<PurchaseHistoryPage>();
            containerBuilder.AddTransient<StorageManagementPage>();
            #endregion

            return builder.Build();
        }
    }
}
