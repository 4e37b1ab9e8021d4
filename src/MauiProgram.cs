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
using ProductDetailsModel = MobApp.Views.ProductDetailsModel;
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
            var containerBuilder = new ServiceCollection();
            builder
                .UseMauiApp<App>()
                .UseMauiCommunityToolkit()
                .UseMauiCommunityToolkitMediaElement()
                .UseSkiaSharp()
                .ConfigureMauiHandlers(handlers =>
                {
#if ANDROID
                    handlers.AddHandler<DicomDragDropView, DicomDragDropViewHandler>();
#endif
                })
                .ConfigureFonts(Fonts =>
                {
                    Fonts.AddFont("MaterialIcons-Regular.ttf", "GoogleMaterialFont");
                    Fonts.AddFont("tabler-icons.ttf", "TablerIcons");
                    Fonts.AddFont("tabler-icons-filled.ttf", "TablerIconsFilled");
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
            containerBuilder.AddSingleton<AuthService>();
            containerBuilder.AddSingleton<CartService>();
            containerBuilder.AddSingleton<ShopService>();
            containerBuilder.AddSingleton<OrderService>();
            containerBuilder.AddSingleton<EpolService>();
            containerBuilder.AddSingleton<ProductService>();
            containerBuilder.AddSingleton<RegisterService>();
            containerBuilder.AddSingleton<BarCodeService>();
            containerBuilder.AddSingleton<StaticDataService>();
            containerBuilder.AddSingleton<ImageLoaderService>();
            

            


            #endregion

            #region Circular Log
            containerBuilder.AddSingleton<CircularLogService>();
            containerBuilder.AddSingleton<HttpService>();
            #endregion

            #region ViewModels

            containerBuilder.AddTransient<CartViewModel>();
            containerBuilder.AddTransient<ApproveViewModel>();
            containerBuilder.AddTransient<SupplierSelectionViewModel>();
            containerBuilder.AddTransient<SplashScreenViewModel>();
            containerBuilder.AddTransient<PlayerViewModel>();
            containerBuilder.AddTransient<DepartmentViewModel>();
            containerBuilder.AddTransient<ProfileViewModel>();
            containerBuilder.AddTransient<ReturnedGoodsViewModel>();
            containerBuilder.AddSingleton<OrdersBaseViewModel>();
            containerBuilder.AddTransient<MyOrdersViewModel>();
            containerBuilder.AddTransient<PendingApprovalsViewModel>();
            containerBuilder.AddTransient<HomePageViewModel>(sp => new HomePageViewModel(shopService: sp.GetRequiredService<ShopService>(),
                connectivityState: sp.GetRequiredService<ConnectivityStateService>(),
                imageLoader: sp.GetRequiredService<ImageLoaderService>(),
                cart: sp.GetRequiredService<CartService>()));
            containerBuilder.AddTransient<ShopsViewModel>(sp => new ShopsViewModel(sp.GetRequiredService<ShopService>(),
                connectivityState: sp.GetRequiredService<ConnectivityStateService>(),
                productService: sp.GetRequiredService<ProductService>()
                ));
            containerBuilder.AddTransient<ProductOptionModalViewModel>();
            containerBuilder.AddTransient<ProductListViewModel>(sp => new ProductListViewModel(productService: sp.GetRequiredService<ProductService>()));
            containerBuilder.AddTransient<LoginViewModel>();
            containerBuilder.AddSingleton<VersionUpdateService>();

            #endregion

            #region Views
            containerBuilder.AddSingleton<App.LoginModal>();
            containerBuilder.AddTransient<ApprovePage>();
            containerBuilder.AddTransient<SupplierSelectionPage>();
            containerBuilder.AddSingleton<SplashScreenPage>();
            containerBuilder.AddSingleton<ConnectionFailurePage>();
            containerBuilder.AddSingleton<ForceUpdatePage>();
            containerBuilder.AddSingleton<BannerContentPage>();
            containerBuilder.AddTransient<ShopsPage>();
            containerBuilder.AddTransient<ProductListPage>();
            containerBuilder.AddTransient<PlayerPage>();
            containerBuilder.AddTransient<ReturnedGoodsPage>();
            containerBuilder.AddSingleton<CartPage>();
            containerBuilder.AddTransient<BarCodePage>();
            #endregion

            #region DI

            var container = containerBuilder.BuildServiceProvider();
            App.ConfigureServices(container);

            #endregion

            var app = builder.Build();

            if (OperatingSystem.IsAndroid())
            {
                FlyoutPage = app.Services.GetRequiredService<MainFlyoutPage>();
            }
            if (OperatingSystem.IsIOS() || OperatingSystem.IsMacOS())
            {
                var mainPage = app.Services.GetRequiredService<MainPage>();
                FlyoutPage?.SetBesideFlyoutPage(mainPage);
                FlyoutPage = app.Services.GetRequiredService<MainFlyoutPage>();
            }
            return app;
        }
        public static BaseFlyoutPage? FlyoutPage { get; private set; }
    }
}
