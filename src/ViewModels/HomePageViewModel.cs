/*
 * Drives the home page by loading the newest products and the latest app news from the API in
 * parallel and exposing them as bindable collections and properties. Each section has its own
 * ready and unavailable flags, and its loading indicator shows only while neither flag is set. The
 * view model follows ConnectivityStateService's IsOffline changes: going offline marks sections
 * that never loaded as unavailable, and coming back online clears those flags and reloads. Tapping
 * a purchased product opens a player page, and tapping any other product sends the user to the
 * products page. UnsubscribeConnectivity detaches the handler that the constructor attaches to the
 * shared connectivity service.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using MobApp.Models;
using MobApp.Services;
using MobApp.Utilities;
using MobApp.Views;
using MobApp.Views.Popups;
using Microsoft.Maui.Graphics;
using Shared.Products;
using System.Collections.ObjectModel;

namespace MobApp.ViewModels
{
    public class HomePageViewModel : BindableObject
    {
        private readonly ApiService _apiService;
        private readonly IProductImageCacheService _productImageCache;
        private readonly ConnectivityStateService _connectivityState;
        private readonly ProductsNavigationIntent _productsNavigationIntent;
        private readonly IProductsCatalogService _productsCatalog;
        /// <summary>
        /// Holds the last IsOffline value seen, so the connectivity handler reacts only to real
        /// transitions and not to repeated notifications of the same value.
        /// </summary>
        private bool _wasOffline;

        public ObservableCollection<ProductsDto> RecentProducts { get; } = new();
        public ObservableCollection<AppNewsItem> AppNews { get; } = new();

        /// <summary>
        /// Holds the first item of the products response, while RecentProducts receives up to three
        /// of the items after it.
        /// </summary>
        private ProductsDto? _latestProduct;
        public ProductsDto? LatestProduct
        {
            get => _latestProduct;
            set { _latestProduct = value; OnPropertyChanged(nameof(LatestProduct)); }
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set { _isBusy = value; OnPropertyChanged(nameof(IsBusy)); }
        }

        private bool _isProductsReady;
        public bool IsProductsReady
        {
            get => _isProductsReady;
            // Also raises ShowProductsLoading, because that property is derived from this flag and
            // bindings would not refresh it otherwise.
            set
            {
                _isProductsReady = value;
                OnPropertyChanged(nameof(IsProductsReady));
                OnPropertyChanged(nameof(ShowProductsLoading));
            }
        }

        private bool _isNewsReady;
        public bool IsNewsReady
        {
            get => _isNewsReady;
            set
            {
                _isNewsReady = value;
                OnPropertyChanged(nameof(IsNewsReady));
                OnPropertyChanged(nameof(ShowNewsLoading));
            }
        }

        private bool _isProductsUnavailable;
        public bool IsProductsUnavailable
        {
            get => _isProductsUnavailable;
            set
            {
                _isProductsUnavailable = value;
                OnPropertyChanged(nameof(IsProductsUnavailable));
                OnPropertyChanged(nameof(ShowProductsLoading));
            }
        }

        private bool _isNewsUnavailable;
        public bool IsNewsUnavailable
        {
            get => _isNewsUnavailable;
            set
            {
                _isNewsUnavailable = value;
                OnPropertyChanged(nameof(IsNewsUnavailable));
                OnPropertyChanged(nameof(ShowNewsLoading));
            }
        }

        /// <summary>
        /// Before any load both flags are false, so this is true. Once either Ready or Unavailable
        /// is set, it becomes false.
        /// </summary>
        public bool ShowProductsLoading => !IsProductsReady && !IsProductsUnavailable;
        public bool ShowNewsLoading => !IsNewsReady && !IsNewsUnavailable;

        public Command<ProductsDto> ProductTappedCommand { get; }

        public HomePageViewModel(
            ApiService apiService,
            IUserService userService,
            IProductImageCacheService productImageCache,
            ConnectivityStateService connectivityState,
            ProductsNavigationIntent productsNavigationIntent,
            IProductsCatalogService productsCatalog)
        {
            _apiService = apiService;
            _productImageCache = productImageCache;
            _connectivityState = connectivityState;
            _productsNavigationIntent = productsNavigationIntent;
            _productsCatalog = productsCatalog;
            // The backing fields are set directly, so no change notifications are raised. If the
            // app starts offline, both loading indicators are already hidden.
            _wasOffline = connectivityState.IsOffline;
            if (_wasOffline)
            {
                _isProductsUnavailable = true;
                _isNewsUnavailable = true;
            }

            // This handler stays attached until UnsubscribeConnectivity runs.
            _connectivityState.PropertyChanged += OnConnectivityPropertyChanged;

            ProductTappedCommand = new Command<ProductsDto>(async (p) => await OnProductTappedAsync(p));
        }

        public void UnsubscribeConnectivity()
        {
            _connectivityState.PropertyChanged -= OnConnectivityPropertyChanged;
        }

        private void OnConnectivityPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Other properties of the connectivity service are ignored.
            if (e.PropertyName != nameof(ConnectivityStateService.IsOffline))
                return;

            var isNowOffline = _connectivityState.IsOffline;
            // On an offline-to-online transition, the flags are cleared so the indicators
            // reappear, and a reload is queued on the main thread without being awaited.
            if (_wasOffline && !isNowOffline)
            {
                IsProductsUnavailable = false;
                IsNewsUnavailable = false;
                MainThread.BeginInvokeOnMainThread(() => _ = LoadAsync());
            }
            else if (!_wasOffline && isNowOffline)
            {
                // On an online-to-offline transition, sections that already loaded keep their
                // content, and only sections that never loaded are flagged unavailable.
                if (!IsProductsReady)
                    IsProductsUnavailable = true;
                if (!IsNewsReady)
                    IsNewsUnavailable = true;
            }

            // Recorded after either branch, so the next notification is compared against this
            // value.
            _wasOffline = isNowOffline;
        }

        public async Task LoadAsync()
        {
            // A call made while a load is running returns at once without waiting for it. A reload
            // queued by a reconnection during a load is therefore skipped.
            if (IsBusy)
                return;

            // No request is made while offline, and sections that already loaded keep showing
            // their data.
            if (_connectivityState.IsOffline)
            {
                if (!IsProductsReady)
                    IsProductsUnavailable = true;
                if (!IsNewsReady)
                    IsNewsUnavailable = true;
                return;
            }

            IsBusy = true;
            // Clearing both flags brings back the loading indicators for sections that are not yet
            // ready.
            IsProductsUnavailable = false;
            IsNewsUnavailable = false;
            try
            {
                var token = await JwtAccess.GetAsync();
                // If there is no token or no user id, the method returns with both unavailable
                // flags still false. The finally block resets IsBusy, but sections that were never
                // ready keep showing their loading indicators.
                if (string.IsNullOrEmpty(token))
                    return;
                var userId = JwtHelper.GetUserId(token);

                if (userId == null)
                    return;

                // A page size of 4 supplies one latest product plus up to three recent ones, with
                // an empty search term on the first page.
                var productsUrl = $"api/Products/GetProducts?userId={userId}&searchTerm=&page=1&pageSize=4";

                // Both requests start before anything is awaited, so they run concurrently. The
                // products call uses anonymous auth mode, while the news call uses the default
                // mode.
                var productsTask = _apiService.TryGetAsync<List<ProductsDto>>(productsUrl, authMode: ApiService.ApiAuthMode.Anonymous);
                var newsTask = _apiService.TryGetAsync<List<AppNewsItem>>("api/AppNews/GetLatest");

                // Both sections load concurrently and each sets its own state. Any exception from
                // either one is caught below, and IsBusy is still reset.
                await Task.WhenAll(LoadProductsSectionAsync(productsTask), LoadNewsSectionAsync(newsTask));
            }
            catch
            {
                // A failure marks the sections not loaded yet as unavailable, so their loading
                // indicators stop.
                if (!IsProductsReady)
                    IsProductsUnavailable = true;
                if (!IsNewsReady)
                    IsNewsUnavailable = true;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>جدا از خبر بارگذاری می‌شود تا صفحهٔ اصلی با شروع واضح منتظر نماند.</summary>
        private async Task LoadProductsSectionAsync(Task<ApiGetResult<List<ProductsDto>>> productsTask)
        {
            var r = await productsTask;
            // Outcomes other than Success, NetworkError, Unauthorized and ServerError leave the
            // flags untouched. A section that is not ready then keeps its loading indicator.
            if (r.Outcome == ApiCallOutcome.Success)
            {
                try
                {
                    var products = r.Data;
                    if (products != null && products.Count > 0)
                    {
                        // Display paths are applied before the items are published, and the UI
                        // changes are then marshalled to the main thread.
                        await _productImageCache.ApplyDisplayPathsAsync(products);
                        await MainThread.InvokeOnMainThreadAsync(() =>
                        {
                            LatestProduct = products[0];
                            RecentProducts.Clear();
                            // With 4 products, LatestProduct is products[0] and RecentProducts
                            // holds products[1] to products[3]. With 1 product, RecentProducts
                            // ends up empty.
                            foreach (var p in products.Skip(1).Take(3))
                                RecentProducts.Add(p);
                            IsProductsReady = true;
                        });
                        // The catalog sync is scheduled only after the UI has been updated, keyed
                        // by the newest product's id.
                        _productsCatalog.ScheduleEnsureSynced(products[0].ProductId);
                    }
                    else if (!IsProductsReady)
                        IsProductsUnavailable = true;
                }
                catch
                {
                    if (!IsProductsReady)
                        IsProductsUnavailable = true;
                }
            }
            else if (!IsProductsReady && r.Outcome is ApiCallOutcome.NetworkError or ApiCallOutcome.Unauthorized or ApiCallOutcome.ServerError)
                IsProductsUnavailable = true;
        }

        private async Task LoadNewsSectionAsync(Task<ApiGetResult<List<AppNewsItem>>> newsTask)
        {
            var r = await newsTask;
            if (r.Outcome == ApiCallOutcome.Success)
            {
                try
                {
                    var news = r.Data;
                    if (news != null && news.Count > 0)
                    {
                        // The list is cleared only when a non-empty response arrives, so an empty
                        // or failed response keeps the earlier items on screen.
                        AppNews.Clear();
                        foreach (var item in news)
                        {
                            // Each command captures its own item and opens that item's ArticleUrl
                            // with the system launcher. When the URL is empty, the command does
                            // nothing.
                            item.OpenCommand = new Command(() =>
                            {
                                if (!string.IsNullOrEmpty(item.ArticleUrl))
                                    Launcher.OpenAsync(item.ArticleUrl);
                            });
                            AppNews.Add(item);
                        }
                        IsNewsReady = true;
                    }
                    else if (!IsNewsReady)
                        IsNewsUnavailable = true;
                }
                catch
                {
                    if (!IsNewsReady)
                        IsNewsUnavailable = true;
                }
            }
            else if (!IsNewsReady && r.Outcome is ApiCallOutcome.NetworkError or ApiCallOutcome.Unauthorized or ApiCallOutcome.ServerError)
                IsNewsUnavailable = true;
        }

        private async Task OnProductTappedAsync(ProductsDto product)
        {
            // A null parameter is ignored.
            if (product == null) return;

            if (product.IsPurchased)
            {
                // The services are resolved from the running application's container, and any of
                // them may be null. Without a file storage service, only the IsDownloadedLocally
                // flag decides whether the product counts as downloaded.
                var services = Microsoft.Maui.Controls.Application.Current?.Handler?.MauiContext?.Services;
                var fileStorageService = services?.GetService<IFileStorageService>();
                var notificationService = services?.GetService<IMediaNotificationService>();

                var downloaded = product.IsDownloadedLocally;
                if (!downloaded && fileStorageService != null)
                    downloaded = await fileStorageService.IsDownloadedForCurrentUserAsync(product.ProductId);

                // A downloaded product still opens while offline. Only a product that is not
                // downloaded is blocked when there is no usable connection.
                if (!downloaded && ConnectivityStateService.IsEffectivelyOfflineForUserMessaging())
                {
                    var page = Shell.Current?.CurrentPage ?? Microsoft.Maui.Controls.Application.Current?.MainPage;
                    if (page != null)
                    {
                        var popup = new CustomAlertPopup(
                            "نیاز به اینترنت",
                            "برای پخش یا دانلود این محصول به اینترنت نیاز دارید.",
                            showNo: true,
                            yesText: "باشه",
                            noText: "خیر");
                        // The popup is awaited and the method then returns, so no navigation
                        // happens in this case.
                        await page.ShowPopupAsync(popup);
                    }
                    return;
                }

                Color? dominantColor = null;
                if (!string.IsNullOrEmpty(product.DominantColor))
                    try { dominantColor = Color.FromArgb(product.DominantColor); } catch { dominantColor = null; }

                // Uses the cached local image path if there is one, then the remote image string,
                // and finally an empty string.
                var imageSource = product.ProductImageLocalPath ?? product.ProductImageString ?? "";
                var playerPage = new PlayerPage(
                    fileStorageService,
                    product.ProductId,
                    imageSource,
                    product.ProductName,
                    product.ProductRegisterDateTime,
                    dominantColor,
                    notificationService);
                await Shell.Current.Navigation.PushAsync(playerPage);
                // Called only after the push has completed, so the player learns that its
                // transition has finished.
                playerPage.NotifyNavigationTransitionCompleted();
            }
            else
            {
                // The intent is set before navigating so the products page can read it when it
                // appears. The route is absolute, and it switches to that page from wherever the
                // user is.
                _productsNavigationIntent.RequestNewest();
                await Shell.Current.GoToAsync("//productspage");
            }
        }
    }
}
