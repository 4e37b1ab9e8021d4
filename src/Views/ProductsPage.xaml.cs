/*
 * Keeps six collection views, a list and a grid for each of the three sort modes, in step with a
 * products view model, and showing only one of them at a time. View-model property changes and the
 * view model's sort-collection reset and mutation events arrive here. Property changes are handled
 * on the main thread, and these events decide when each sort's views get or lose their ItemsSource
 * and when cover images are scheduled. The flags _itemsSourceDetachedForReload,
 * _primaryBindInFlight, _detachedSort and _boundSorts are shared by every handler and hold back
 * binding while the current sort waits for a reload to finish. Most handlers swallow exceptions.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.ApplicationModel;
using MauiApplication = Microsoft.Maui.Controls.Application;
using MobApp.Services;
using MobApp.ViewModels;
using MobApp.Utilities;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Shared.Products;
using ProductsSortMode = MobApp.ViewModels.ProductsViewModel.SortMode;

namespace MobApp.Views;
public partial class ProductsPage : BannerContentPage
{
    /// <summary>
    /// Cover size in DIP handed to the image cache service: grid cells use 160 and list rows use
    /// 96, chosen from IsGridView at each scheduling call.
    /// </summary>
    private const int GridCoverDip = 160;
    private const int ListCoverDip = 96;

    private bool _isKeyboardOpen;
    private bool _ignoreAutoScroll;
    private bool _pendingScrollToTop;
    private bool _itemsSourceDetachedForReload;
    private readonly ConnectivityStateService _connectivityState;
    private CancellationTokenSource? _toggleCts;
    private int _scrollGeneration;
    private int _bindGeneration;
    private bool _primaryBindInFlight;
    private CollectionView? _activeProductsView;
    private bool _themeHooked;
    private ProductsViewModel.SortMode _detachedSort;
    /// <summary>
    /// Sorts whose list and grid views both currently have their collection as ItemsSource.
    /// BindSortNow adds to it, DetachSortItemsSource removes from it, and the constructor-time sync
    /// clears it.
    /// </summary>
    private readonly HashSet<ProductsSortMode> _boundSorts = new();

    public ProductsPage(
        ProductsViewModel viewModel,
        ConnectivityStateService connectivityState,
        ProductsNavigationIntent productsNavigationIntent)
        : base(connectivityState)
    {
        InitializeComponent();
        _connectivityState = connectivityState;
        BindingContext = viewModel;

        viewModel.PropertyChanged += ViewModel_PropertyChanged;
        viewModel.BeforeSortCollectionReset += OnBeforeSortCollectionReset;
        viewModel.AfterSortCollectionMutated += OnAfterSortCollectionMutated;

        // The "ctor" reason unbinds and hides all six views and marks the current sort as
        // detached, so the first bind waits until loading has finished.
        SyncActiveProductsView("ctor");
        HookThemeChanged();
    }

    /// <summary>
    /// Binds a sort after its collection changes if it is not yet bound, and schedules images only
    /// when that sort is the visible one. It does nothing while the current sort awaits its
    /// deferred rebind, so that path alone performs the rebind.
    /// </summary>
    private void OnAfterSortCollectionMutated(ProductsSortMode mode)
    {
        try
        {
            if (BindingContext is not ProductsViewModel vm)
                return;
            if (_primaryBindInFlight || _itemsSourceDetachedForReload)
                return;

            EnsureSortBoundIfReady(vm, mode);
            if (mode == vm.CurrentSort)
                ScheduleImagesForSort(vm, mode);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Unbinds the sort's views before the view model resets its collection, so the views never see
    /// the reset. If it is the current sort, it is also marked for reload.
    /// </summary>
    private void OnBeforeSortCollectionReset(ProductsSortMode mode)
    {
        try
        {
            DetachSortItemsSource(mode);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Takes the product from the recognizer's CommandParameter first, then from binding contexts.
    /// The command runs only if CanExecute returns true, and a null command is skipped.
    /// </summary>
    private void OnProductItemTapped(object? sender, TappedEventArgs e)
    {
        try
        {
            ProductsDto? item = null;

            if (sender is TapGestureRecognizer recognizer
                && recognizer.CommandParameter is ProductsDto fromParameter)
            {
                item = fromParameter;
            }

            item ??= FindProductContext(sender);
            if (item is null || BindingContext is not ProductsViewModel vm)
                return;

            if (vm.ProductTappedCommand?.CanExecute(item) == true)
                vm.ProductTappedCommand.Execute(item);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the sender's own ProductsDto context, or else the first one found walking up the
    /// Parent chain, or null if there is none.
    /// </summary>
    private static ProductsDto? FindProductContext(object? sender)
    {
        if (sender is BindableObject bindable
            && bindable.BindingContext is ProductsDto direct)
        {
            return direct;
        }

        if (sender is Element element)
        {
            for (Element? current = element; current != null; current = current.Parent)
            {
                if (current.BindingContext is ProductsDto ctx)
                    return ctx;
            }
        }

        return null;
    }

    /// <summary>
    /// Subscribes at most once. If no application exists at construction, no subscription is made.
    /// </summary>
    private void HookThemeChanged()
    {
        if (_themeHooked || MauiApplication.Current is null)
            return;

        _themeHooked = true;
        MauiApplication.Current.RequestedThemeChanged += OnRequestedThemeChanged;
    }

    private void OnRequestedThemeChanged(object? sender, AppThemeChangedEventArgs e)
    {
        try
        {
            // The theme is captured before the loop so that each EnsureCardPresentation call picks
            // up the new theme, for every item in vm.Products.
            ProductCardPresentation.CaptureTheme();
            if (BindingContext is not ProductsViewModel vm)
                return;

            foreach (ProductsDto item in vm.Products)
                item.EnsureCardPresentation();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only these seven properties lead to work; any other property name returns at once.
    /// </summary>
    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ProductsViewModel.IsBusy):
            case nameof(ProductsViewModel.IsGridView):
            case nameof(ProductsViewModel.IsRefreshing):
            case nameof(ProductsViewModel.CurrentSort):
            case nameof(ProductsViewModel.IsNewestSelected):
            case nameof(ProductsViewModel.IsPurchasedSelected):
            case nameof(ProductsViewModel.IsDownloadedSelected):
                break;
            default:
                return;
        }

        // The handler touches views and awaits delays, so it is started on the main thread, either
        // directly or by posting to it. It is not awaited.
        if (MainThread.IsMainThread)
            _ = HandleViewModelPropertyChangedAsync(sender, e);
        else
            MainThread.BeginInvokeOnMainThread(() => _ = HandleViewModelPropertyChangedAsync(sender, e));
    }

    private async Task HandleViewModelPropertyChangedAsync(object? sender, PropertyChangedEventArgs e)
    {
        try
        {
            if (sender is not ProductsViewModel vm)
                return;

            switch (e.PropertyName)
            {
                case nameof(ProductsViewModel.CurrentSort):
                case nameof(ProductsViewModel.IsNewestSelected):
                case nameof(ProductsViewModel.IsPurchasedSelected):
                case nameof(ProductsViewModel.IsDownloadedSelected):
                    // On a sort change it shows the new sort's view, binds it if ready, refreshes
                    // the cards, and schedules images. It then schedules them again after a 220 ms
                    // delay to catch covers that were missed while the sort switch settled.
                    SyncActiveProductsView("sort");
                    EnsureSortBoundIfReady(vm, vm.CurrentSort);
                    RefreshCardPresentation(CollectionForSort(vm, vm.CurrentSort));
                    ScheduleImagesForSort(vm, vm.CurrentSort);
                    _ = ScheduleMissingImagesAfterSortSettleAsync(vm, vm.CurrentSort);
                    break;

                case nameof(ProductsViewModel.IsBusy):
                    // While the initial loading state shows and the current sort has never been
                    // bound, its views are kept empty and marked for reload.
                    if (vm.ShowInitialLoading && !_boundSorts.Contains(vm.CurrentSort))
                    {
                        DetachSortItemsSource(vm.CurrentSort);
                        return;
                    }

                    // Busy has ended with the current sort still detached. A refresh in progress
                    // is left to the IsRefreshing case. No products while not flagged empty means
                    // data has not arrived yet. Otherwise the deferred bind takes over and
                    // consumes any pending scroll-to-top.
                    if (!vm.IsBusy && _itemsSourceDetachedForReload
                        && _detachedSort == vm.CurrentSort)
                    {
                        if (vm.IsRefreshing)
                            return;

                        if (vm.Products.Count == 0 && !vm.IsEmpty)
                            return;

                        _primaryBindInFlight = true;
                        _ = BindSortItemsSourceDeferredAsync(vm.CurrentSort, _pendingScrollToTop);
                        _pendingScrollToTop = false;
                        return;
                    }

                    // Normal end of busy: binds the current sort, prebinds other non-empty sorts,
                    // then rechecks images without prewarming.
                    if (!vm.IsBusy)
                    {
                        if (!_primaryBindInFlight && !_itemsSourceDetachedForReload)
                        {
                            EnsureSortBoundIfReady(vm, vm.CurrentSort);
                            TryBindInactiveSorts(vm);
                            if (_boundSorts.Contains(vm.CurrentSort))
                                ScheduleImagesForSort(vm, vm.CurrentSort, schedulePrewarm: false);
                        }

                        if (_pendingScrollToTop)
                        {
                            _pendingScrollToTop = false;
                            _ = DeferredScrollToTopAsync(250);
                        }

                        // _ignoreAutoScroll is cleared one second after busy ends, and only if the
                        // page is still at this await.
                        await Task.Delay(1000);
                        _ignoreAutoScroll = false;
                    }
                    break;

                case nameof(ProductsViewModel.IsRefreshing):
                    if (!vm.IsRefreshing && !vm.IsBusy && _itemsSourceDetachedForReload
                        && _detachedSort == vm.CurrentSort)
                    {
                        // The state is checked again after the 150 ms wait, since a new refresh, a
                        // busy phase or a completed bind may have happened meanwhile.
                        await Task.Delay(150);
                        if (vm.IsRefreshing || vm.IsBusy || !_itemsSourceDetachedForReload)
                            return;

                        _primaryBindInFlight = true;
                        _ = BindSortItemsSourceDeferredAsync(vm.CurrentSort, _pendingScrollToTop);
                        _pendingScrollToTop = false;
                    }
                    break;

                case nameof(ProductsViewModel.IsGridView):
                    // List and grid share one collection, so a layout toggle only swaps the
                    // visible view. Images are rescheduled because the cover size changes from 96
                    // to 160 DIP or back.
                    SyncActiveProductsView("toggle");
                    if (!_itemsSourceDetachedForReload)
                    {
                        EnsureSortBoundIfReady(vm, vm.CurrentSort);
                        ScheduleImagesForSort(vm, vm.CurrentSort);
                    }
                    break;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Yields the six views in a fixed order for resets that must touch every one of them.
    /// </summary>
    private IEnumerable<CollectionView> AllProductViews()
    {
        yield return NewestListView;
        yield return PurchasedListView;
        yield return DownloadedListView;
        yield return NewestGridView;
        yield return PurchasedGridView;
        yield return DownloadedGridView;
    }

    /// <summary>
    /// Any mode other than Purchased or Downloaded maps to the Newest views.
    /// </summary>
    private (CollectionView List, CollectionView Grid) ViewsForSort(ProductsSortMode mode) =>
        mode switch
        {
            ProductsSortMode.Purchased => (PurchasedListView, PurchasedGridView),
            ProductsSortMode.Downloaded => (DownloadedListView, DownloadedGridView),
            _ => (NewestListView, NewestGridView)
        };

    private static ObservableCollection<ProductsDto> CollectionForSort(
        ProductsViewModel vm,
        ProductsSortMode mode) =>
        mode switch
        {
            ProductsSortMode.Purchased => vm.PurchasedProducts,
            ProductsSortMode.Downloaded => vm.DownloadedProducts,
            _ => vm.NewestProducts
        };

    /// <summary>
    /// Shows only the active list or grid view and enables incremental loading
    /// on that view alone. On construction all views are unbound and hidden.
    /// </summary>
    private void SyncActiveProductsView(string reason)
    {
        try
        {
            // Without a view model it falls back to the Newest list view.
            bool grid = BindingContext is ProductsViewModel vm && vm.IsGridView;
            var pair = ViewsForSort(
                BindingContext is ProductsViewModel vm2 ? vm2.CurrentSort : ProductsSortMode.Newest);
            _activeProductsView = grid ? pair.Grid : pair.List;

            foreach (CollectionView cv in AllProductViews())
            {
                // A threshold of -1 turns off incremental loading on every view, and the active
                // one then gets 2. The opacity checks skip sets that would change nothing.
                cv.RemainingItemsThreshold = -1;
                if (!ReferenceEquals(cv, _activeProductsView) && cv.Opacity > 0.01)
                    cv.Opacity = 0;
            }

            _activeProductsView.RemainingItemsThreshold = 2;
            if (_activeProductsView.Opacity < 0.99)
                _activeProductsView.Opacity = 1;

            if (reason == "ctor")
            {
                foreach (CollectionView cv in AllProductViews())
                {
                    cv.ItemsSource = null;
                    cv.Opacity = 0;
                }
                _boundSorts.Clear();
                _itemsSourceDetachedForReload = true;
                _detachedSort = BindingContext is ProductsViewModel vm3
                    ? vm3.CurrentSort
                    : ProductsSortMode.Newest;
            }
        }
        catch
        {
        }
    }

    private static void RefreshCardPresentation(
        IEnumerable<ProductsDto> products)
    {
        foreach (ProductsDto item in products)
            item.EnsureCardPresentation();
    }

    private void DetachSortItemsSource(ProductsSortMode mode)
    {
        try
        {
            var (listView, gridView) = ViewsForSort(mode);
            listView.ItemsSource = null;
            gridView.ItemsSource = null;
            _boundSorts.Remove(mode);

            // Only the current sort is marked for reload. An inactive sort is just unbound and can
            // be rebound later by TryBindInactiveSorts or OnAfterSortCollectionMutated.
            // _bindGeneration is incremented each time the current sort is detached.
            if (BindingContext is ProductsViewModel vm && mode == vm.CurrentSort)
            {
                Interlocked.Increment(ref _bindGeneration);
                _detachedSort = mode;
                _itemsSourceDetachedForReload = true;
            }
        }
        catch (Exception)
        {
            // Even if clearing the views throws, the current sort is still marked detached, so the
            // reload path will rebind it.
            if (BindingContext is ProductsViewModel vm && mode == vm.CurrentSort)
            {
                Interlocked.Increment(ref _bindGeneration);
                _itemsSourceDetachedForReload = true;
                _detachedSort = mode;
            }
        }
    }

    private void EnsureSortBoundIfReady(ProductsViewModel vm, ProductsSortMode mode)
    {
        try
        {
            // An already bound, non-detached sort is only made visible and has its images
            // rechecked.
            if (_boundSorts.Contains(mode) && !_itemsSourceDetachedForReload)
            {
                SyncActiveProductsView("ensure-bound");
                ScheduleImagesForSort(vm, mode, schedulePrewarm: false);
                return;
            }

            if (vm.ShowInitialLoading && mode == vm.CurrentSort)
                return;

            var collection = CollectionForSort(vm, mode);
            // When the current sort's collection is empty, it is bound only if the view model
            // reports IsEmpty, so the empty state shows. For example, with Count 0 and IsEmpty
            // false it returns and waits; with IsEmpty true it binds. An empty inactive sort is
            // never bound.
            if (collection.Count == 0 && !vm.IsEmpty && mode == vm.CurrentSort)
                return;
            if (mode != vm.CurrentSort && collection.Count == 0)
                return;

            BindSortNow(vm, mode, scheduleImages: mode == vm.CurrentSort);
        }
        catch
        {
        }
    }

    private void ScheduleImagesForSort(
        ProductsViewModel vm,
        ProductsSortMode mode,
        bool schedulePrewarm = true)
    {
        try
        {
            // Unbound sorts are skipped, since their views show nothing.
            if (!_boundSorts.Contains(mode))
                return;

            var collection = CollectionForSort(vm, mode);
            if (collection.Count == 0)
                return;

            // If the scroll gate reports scrolling, it is ended and flushed before images are
            // scheduled.
            if (ProductListScrollGate.IsScrolling)
                ProductListScrollGate.EndScrollAndFlush();

            int sizeDip = vm.IsGridView ? GridCoverDip : ListCoverDip;
            var images = App.Services.GetRequiredService<IProductImageCacheService>();
            // ToList hands the service a separate list, so later changes to the observable
            // collection do not affect the call.
            List<ProductsDto> products = collection.ToList();
            images.ScheduleResolvedImages(products, sizeDip);
            if (schedulePrewarm)
                images.WarmImageCache(products, sizeDip);
        }
        catch
        {
        }
    }

    private async Task ScheduleMissingImagesAfterSortSettleAsync(
        ProductsViewModel vm,
        ProductsSortMode mode)
    {
        try
        {
            // After the delay it returns to the main thread. It gives up if the page now has
            // another binding context or the sort has changed again.
            await Task.Delay(220).ConfigureAwait(false);
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (!ReferenceEquals(BindingContext, vm) || vm.CurrentSort != mode)
                    return;
                if (ProductListScrollGate.IsScrolling)
                    ProductListScrollGate.EndScrollAndFlush();
                ScheduleImagesForSort(vm, mode, schedulePrewarm: false);
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Binds every other non-empty sort without scheduling images, so their views already hold data
    /// when the user switches sort. It is skipped while the current sort is still pending.
    /// </summary>
    private void TryBindInactiveSorts(ProductsViewModel vm)
    {
        if (_primaryBindInFlight || _itemsSourceDetachedForReload)
            return;

        ProductsSortMode[] allSorts = new[]
        {
            ProductsSortMode.Newest,
            ProductsSortMode.Purchased,
            ProductsSortMode.Downloaded
        };

        foreach (ProductsSortMode mode in allSorts)
        {
            if (mode == vm.CurrentSort || _boundSorts.Contains(mode))
                continue;
            if (CollectionForSort(vm, mode).Count == 0)
                continue;

            BindSortNow(vm, mode, scheduleImages: false);
        }
    }

    private void BindSortNow(
        ProductsViewModel vm,
        ProductsSortMode mode,
        bool scheduleImages)
    {
        ObservableCollection<ProductsDto> collection = CollectionForSort(vm, mode);
        var (listView, gridView) = ViewsForSort(mode);
        int sizeDip = vm.IsGridView ? GridCoverDip : ListCoverDip;

        foreach (ProductsDto item in collection)
        {
            // Items with custom art, or with no resolved image, have their image and size reset to
            // null and 0. Items that already have a resolved cover keep it.
            if (item.HasCustomImage || item.ResolvedImageSource is null)
            {
                item.ResolvedImageSource = null;
                item.ResolvedImageSourceSizeDip = 0;
            }
        }

        // Both views get the same collection instance, which is why a list/grid toggle needs no
        // rebind.
        listView.ItemsSource = collection;
        gridView.ItemsSource = collection;
        _boundSorts.Add(mode);

        // Binding the current sort ends the detached state, shows its view and refreshes its
        // cards.
        if (mode == vm.CurrentSort)
        {
            _itemsSourceDetachedForReload = false;
            SyncActiveProductsView("bind");
            RefreshCardPresentation(collection);
        }

        if (scheduleImages)
        {
            if (ProductListScrollGate.IsScrolling)
                ProductListScrollGate.EndScrollAndFlush();

            var images = App.Services.GetRequiredService<IProductImageCacheService>();
            // Cover items are only scheduled, while custom-art items are also prewarmed.
            var cover = collection
                .Where(p => !p.HasCustomImage)
                .ToList();
            var art = collection
                .Where(p => p.HasCustomImage)
                .ToList();

            if (cover.Count > 0)
                images.ScheduleResolvedImages(cover, sizeDip);
            if (art.Count > 0)
            {
                images.ScheduleResolvedImages(art, sizeDip);
                images.WarmImageCache(art, sizeDip);
            }
        }
    }
}
