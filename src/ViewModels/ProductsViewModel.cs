/*
 * Drives a three-tab product list (newest catalog, purchased, downloaded), keeping one observable
 * collection per tab. Each tab pages through an in-memory pool built from the catalog service, the
 * purchased-products JSON cache or the downloaded-file index. Each tab's items and paging state
 * are copied into a session store, so tab switches and page returns can rebind without reloading.
 * A load version bumped by refresh, sort changes and search edits lets loads detect staleness
 * before mutating a collection, while an active-load id decides which load may clear the busy
 * flags. Connectivity changes, catalog updates, download changes and recovered purchases arrive as
 * events and are marshalled to the main thread, where they patch flags, invalidate snapshots or
 * reload. Views get BeforeSortCollectionReset before a collection is cleared and
 * AfterSortCollectionMutated after a background refill of the visible tab.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Core;
using MobApp.Services;
using MobApp.Utilities;
using MobApp.Views;
using MobApp.Views.Popups;
using Microsoft.Extensions.DependencyInjection;
using Shared.Products;
using CommunityToolkit.Mvvm.Input;
using MobApp.Models;

namespace MobApp.ViewModels
{
    public partial class ProductsViewModel : BindableObject
    {
        private readonly ApiService _apiService;
        private readonly IUserService _userService;
        private readonly PaymentApiService _paymentApiService;
        private readonly MellatPaymentFlowService _mellatPaymentFlow;
        private readonly SamanPaymentFlowService _samanPaymentFlow;
        private readonly IProductImageCacheService _productImageCache;
        private readonly IFileStorageService _fileStorageService;
        private readonly IJsonCacheService _jsonCacheService;
        private readonly IPurchasedProductsCacheService _purchasedProductsCache;
        private readonly IProductsCatalogService _productsCatalog;
        private readonly ConnectivityStateService _connectivityState;
        /// <summary>
        /// One-shot request flag read on return to the page; when set, the list is forced back to
        /// the Newest tab and fully reloaded.
        /// </summary>
        private readonly ProductsNavigationIntent _productsNavigationIntent;
        /// <summary>
        /// Holds one snapshot per sort key; lookups also pass the current search text, so a
        /// snapshot taken under a different search is not handed back.
        /// </summary>
        private readonly ProductsListSessionStore _sessionStore;
        /// <summary>
        /// One-based number of the next page to load. Local paging recomputes it from the number of
        /// pool items consumed rather than simply incrementing it.
        /// </summary>
        private int _currentPage = 1;
        private const int _pageSize = 10;
        /// <summary>
        /// Multiplier for the first Newest page only: it takes 3 × 10 = 30 items, so the catalog
        /// tab opens with a fuller list than the other tabs.
        /// </summary>
        private const int NewestInitialPages = 3;
        /// <summary>
        /// _hasMoreData starts true so the first LoadProductsAsync call is not rejected by its "no
        /// more data" guard.
        /// </summary>
        private bool _isBusy, _isRefreshing, _hasMoreData = true, _isEmpty;
        private bool _loadFailed;
        /// <summary>
        /// Default empty-state text; ClearLoadFailed restores exactly this value after a failure
        /// message replaced it.
        /// </summary>
        private string _emptyStateMessage = "⚠️ موردی یافت نشد.";
        private string _searchText = "";
        /// <summary>
        /// Debounce token for search typing; each keystroke cancels the previous source so only the
        /// last pending search runs.
        /// </summary>
        private CancellationTokenSource _searchCts;
        /// <summary>
        /// Incremented by refresh, sort changes, forced Newest, catalog soft updates, snapshot
        /// restores and every SearchText change. A load started under an older value treats itself
        /// as stale and stops touching the collections.
        /// </summary>
        private int _loadVersion;
        /// <summary>
        /// Incremented at the start of each load or restore; only the load whose id still matches
        /// in its finally block clears IsBusy, so an older load finishing late cannot hide a newer
        /// load's spinner.
        /// </summary>
        private int _activeLoadId;
        /// <summary>
        /// True while the running load appends to a non-empty list; decides between the pagination
        /// footer and the initial loading indicator.
        /// </summary>
        private bool _isPaginationLoad;
        /// <summary>
        /// Set only for pagination loads; blocks LoadMoreCommand and is what
        /// WaitForInFlightLoadMoreAsync polls.
        /// </summary>
        private bool _isLoadMoreInFlight;
        /// <summary>
        /// Full filtered, sorted item list for the current tab; pages are sliced out of it, and it
        /// is cloned into snapshots so a restored tab can keep paging.
        /// </summary>
        private List<Shared.Products.ProductsDto> _localProductPool = new();
        /// <summary>
        /// Product ids seen the last time the downloaded list was built; compared against fresh ids
        /// to detect download membership changes.
        /// </summary>
        private HashSet<int> _lastDownloadedIdSet;
        /// <summary>
        /// Debounce token for download-change notifications; a burst of events results in one sync
        /// after the last one.
        /// </summary>
        private CancellationTokenSource _downloadsChangedCts;
        /// <summary>
        /// Distinguishes the first appearance, which loads or restores, from later appearances,
        /// which only refresh flags in the background.
        /// </summary>
        private bool _hasInitializedLoad;
        /// <summary>
        /// Set while a reset clears paging state and collections; LoadProductsAsync and
        /// LoadMoreCommand both refuse to run during it.
        /// </summary>
        private bool _isResetting;
        /// <summary>
        /// While set, ShowInitialLoading stays false so a tab can be refilled without flashing the
        /// full-screen loading state.
        /// </summary>
        private bool _silentListSwap;
        /// <summary>
        /// Makes StartPrefetchLocalSorts run once; ResetAllSortCollectionsAsync clears it so
        /// prefetch can run again after a full reset.
        /// </summary>
        private bool _prefetchLocalSortsStarted;
        private int _firstVisibleItemIndex;
        /// <summary>
        /// Scroll position a restored snapshot wants the view to return to; -1 means none, and
        /// ConsumePendingRestoreScrollIndex hands it out once.
        /// </summary>
        private int _pendingRestoreScrollIndex = -1;
        /// <summary>
        /// Previous offline state, so the connectivity handler reacts only to transitions and not
        /// to every IsOffline notification.
        /// </summary>
        private bool _wasOffline;
        private SortMode _currentSort = SortMode.Newest;
        private const string ViewModePreferenceKey = "ProductsViewMode";
        private bool _isGridView;

        /// <summary>
        /// Cover size in device-independent pixels requested from the image cache: 160 for grid
        /// cards, 96 for list rows.
        /// </summary>
        private int CurrentCoverDip => IsGridView ? 160 : 96;
        public ObservableCollection<Shared.Products.ProductsDto> NewestProducts { get; } = new();
        public ObservableCollection<Shared.Products.ProductsDto> PurchasedProducts { get; } = new();
        public ObservableCollection<Shared.Products.ProductsDto> DownloadedProducts { get; } = new();
        /// <summary>
        /// The collection of the selected tab; raising a change for this property after a sort
        /// change rebinds views to another collection.
        /// </summary>
        public ObservableCollection<Shared.Products.ProductsDto> Products => GetProducts(_currentSort);
        public Command LoadMoreCommand { get; }
        public Command RefreshCommand { get; }
        public Command SortNewestCommand { get; }
        public Command SortPurchasedCommand { get; }
        public Command SortDownloadedCommand { get; }
        public Command ToggleViewModeCommand { get; }
        /// <summary>
        /// Single-slot gate that keeps two background prefetch runs of the purchased and downloaded
        /// tabs from interleaving.
        /// </summary>
        private readonly SemaphoreSlim _prefetchGate = new(1, 1);

        /// <summary>
        /// Raised on the main thread with the tab about to be cleared, before any delay and clear,
        /// so views can detach or freeze that collection.
        /// </summary>
        public event Action<SortMode> BeforeSortCollectionReset;
        /// <summary>
        /// Raised after a background prefetch replaced the items of the tab currently on screen.
        /// </summary>
        public event Action<SortMode> AfterSortCollectionMutated;

        /// <summary>
        /// Stores the injected services, builds the commands, restores the saved list/grid choice
        /// and wires the connectivity, purchase-recovery, download and catalog events. No loading
        /// starts here; that waits for HandleAppearingAsync.
        /// </summary>
        public ProductsViewModel(
            ApiService apiService,
            PaymentApiService paymentApiService,
            MellatPaymentFlowService mellatPaymentFlow,
            SamanPaymentFlowService samanPaymentFlow,
            IUserService userService,
            IProductImageCacheService productImageCache,
            IFileStorageService fileStorageService,
            IJsonCacheService jsonCacheService,
            IPurchasedProductsCacheService purchasedProductsCache,
            IProductsCatalogService productsCatalog,
            ConnectivityStateService connectivityState,
            ProductsNavigationIntent productsNavigationIntent,
            ProductsListSessionStore sessionStore)
        {
            _apiService = apiService;
            _paymentApiService = paymentApiService;
            _mellatPaymentFlow = mellatPaymentFlow;
            _samanPaymentFlow = samanPaymentFlow;
            _userService = userService;
            _productImageCache = productImageCache;
            _fileStorageService = fileStorageService;
            _jsonCacheService = jsonCacheService;
            _purchasedProductsCache = purchasedProductsCache;
            _productsCatalog = productsCatalog;
            _connectivityState = connectivityState;
            _productsNavigationIntent = productsNavigationIntent;
            _sessionStore = sessionStore;

            // Load-more runs only when more data exists and nothing else is loading, refreshing,
            // resetting or in a failed state. The execute body swallows exceptions so an async
            // command cannot crash the app.
            LoadMoreCommand = new Command(
                async () => { try { await LoadProductsAsync(); } catch { } },
                () => _hasMoreData && !_isLoadMoreInFlight && !IsBusy && !IsRefreshing && !_isResetting && !LoadFailed);
            RefreshCommand = new Command(async () =>
            { try { await RefreshAsync(); } catch { } });
            SortNewestCommand = new Command(async () => { try { await ChangeSortAsync(SortMode.Newest); } catch { } });
            SortPurchasedCommand = new Command(async () =>
            { try { await ChangeSortAsync(SortMode.Purchased); } catch { } });
            SortDownloadedCommand = new Command(async () =>
            { try { await ChangeSortAsync(SortMode.Downloaded); } catch { } });
            ToggleViewModeCommand = new Command(() => { try { IsGridView = !IsGridView; } catch { } });
            // Any stored value other than "Grid" (compared case-insensitively), including the
            // default "List", starts in list mode.
            _isGridView = string.Equals(
                Preferences.Get(ViewModePreferenceKey, "List"),
                "Grid",
                StringComparison.OrdinalIgnoreCase);

            // Seeded from the current state so the first connectivity notification is judged as a
            // transition from the real starting state.
            _wasOffline = connectivityState.IsOffline;
            _connectivityState.PropertyChanged += (_, e) =>
            {
                // Other connectivity properties are ignored; only IsOffline affects the Newest
                // tab's availability and loading.
                if (e.PropertyName != nameof(ConnectivityStateService.IsOffline))
                    return;

                OnPropertyChanged(nameof(IsOffline));
                OnPropertyChanged(nameof(IsNewestEnabled));

                var isOffline = _connectivityState.IsOffline;
                // Offline → online reloads Newest; online → offline may switch to a local tab.
                // Both run on the main thread and are fire-and-forget because the handler itself
                // is synchronous.
                if (_wasOffline && !isOffline)
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        _ = OnConnectivityRestoredAsync();
                    });
                }
                else if (!_wasOffline && isOffline)
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        _ = OnConnectivityLostAsync();
                    });
                }

                // Updated after the comparisons so each notification compares against the state
                // before it.
                _wasOffline = isOffline;
            };

            // Purchases recovered outside the normal purchase flow arrive as product ids. They are
            // marked purchased in the live lists, the purchased snapshot is discarded, and that
            // tab is rebuilt from the cache with force so it refills even when it already has
            // items.
            MessagingCenter.Subscribe<PaymentRecoveryService, int[]>(
                this,
                "ProductPurchaseRecovered",
                (sender, productIds) => MainThread.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        MarkProductsPurchasedInLiveLists(productIds);
                        InvalidateSortSnapshot(SortMode.Purchased);
                        _ = PrefetchPurchasedSnapshotAsync(force: true);
                    }
                    catch { }
                }));

            // Both handlers stay attached for the life of this view model; no matching
            // unsubscription appears in this class.
            LocalStorageEvents.DownloadsChanged += OnLocalDownloadsChanged;
            _productsCatalog.CatalogUpdated += OnProductsCatalogUpdated;
        }

        /// <summary>
        /// A new catalog invalidates the Newest snapshot. It only triggers a visible reload when
        /// the user is on Newest and no reset or pull-to-refresh is already replacing the list.
        /// </summary>
        private void OnProductsCatalogUpdated()
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    OnPropertyChanged(nameof(IsNewestEnabled));
                    InvalidateSortSnapshot(SortMode.Newest);

                    if (_currentSort == SortMode.Newest && !_isResetting && !IsRefreshing)
                        _ = SoftApplyCatalogUpdateAsync();
                }
                catch { }
            });
        }

        /// <summary>
        /// Applies a background catalog update to the Newest tab without the full-screen loader. It
        /// waits for any running load, re-checks the guards because the state may have changed
        /// during the wait, then resets and reloads under a fresh version and snapshots the result.
        /// </summary>
        private async Task SoftApplyCatalogUpdateAsync()
        {
            try
            {
                await WaitForAnyInFlightLoadAsync().ConfigureAwait(false);
                if (_currentSort != SortMode.Newest || _isResetting || IsRefreshing || IsBusy)
                    return;

                var cache = _productsCatalog.TryGetCached();
                if (cache == null || cache.Items.Count == 0)
                    return;

                // If the first pool item is already the catalog's latest product, the visible list
                // is treated as current and the reload is skipped.
                if (Products.Count > 0 && _localProductPool.Count > 0 &&
                    _localProductPool[0].ProductId == cache.LatestProductId)
                    return;

                // A new version makes any older load still finishing treat itself as stale before
                // this reset clears the list.
                var versionAtStart = Interlocked.Increment(ref _loadVersion);
                await ResetListStateAsync(teardownDelayMs: 120).ConfigureAwait(false);
                await LoadProductsAsync(CancellationToken.None, versionAtStart).ConfigureAwait(false);
                SaveCurrentSortSnapshot();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Debounces download-change notifications by 120 ms. A newer event cancels the pending
        /// delay, and the resulting OperationCanceledException ends the older call quietly.
        /// </summary>
        private async void OnLocalDownloadsChanged()
        {
            _downloadsChangedCts?.Cancel();
            _downloadsChangedCts?.Dispose();
            _downloadsChangedCts = new CancellationTokenSource();
            var token = _downloadsChangedCts.Token;

            try
            {
                await Task.Delay(120, token).ConfigureAwait(false);
                await SyncAllTabsAfterDownloadsChangedAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
        }

        /// <summary>
        /// Syncs download flags, lists and snapshots after a local download is added or removed.
        /// </summary>
        private async Task SyncAllTabsAfterDownloadsChangedAsync(CancellationToken cancellationToken)
        {
            // Reads the current downloaded ids once; all flag patches and snapshots below are
            // derived from this single read.
            var downloadedIds = await _fileStorageService.GetDownloadedProductIdsAsync().ConfigureAwait(false);
            if (cancellationToken.IsCancellationRequested)
                return;

            var idSet = downloadedIds.ToHashSet();
            // Marks the swap as silent so rebuilding the downloaded tab does not show the initial
            // loading state; the finally block clears it and re-evaluates the loader.
            _silentListSwap = true;
            try
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    // forceNotify makes each card raise its change even if the flag looks
                    // unchanged, so bound download badges refresh.
                    ApplyDownloadFlagsToCollection(NewestProducts, idSet, forceNotify: true);
                    ApplyDownloadFlagsToCollection(PurchasedProducts, idSet, forceNotify: true);
                }).ConfigureAwait(false);

                if (cancellationToken.IsCancellationRequested)
                    return;

                // Rebuilds the downloaded tab and its snapshot, and also refreshes
                // _lastDownloadedIdSet as a side effect.
                await PrefetchDownloadedSnapshotAsync().ConfigureAwait(false);

                if (cancellationToken.IsCancellationRequested)
                    return;

                // Stored snapshots get their download flags patched too, so restoring a tab later
                // does not show stale badges.
                _sessionStore.PatchDownloadFlags(downloadedIds);
                CaptureSortSnapshot(SortMode.Newest, NewestProducts);
                CaptureSortSnapshot(SortMode.Purchased, PurchasedProducts);

                // When the downloaded tab is visible, its live paging fields are taken from the
                // new snapshot so load-more continues over the rebuilt pool.
                if (_currentSort == SortMode.Downloaded &&
                    TryGetSortSnapshot(SortMode.Downloaded, out var downloadedSnapshot))
                {
                    ApplyPaginationFieldsFromSnapshot(downloadedSnapshot);
                    IsEmpty = DownloadedProducts.Count == 0;
                    LoadMoreCommand.ChangeCanExecute();
                }
            }
            finally
            {
                _silentListSwap = false;
                OnPropertyChanged(nameof(ShowInitialLoading));
            }
        }

        /// <summary>
        /// Sets each item's download flag from the id set and refreshes its card presentation.
        /// </summary>
        private static void ApplyDownloadFlagsToCollection(
            ObservableCollection<Shared.Products.ProductsDto> collection,
            HashSet<int> downloadedIds,
            bool forceNotify)
        {
            foreach (var p in collection)
            {
                var isDownloaded = downloadedIds.Contains(p.ProductId);
                p.SetDownloadedLocally(isDownloaded, forceNotify);
                p.EnsureCardPresentation();
            }
        }

        /// <summary>
        /// Stores a snapshot of any tab's collection, not just the visible one, reusing the paging
        /// fields of an existing snapshot for that tab. An empty list is never stored.
        /// </summary>
        private void CaptureSortSnapshot(SortMode mode, ObservableCollection<Shared.Products.ProductsDto> list)
        {
            try
            {
                if (list.Count == 0)
                    return;

                var found = TryGetSortSnapshot(mode, out var existing);
                var localPool = found ? existing.LocalPool : null;
                // Without an earlier snapshot, the defaults describe a list whose first page is
                // loaded and that has nothing more to fetch: next page 2, no more data, scroll at
                // the top.
                var nextPage = found ? existing.NextPage : 2;
                var hasMoreData = found && existing.HasMoreData;
                var firstVisible = found ? existing.FirstVisibleItemIndex : 0;
                var downloadedIdSet = found ? existing.DownloadedIdSet : null;

                // For the tab on screen, the live paging fields and pool are authoritative and
                // override the older snapshot's values.
                if (_currentSort == mode)
                {
                    nextPage = _currentPage;
                    hasMoreData = _hasMoreData;
                    firstVisible = _firstVisibleItemIndex;
                    if (_localProductPool.Count > 0)
                        localPool = _localProductPool.Select(CloneProductForSnapshot).ToList();
                    if (_lastDownloadedIdSet != null)
                        downloadedIdSet = new HashSet<int>(_lastDownloadedIdSet);
                }

                // The downloaded snapshot always takes the latest known id set when one exists, so
                // later membership comparisons use current data.
                if (mode == SortMode.Downloaded && _lastDownloadedIdSet != null)
                    downloadedIdSet = new HashSet<int>(_lastDownloadedIdSet);

                _sessionStore.Set(SortKey(mode), new ProductsListSessionStore.SortSnapshot
                {
                    Items = list.Select(CloneProductForSnapshot).ToList(),
                    LocalPool = localPool,
                    NextPage = nextPage,
                    HasMoreData = hasMoreData,
                    SearchText = _searchText ?? string.Empty,
                    DownloadedIdSet = downloadedIdSet,
                    FirstVisibleItemIndex = firstVisible
                });
            }
            catch { }
        }

        /// <summary>
        /// Runs the full download sync without debounce or cancellation, on the captured context.
        /// </summary>
        private async Task RefreshDownloadedListIfMembershipChangedAsync()
        {
            await SyncAllTabsAfterDownloadsChangedAsync(CancellationToken.None).ConfigureAwait(true);
        }

        /// <summary>
        /// First appearance restores the current tab from its snapshot when one exists, otherwise
        /// loads it and saves a snapshot. Later appearances start a background refresh and return
        /// immediately so navigation is not blocked.
        /// </summary>
        public async Task HandleAppearingAsync()
        {
            try
            {
                if (!_hasInitializedLoad)
                {
                    _hasInitializedLoad = true;
                    if (TryGetSortSnapshot(_currentSort, out var snapshot))
                    {
                        var versionAtStart = Interlocked.Increment(ref _loadVersion);
                        await RestoreSortSnapshotAsync(snapshot, versionAtStart).ConfigureAwait(true);
                    }
                    else
                    {
                        await InitializeLoadAsync().ConfigureAwait(true);
                        SaveCurrentSortSnapshot();
                    }

                    // Download flags may have changed while the page was away; forceNotify is off
                    // because the items were just bound.
                    await RefreshDownloadStatusForAllCollectionsAsync(forceNotify: false).ConfigureAwait(true);
                    return;
                }

                _ = RefreshAfterReturningAsync();
            }
            catch
            {
            }
        }

        private async Task RefreshAfterReturningAsync()
        {
            try
            {
                // Short delay before refreshing after returning to the page; the work that follows
                // re-reads storage and may reload the list.
                await Task.Delay(280).ConfigureAwait(false);

                // The intent is consumed here, so a single request causes one forced switch to
                // Newest.
                if (_productsNavigationIntent.ConsumeNewestRequest())
                {
                    await ForceNewestSortAsync();
                }

                await RefreshDownloadStatusForAllCollectionsAsync(forceNotify: false).ConfigureAwait(false);

                try
                {
                    var downloaded = (await _fileStorageService.GetDownloadedProductIdsAsync().ConfigureAwait(false)).ToHashSet();
                    // The full sync runs only when downloaded ids differ from the last known set,
                    // or when no set has been recorded yet.
                    if (_lastDownloadedIdSet == null || !downloaded.SetEquals(_lastDownloadedIdSet))
                    {
                        await SyncAllTabsAfterDownloadsChangedAsync(CancellationToken.None).ConfigureAwait(false);
                    }
                }
                catch { }

                // If the connection dropped while away and the Newest tab is showing, switch to
                // whatever offline content exists.
                if (_connectivityState.IsOffline && _currentSort == SortMode.Newest)
                {
                    await ApplyOfflineFallbackSortAsync();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Recomputes download flags for the visible tab and its pool using the current user id, on
        /// the main thread because card properties are bound.
        /// </summary>
        public async Task RefreshDownloadStatusForVisibleProductsAsync(bool forceNotify = true)
        {
            try
            {
                var userId = await _fileStorageService.GetCurrentUserIdAsync().ConfigureAwait(false);
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    ApplyDownloadStatus(Products, userId, forceNotify);
                    if (_localProductPool.Count > 0)
                        ApplyDownloadStatus(_localProductPool, userId, forceNotify: false);
                });
            }
            catch { }
        }

        /// <summary>
        /// Same as the visible-only variant but covers all three tabs; items in the downloaded tab
        /// are set to downloaded without a storage lookup.
        /// </summary>
        public async Task RefreshDownloadStatusForAllCollectionsAsync(bool forceNotify = true)
        {
            try
            {
                var userId = await _fileStorageService.GetCurrentUserIdAsync().ConfigureAwait(false);
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    ApplyDownloadStatus(NewestProducts, userId, forceNotify);
                    ApplyDownloadStatus(PurchasedProducts, userId, forceNotify);
                    foreach (var p in DownloadedProducts)
                    {
                        p.SetDownloadedLocally(true, forceNotify);
                        p.EnsureCardPresentation();
                    }
                    if (_localProductPool.Count > 0)
                        ApplyDownloadStatus(_localProductPool, userId, forceNotify: false);
                });
            }
            catch { }
        }

        /// <summary>
        /// Sets IsPurchased on matching items in the Newest and Purchased collections and in the
        /// current pool, so cards flip to purchased without a reload.
        /// </summary>
        private void MarkProductsPurchasedInLiveLists(IEnumerable<int> productIds)
        {
            // Reuses the argument when it is already a HashSet, avoiding a copy for repeated
            // Contains calls.
            var ids = productIds as HashSet<int> ?? productIds.ToHashSet();
            foreach (var collection in new[] { NewestProducts, PurchasedProducts })
            {
                foreach (var p in collection)
                {
                    if (ids.Contains(p.ProductId))
                    {
                        p.IsPurchased = true;
                        p.EnsureCardPresentation();
                    }
                }
            }

            if (_localProductPool.Count == 0)
                return;

            foreach (var p in _localProductPool)
            {
                if (ids.Contains(p.ProductId))
                {
                    p.IsPurchased = true;
                    p.EnsureCardPresentation();
                }
            }
        }

        /// <summary>
        /// Offline with no cached catalog means Newest cannot show anything, so the offline
        /// fallback chooses another tab; otherwise the current tab loads normally.
        /// </summary>
        private async Task InitializeLoadAsync()
        {
            try
            {
                if (_connectivityState.IsOffline && !_productsCatalog.HasCachedItems)
                {
                    await ApplyOfflineFallbackSortAsync();
                    return;
                }

                await LoadProductsAsync();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Back online: clears the failure state, and when Newest is on screen, drops its snapshot
        /// and paging state and refreshes from the network.
        /// </summary>
        private async Task OnConnectivityRestoredAsync()
        {
            try
            {
                // ClearLoadFailed changes bound properties, so it runs on the main thread.
                await MainThread.InvokeOnMainThreadAsync(ClearLoadFailed).ConfigureAwait(false);
                OnPropertyChanged(nameof(IsNewestEnabled));

                if (_currentSort != SortMode.Newest)
                    return;

                InvalidateSortSnapshot(SortMode.Newest);
                _currentPage = 1;
                _hasMoreData = true;
                _localProductPool.Clear();
                await RefreshAsync().ConfigureAwait(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Going offline only changes anything when Newest is showing and no cached catalog can
        /// keep it populated.
        /// </summary>
        private async Task OnConnectivityLostAsync()
        {
            try
            {
                OnPropertyChanged(nameof(IsNewestEnabled));

                if (_currentSort != SortMode.Newest)
                    return;

                if (_productsCatalog.HasCachedItems)
                    return;

                await ApplyOfflineFallbackSortAsync().ConfigureAwait(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Picks what to show offline. With a cached catalog, Newest is selected or reloaded from
        /// the cache. Without one, a non-Newest tab just loads, and Newest switches to Downloaded
        /// if any downloads exist, otherwise to Purchased.
        /// </summary>
        private async Task ApplyOfflineFallbackSortAsync()
        {
            if (_productsCatalog.HasCachedItems)
            {
                if (_currentSort != SortMode.Newest)
                {
                    await ChangeSortAsync(SortMode.Newest, skipOfflineGuard: true);
                    return;
                }

                InvalidateSortSnapshot(SortMode.Newest);
                _currentPage = 1;
                _hasMoreData = true;
                _localProductPool.Clear();
                await LoadProductsAsync();
                return;
            }

            // Downloaded and purchased tabs are built from local data, so they can load as they
            // are while offline.
            if (_currentSort != SortMode.Newest)
            {
                await LoadProductsAsync();
                return;
            }

            // Example: offline, no cached catalog and three downloaded files → the Downloaded tab
            // is selected; with no downloaded files the Purchased tab is chosen instead.
            var downloadedIds = await _fileStorageService.GetDownloadedProductIdsAsync();
            if (downloadedIds.Count > 0)
                await ChangeSortAsync(SortMode.Downloaded, skipOfflineGuard: true);
            else
                await ChangeSortAsync(SortMode.Purchased, skipOfflineGuard: true);
        }

        /// <summary>
        /// Debounced search. The version is captured after the SearchText setter bumped it, so any
        /// later keystroke, sort change or refresh makes this run stale. Stored snapshots are
        /// discarded because they were taken under the old search text.
        /// </summary>
        private async void ExecuteSearch()
        {
            _searchCts?.Cancel();
            _searchCts?.Dispose();
            _searchCts = new CancellationTokenSource();
            var token = _searchCts.Token;
            var versionAtDebounce = _loadVersion;

            try
            {
                // Local tabs filter in memory, so they use a shorter 150 ms debounce;
                // server-backed loading would wait 500 ms.
                await Task.Delay(UsesLocalPagination ? 150 : 500, token);

                if (token.IsCancellationRequested || versionAtDebounce != _loadVersion)
                    return;

                await WaitForAnyInFlightLoadAsync();
                // Snapshots are keyed together with search text; clearing them avoids restoring
                // results of the previous query.
                ClearAllSortSnapshots();

                // With a cached catalog on Newest only the visible collection is reset. Otherwise
                // all three tabs are cleared so other tabs are rebuilt for the new query when
                // selected.
                if (_currentSort == SortMode.Newest && _productsCatalog.HasCachedItems)
                {
                    await ResetListStateAsync(teardownDelayMs: 0);
                    await LoadProductsAsync(token, versionAtDebounce);
                }
                else
                {
                    await ResetAllSortCollectionsAsync();
                    await LoadProductsAsync(token, versionAtDebounce);
                }

                // Only a search that finished under its own version and token is saved as the
                // current tab's snapshot.
                if (!IsLoadStale(versionAtDebounce, token))
                    SaveCurrentSortSnapshot();
            }
            catch (Exception ex) when (IsBenignAbort(ex, token))
            {
                // Search superseded or network closed during cancel — not a user-visible error.
            }
            catch { }
        }

        /// <summary>
        /// Treats cancellation, and network or IO errors raised while cancellation is pending, as
        /// normal aborts. An exception whose message chain contains "Socket closed" is also benign
        /// even without cancellation.
        /// </summary>
        private static bool IsBenignAbort(Exception ex, CancellationToken cancellationToken)
        {
            if (ex is OperationCanceledException)
                return true;
            if (cancellationToken.IsCancellationRequested)
                return ex is System.Net.WebException or System.IO.IOException || HasSocketClosedMessage(ex);
            return HasSocketClosedMessage(ex);
        }

        /// <summary>
        /// Walks the whole InnerException chain, so a wrapped socket-closed error is still
        /// recognised.
        /// </summary>
        private static bool HasSocketClosedMessage(Exception ex)
        {
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e.Message.Contains("Socket closed", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Pull-to-refresh. It cancels any pending search, bumps the version, waits for loads in
        /// flight, refreshes the purchased cache or full catalog when online, then resets and
        /// reloads the current tab under the new version. IsRefreshing is cleared on the main
        /// thread in every case.
        /// </summary>
        private async Task RefreshAsync()
        {
            try
            {
                IsRefreshing = true;
                _searchCts?.Cancel();
                var versionAtStart = Interlocked.Increment(ref _loadVersion);

                // Waiting first keeps a pagination load from appending to the list that is about
                // to be cleared.
                await WaitForAnyInFlightLoadAsync().ConfigureAwait(false);
                InvalidateSortSnapshot(_currentSort);

                // The purchased cache is keyed by user id; a logged-in id is preferred, and the
                // stored id is used otherwise. Zero or missing ids skip the cache refresh.
                if (_currentSort == SortMode.Purchased && !_connectivityState.IsOffline)
                {
                    var userIdForCache = _userService.UserId > 0
                        ? (int?)_userService.UserId
                        : await _fileStorageService.GetCurrentUserIdAsync().ConfigureAwait(false);
                    if (userIdForCache.HasValue && userIdForCache.Value > 0)
                    {
                        await _purchasedProductsCache.EnsurePurchasedCacheFreshAsync(userIdForCache.Value).ConfigureAwait(false);
                    }
                }
                else if (_currentSort == SortMode.Newest && !_connectivityState.IsOffline)
                {
                    await _productsCatalog.RefreshFullCatalogAsync().ConfigureAwait(false);
                }

                // The passed version lets LoadProductsAsync run even though IsRefreshing is true;
                // calls without a version are rejected while refreshing.
                await ResetListStateAsync(teardownDelayMs: 120).ConfigureAwait(false);
                await LoadProductsAsync(CancellationToken.None, versionAtStart).ConfigureAwait(false);

                SaveCurrentSortSnapshot();
            }
            catch
            {
            }
            finally
            {
                await MainThread.InvokeOnMainThreadAsync(() => IsRefreshing = false).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Clears paging state and the visible tab's collection. Views get
        /// BeforeSortCollectionReset first and then an optional delay to detach before the Clear.
        /// The finally block drops the resetting flag even if the clear fails.
        /// </summary>
        private async Task ResetListStateAsync(int teardownDelayMs = 120)
        {
            try
            {
                _isResetting = true;
                // Releases the load-more flag so the wait helpers and the command's can-execute
                // check do not stay blocked by a cancelled pagination load.
                SetLoadMoreInFlight(false);

                _currentPage = 1;
                _hasMoreData = true;
                _localProductPool.Clear();
                _lastDownloadedIdSet = null;

                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    ClearLoadFailed();
                    try
                    {
                        // Handler exceptions are swallowed so a failing view cannot stop the
                        // reset.
                        BeforeSortCollectionReset?.Invoke(_currentSort);
                    }
                    catch { }
                }).ConfigureAwait(false);

                // A zero delay (used by search and sort switches) clears immediately; the default
                // 120 ms gives the view time to tear down.
                if (teardownDelayMs > 0)
                    await Task.Delay(teardownDelayMs).ConfigureAwait(false);

                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    Products.Clear();
                }).ConfigureAwait(false);

                // IsEmpty is reset so the empty state does not flash while the next load fills the
                // list.
                IsEmpty = false;
                LoadMoreCommand.ChangeCanExecute();
            }
            finally
            {
                _isResetting = false;
                LoadMoreCommand.ChangeCanExecute();
            }
        }

        /// <summary>
        /// Like ResetListStateAsync but clears all three tabs and re-enables local prefetch; each
        /// tab's view is notified before the shared delay.
        /// </summary>
        private async Task ResetAllSortCollectionsAsync(int teardownDelayMs = 120)
        {
            try
            {
                _isResetting = true;
                SetLoadMoreInFlight(false);

                _currentPage = 1;
                _hasMoreData = true;
                _localProductPool.Clear();
                _lastDownloadedIdSet = null;
                // Re-arms StartPrefetchLocalSorts so the purchased and downloaded tabs can be
                // refilled after this full clear.
                _prefetchLocalSortsStarted = false;

                foreach (var mode in new[] { SortMode.Newest, SortMode.Purchased, SortMode.Downloaded })
                {
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        try
                        {
                            BeforeSortCollectionReset?.Invoke(mode);
                        }
                        catch { }
                    }).ConfigureAwait(false);
                }

                if (teardownDelayMs > 0)
                    await Task.Delay(teardownDelayMs).ConfigureAwait(false);

                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    NewestProducts.Clear();
                    PurchasedProducts.Clear();
                    DownloadedProducts.Clear();
                }).ConfigureAwait(false);

                IsEmpty = false;
                LoadMoreCommand.ChangeCanExecute();
            }
            finally
            {
                _isResetting = false;
                LoadMoreCommand.ChangeCanExecute();
            }
        }

        /// <summary>
        /// Waits for a pagination load, then polls IsBusy every 50 ms for up to 10 000 ms (200
        /// polls). After the limit it returns even if the load is still running.
        /// </summary>
        private async Task WaitForAnyInFlightLoadAsync()
        {
            await WaitForInFlightLoadMoreAsync().ConfigureAwait(false);

            if (!IsBusy)
                return;

            const int maxWaitMs = 10000;
            for (var waitedMs = 0; IsBusy && waitedMs < maxWaitMs; waitedMs += 50)
                await Task.Delay(50).ConfigureAwait(false);
        }

        /// <summary>
        /// Polls the load-more flag every 50 ms for at most 10 seconds; returns at once when no
        /// pagination load is running.
        /// </summary>
        private async Task WaitForInFlightLoadMoreAsync()
        {
            if (!_isLoadMoreInFlight)
                return;

            const int maxWaitMs = 10_000;
            for (var waitedMs = 0; _isLoadMoreInFlight && waitedMs < maxWaitMs; waitedMs += 50)
                await Task.Delay(50);
        }

        /// <summary>
        /// Changes the flag only on a real change and re-evaluates LoadMoreCommand, so bound
        /// controls enable or disable promptly.
        /// </summary>
        private void SetLoadMoreInFlight(bool value)
        {
            if (_isLoadMoreInFlight == value)
                return;

            _isLoadMoreInFlight = value;
            LoadMoreCommand.ChangeCanExecute();
        }

        /// <summary>
        /// Switches to Newest without the offline alert, clears all tabs and snapshots, and
        /// reloads. Online it also starts background prefetch of the purchased and downloaded tabs;
        /// offline it loads from the cached catalog or falls back to a local tab.
        /// </summary>
        private async Task ForceNewestSortAsync()
        {
            try
            {
                if (_currentSort != SortMode.Newest)
                {
                    _currentSort = SortMode.Newest;
                    NotifySortSelectionChanged();
                    OnPropertyChanged(nameof(Products));
                    OnPropertyChanged(nameof(CurrentSort));
                }

                _searchCts?.Cancel();
                var versionAtStart = Interlocked.Increment(ref _loadVersion);
                await WaitForAnyInFlightLoadAsync();
                // All snapshots go, since the collections they describe are about to be cleared.
                ClearAllSortSnapshots();
                await ResetAllSortCollectionsAsync();

                if (_connectivityState.IsOffline)
                {
                    if (_productsCatalog.HasCachedItems)
                    {
                        await LoadProductsAsync(CancellationToken.None, versionAtStart);
                        SaveCurrentSortSnapshot();
                    }
                    else
                        await ApplyOfflineFallbackSortAsync();

                    return;
                }

                await LoadProductsAsync(CancellationToken.None, versionAtStart);
                SaveCurrentSortSnapshot();
                // Prefetch only runs after the primary Newest load so it does not compete with the
                // first visible page.
                StartPrefetchLocalSorts();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tab switch. It saves the current tab, switches, and then either shows the target
        /// collection as it already is, refills it from its snapshot, or loads it fresh under a new
        /// version. skipOfflineGuard lets the offline fallback select Newest without the alert.
        /// </summary>
        private async Task ChangeSortAsync(SortMode mode, bool skipOfflineGuard = false)
        {
            try
            {
                // Newest needs either a connection or a cached catalog; otherwise the user is told
                // and the selection is kept.
                if (!skipOfflineGuard && mode == SortMode.Newest
                    && _connectivityState.IsOffline && !_productsCatalog.HasCachedItems)
                {
                    await ShowAlertAsync("حالت آفلاین", "در حالت آفلاین فقط محصولات دانلودشده قابل مشاهده هستند.");
                    return;
                }

                if (_currentSort == mode)
                    return;

                // Saved before _currentSort changes, so the snapshot is stored under the tab being
                // left.
                SaveCurrentSortSnapshot();

                _currentSort = mode;
                NotifySortSelectionChanged();
                OnPropertyChanged(nameof(Products));
                OnPropertyChanged(nameof(CurrentSort));

                ProductsListSessionStore.SortSnapshot snapshot = null;
                // A snapshot with items restores paging fields. Without one, the target tab's
                // paging state starts over from page 1.
                if (TryGetSortSnapshot(mode, out var found) && found.Items.Count > 0)
                {
                    snapshot = found;
                    ApplyPaginationFieldsFromSnapshot(snapshot);
                }
                else
                {
                    InvalidateSortSnapshot(mode);
                    _currentPage = 1;
                    _hasMoreData = true;
                    _localProductPool.Clear();
                }

                // Paging context means the restored state can continue locally: either a pool to
                // slice further pages from or nothing more to fetch.
                var hasPagingContext = snapshot != null
                    && (_localProductPool.Count > 0 || !_hasMoreData);

                // Example: returning to Purchased with its 10 items still bound and a restored
                // pool of 14 → no reload; the next load-more continues from page 2 of the pool.
                if (Products.Count > 0 && hasPagingContext)
                {
                    IsEmpty = false;
                    ClearLoadFailed();
                    LoadMoreCommand.ChangeCanExecute();
                    return;
                }

                // Items are bound but there is no way to continue paging, so the collection is
                // cleared and the tab loads again.
                if (Products.Count > 0 && !hasPagingContext)
                    await ResetListStateAsync(teardownDelayMs: 0).ConfigureAwait(false);

                // An empty collection with a usable snapshot is filled straight from the snapshot
                // without hitting the loaders.
                if (snapshot?.Items is { Count: > 0 } && Products.Count == 0
                    && (_localProductPool.Count > 0 || !snapshot.HasMoreData))
                {
                    _silentListSwap = true;
                    try
                    {
                        await FillCollectionFromSnapshotAsync(Products, snapshot).ConfigureAwait(false);
                        IsEmpty = Products.Count == 0;
                        ClearLoadFailed();
                        LoadMoreCommand.ChangeCanExecute();
                        return;
                    }
                    finally
                    {
                        _silentListSwap = false;
                        OnPropertyChanged(nameof(ShowInitialLoading));
                    }
                }

                _searchCts?.Cancel();
                var versionAtStart = Interlocked.Increment(ref _loadVersion);
                await WaitForAnyInFlightLoadAsync();

                // Local tabs, and Newest with a cached catalog, refill without the full-screen
                // loader.
                var silentSwap = mode is SortMode.Purchased or SortMode.Downloaded
                    || (mode == SortMode.Newest && _productsCatalog.HasCachedItems);
                _silentListSwap = silentSwap;
                try
                {
                    await LoadProductsAsync(CancellationToken.None, versionAtStart);

                    // Failed or superseded loads are not saved, so the next switch to this tab
                    // loads again instead of restoring a bad state.
                    if (!IsLoadStale(versionAtStart, CancellationToken.None) && !LoadFailed)
                        SaveCurrentSortSnapshot();
                }
                finally
                {
                    if (_silentListSwap)
                    {
                        _silentListSwap = false;
                        OnPropertyChanged(nameof(ShowInitialLoading));
                    }
                }
            }
            catch
            {
                _silentListSwap = false;
            }
        }

        /// <summary>
        /// Any value other than Purchased or Downloaded maps to the Newest collection.
        /// </summary>
        private ObservableCollection<Shared.Products.ProductsDto> GetProducts(SortMode mode) => mode switch
        {
            SortMode.Purchased => PurchasedProducts,
            SortMode.Downloaded => DownloadedProducts,
            _ => NewestProducts
        };

        /// <summary>
        /// Session store keys; the same strings are used directly by the prefetch methods.
        /// </summary>
        private static string SortKey(SortMode mode) => mode switch
        {
            SortMode.Purchased => "purchased",
            SortMode.Downloaded => "downloaded",
            _ => "newest"
        };

        /// <summary>
        /// The search text is passed with the key, so a snapshot is returned only under the
        /// matching search text.
        /// </summary>
        private bool TryGetSortSnapshot(SortMode mode, out ProductsListSessionStore.SortSnapshot snapshot)
        {
            return _sessionStore.TryGet(SortKey(mode), _searchText, out snapshot);
        }

        /// <summary>
        /// Copies the paging state from a snapshot into the live fields, cloning the pool and id
        /// set so the snapshot stays unchanged by later loads.
        /// </summary>
        private void ApplyPaginationFieldsFromSnapshot(ProductsListSessionStore.SortSnapshot snapshot)
        {
            // A snapshot without a pool yields an empty list, which the local loader later
            // rebuilds from its source on page 1.
            _localProductPool = snapshot.LocalPool?.Select(CloneProductForSnapshot).ToList() ?? new List<Shared.Products.ProductsDto>();
            _currentPage = snapshot.NextPage;
            _hasMoreData = snapshot.HasMoreData;
            _lastDownloadedIdSet = snapshot.DownloadedIdSet != null
                ? new HashSet<int>(snapshot.DownloadedIdSet)
                : null;
            _firstVisibleItemIndex = snapshot.FirstVisibleItemIndex;
        }

        /// <summary>
        /// Saves the visible tab's items, pool, paging fields, search text, downloaded ids and
        /// scroll position as clones.
        /// </summary>
        private void SaveCurrentSortSnapshot()
        {
            try
            {
                // A tab with no items, more data pending and nothing paged yet has nothing worth
                // restoring, so no snapshot is written.
                if (Products.Count == 0 && _hasMoreData && _currentPage <= 1)
                    return;

                var items = Products.Select(CloneProductForSnapshot).ToList();
                _sessionStore.Set(SortKey(_currentSort), new ProductsListSessionStore.SortSnapshot
                {
                    Items = items,
                    LocalPool = _localProductPool.Count > 0 ? _localProductPool.Select(CloneProductForSnapshot).ToList() : null,
                    NextPage = _currentPage,
                    HasMoreData = _hasMoreData,
                    SearchText = _searchText ?? string.Empty,
                    DownloadedIdSet = _lastDownloadedIdSet != null
                        ? new HashSet<int>(_lastDownloadedIdSet)
                        : null,
                    FirstVisibleItemIndex = _firstVisibleItemIndex
                });
            }
            catch { }
        }

        private void InvalidateSortSnapshot(SortMode mode)
        {
            _sessionStore.Invalidate(SortKey(mode));
        }

        private void ClearAllSortSnapshots()
        {
            _sessionStore.Clear();
        }

        /// <summary>
        /// Returns the pending scroll index once and resets it to -1, so a restore scrolls a single
        /// time.
        /// </summary>
        public int ConsumePendingRestoreScrollIndex()
        {
            var index = _pendingRestoreScrollIndex;
            _pendingRestoreScrollIndex = -1;
            return index;
        }

        /// <summary>
        /// Negative indexes are ignored; valid ones are kept live and written into the current
        /// tab's stored snapshot.
        /// </summary>
        public void ReportFirstVisibleItemIndex(int index)
        {
            if (index < 0)
                return;

            _firstVisibleItemIndex = index;
            _sessionStore.UpdateFirstVisible(SortKey(_currentSort), index);
        }

        /// <summary>
        /// Rebinds a collection from a snapshot. Paging state and cloned items are restored,
        /// download flags recomputed and image sources cleared. Views are notified, and after a 40
        /// ms pause the collection is cleared and refilled on the main thread.
        /// </summary>
        private async Task FillCollectionFromSnapshotAsync(
            ObservableCollection<Shared.Products.ProductsDto> target,
            ProductsListSessionStore.SortSnapshot snapshot)
        {
            ApplyPaginationFieldsFromSnapshot(snapshot);
            var items = snapshot.Items.Select(CloneProductForSnapshot).ToList();
            // Items in the downloaded tab are downloaded by definition, so storage is only queried
            // for the other tabs.
            if (_currentSort != SortMode.Downloaded)
                await ApplyDownloadStatusAsync(items).ConfigureAwait(false);
            else
                foreach (var p in items)
                    p.IsDownloadedLocally = true;
            if (_localProductPool.Count > 0 && _currentSort != SortMode.Downloaded)
                await ApplyDownloadStatusAsync(_localProductPool).ConfigureAwait(false);

            // Cleared image sources make the cards resolve their covers again at the current view
            // mode size.
            foreach (var p in items)
            {
                p.ResolvedImageSource = null;
                p.ResolvedImageSourceSizeDip = 0;
                p.EnsureCardPresentation();
            }

            // The tab is derived from the target collection, so the reset event names the right
            // tab even when the caller passes Products.
            var mode = target == PurchasedProducts
                ? SortMode.Purchased
                : target == DownloadedProducts
                    ? SortMode.Downloaded
                    : SortMode.Newest;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                try
                {
                    BeforeSortCollectionReset?.Invoke(mode);
                }
                catch { }
            }).ConfigureAwait(false);

            // Gives the view 40 ms to react to the reset event before the collection is cleared.
            await Task.Delay(40).ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                target.Clear();
                foreach (var p in items)
                    target.Add(p);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// One-shot starter for the background prefetch of the purchased and downloaded tabs; the
        /// returned task is not awaited.
        /// </summary>
        private void StartPrefetchLocalSorts()
        {
            if (_prefetchLocalSortsStarted)
                return;

            _prefetchLocalSortsStarted = true;
            _ = PrefetchLocalSortSnapshotsAsync();
        }

        /// <summary>
        /// Lets the view start local-tab prefetch once its first list is bound; repeated calls have
        /// no effect until a full reset.
        /// </summary>
        public void SchedulePrefetchLocalSortsAfterPrimaryBind()
        {
            StartPrefetchLocalSorts();
        }

        /// <summary>
        /// Runs both prefetches one after the other under the gate; exceptions from either are
        /// swallowed.
        /// </summary>
        private async Task PrefetchLocalSortSnapshotsAsync()
        {
            try
            {
                await _prefetchGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    await PrefetchPurchasedSnapshotAsync().ConfigureAwait(false);
                    await PrefetchDownloadedSnapshotAsync().ConfigureAwait(false);
                }
                finally
                {
                    _prefetchGate.Release();
                }
            }
            catch { }
        }

        /// <summary>
        /// Fills the purchased tab's first 10 items from the cache and stores its snapshot. Nothing
        /// is done while a search is active, because the snapshot is stored with empty search text.
        /// </summary>
        private async Task PrefetchPurchasedSnapshotAsync(bool force = false)
        {
            if (!string.IsNullOrEmpty(_searchText))
                return;

            // Without force, a populated tab that already has a stored snapshot is left alone.
            if (!force && PurchasedProducts.Count > 0 &&
                _sessionStore.TryGet("purchased", string.Empty, out _))
                return;

            var pool = await BuildPurchasedFromCacheAsync(CancellationToken.None).ConfigureAwait(false);
            // Example: a cache of 14 purchases → 10 items bound, the snapshot says next page 2 and
            // more data (14 > 10); an empty cache gives next page 1 and no more data.
            var page = pool.Take(_pageSize).Select(CloneProductForSnapshot).ToList();
            foreach (var p in page)
                p.EnsureCardPresentation();

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                try
                {
                    BeforeSortCollectionReset?.Invoke(SortMode.Purchased);
                }
                catch { }
            }).ConfigureAwait(false);

            await Task.Delay(40).ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                PurchasedProducts.Clear();
                foreach (var p in page)
                    PurchasedProducts.Add(p);
            }).ConfigureAwait(false);

            _sessionStore.Set("purchased", new ProductsListSessionStore.SortSnapshot
            {
                Items = page,
                LocalPool = pool.Select(CloneProductForSnapshot).ToList(),
                NextPage = page.Count > 0 ? 2 : 1,
                HasMoreData = pool.Count > page.Count,
                SearchText = string.Empty,
                FirstVisibleItemIndex = 0
            });

            // Only the tab on screen needs the after-mutation event, so the view can restore
            // scroll or layout after the refill.
            if (_currentSort == SortMode.Purchased)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    try
                    {
                        AfterSortCollectionMutated?.Invoke(SortMode.Purchased);
                    }
                    catch { }
                }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Rebuilds the downloaded tab's pool and first 10 items. When that tab is visible and its
        /// membership has not changed, only the snapshot is refreshed so the visible list is not
        /// rebound.
        /// </summary>
        private async Task PrefetchDownloadedSnapshotAsync()
        {
            if (!string.IsNullOrEmpty(_searchText))
                return;

            // Captured before the build, because building the list replaces _lastDownloadedIdSet
            // with the new ids.
            var previousIds = _lastDownloadedIdSet;
            var pool = await BuildDownloadedProductListAsync(CancellationToken.None).ConfigureAwait(false);
            var page = pool.Take(_pageSize).Select(CloneProductForSnapshot).ToList();
            foreach (var p in page)
            {
                p.IsDownloadedLocally = true;
                p.EnsureCardPresentation();
            }

            // Same ids as before with the tab populated on screen → skip clearing it, which would
            // reset scroll position for no visible change.
            if (_currentSort == SortMode.Downloaded && DownloadedProducts.Count > 0
                && previousIds != null && _lastDownloadedIdSet != null
                && previousIds.SetEquals(_lastDownloadedIdSet))
            {
                _sessionStore.Set("downloaded", new ProductsListSessionStore.SortSnapshot
                {
                    Items = page,
                    LocalPool = pool.Select(CloneProductForSnapshot).ToList(),
                    NextPage = page.Count > 0 ? 2 : 1,
                    HasMoreData = pool.Count > page.Count,
                    SearchText = string.Empty,
                    DownloadedIdSet = pool.Select(p => p.ProductId).ToHashSet(),
                    FirstVisibleItemIndex = 0
                });
                return;
            }

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                try
                {
                    BeforeSortCollectionReset?.Invoke(SortMode.Downloaded);
                }
                catch { }
            }).ConfigureAwait(false);

            await Task.Delay(40).ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                DownloadedProducts.Clear();
                foreach (var p in page)
                    DownloadedProducts.Add(p);
            }).ConfigureAwait(false);

            _sessionStore.Set("downloaded", new ProductsListSessionStore.SortSnapshot
            {
                Items = page,
                LocalPool = pool.Select(CloneProductForSnapshot).ToList(),
                NextPage = page.Count > 0 ? 2 : 1,
                HasMoreData = pool.Count > page.Count,
                SearchText = string.Empty,
                DownloadedIdSet = pool.Select(p => p.ProductId).ToHashSet(),
                FirstVisibleItemIndex = 0
            });

            if (_currentSort == SortMode.Downloaded)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    try
                    {
                        AfterSortCollectionMutated?.Invoke(SortMode.Downloaded);
                    }
                    catch { }
                }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Restores a tab from its snapshot as a full load: it takes a load id, shows busy without
        /// the initial loader, fills the collection, and lets only the latest load clear busy and
        /// set IsEmpty. The scroll index is recorded before any early return.
        /// </summary>
        private async Task RestoreSortSnapshotAsync(ProductsListSessionStore.SortSnapshot snapshot, int versionAtStart)
        {
            _silentListSwap = true;
            _pendingRestoreScrollIndex = snapshot.FirstVisibleItemIndex;
            try
            {
                if (IsLoadStale(versionAtStart, CancellationToken.None))
                    return;

                // Counts as a load for the active-id check, so a later load takes over the busy
                // flag.
                var loadId = Interlocked.Increment(ref _activeLoadId);
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    _isPaginationLoad = false;
                    IsBusy = true;
                    IsEmpty = false;
                    OnPropertyChanged(nameof(ShowInitialLoading));
                    OnPropertyChanged(nameof(ShowPaginationFooter));
                }).ConfigureAwait(false);

                try
                {
                    await FillCollectionFromSnapshotAsync(Products, snapshot).ConfigureAwait(false);
                }
                finally
                {
                    // A newer load started during the restore owns IsBusy, so this restore leaves
                    // it alone.
                    if (loadId == _activeLoadId)
                    {
                        await MainThread.InvokeOnMainThreadAsync(() =>
                        {
                            _isPaginationLoad = false;
                            IsBusy = false;
                            if (!IsLoadStale(versionAtStart, CancellationToken.None))
                                IsEmpty = Products.Count == 0;
                            LoadMoreCommand.ChangeCanExecute();
                        }).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                _silentListSwap = false;
                OnPropertyChanged(nameof(ShowInitialLoading));
            }
        }

        /// <summary>
        /// Snapshot copies have no resolved image source, so stored snapshots hold no image objects
        /// and restored cards resolve their images again.
        /// </summary>
        private static Shared.Products.ProductsDto CloneProductForSnapshot(Shared.Products.ProductsDto source)
        {
            var clone = CloneProduct(source);
            clone.ResolvedImageSource = null;
            clone.ResolvedImageSourceSizeDip = 0;
            return clone;
        }

        /// <summary>
        /// Raises every selection-dependent property, including loader visibility, since both
        /// depend on the current tab.
        /// </summary>
        private void NotifySortSelectionChanged()
        {
            OnPropertyChanged(nameof(IsNewestSelected));
            OnPropertyChanged(nameof(IsPurchasedSelected));
            OnPropertyChanged(nameof(IsDownloadedSelected));
            OnPropertyChanged(nameof(ShowInitialLoading));
            OnPropertyChanged(nameof(ShowPaginationFooter));
            NotifySortHostVisibility();
        }

        /// <summary>
        /// Raises the six list/grid visibility flags; called after both tab and view mode changes.
        /// </summary>
        private void NotifySortHostVisibility()
        {
            OnPropertyChanged(nameof(IsNewestListVisible));
            OnPropertyChanged(nameof(IsPurchasedListVisible));
            OnPropertyChanged(nameof(IsDownloadedListVisible));
            OnPropertyChanged(nameof(IsNewestGridVisible));
            OnPropertyChanged(nameof(IsPurchasedGridVisible));
            OnPropertyChanged(nameof(IsDownloadedGridVisible));
        }

        /// <summary>
        /// Decides whether the current tab pages an in-memory pool or calls the product API;
        /// debounce length also depends on it.
        /// </summary>
        private bool UsesLocalPagination =>
            _currentSort == SortMode.Downloaded ||
            _currentSort == SortMode.Purchased ||
            _currentSort == SortMode.Newest;

        /// <summary>
        /// A load is stale once anything has bumped the version since it started, or its token is
        /// cancelled.
        /// </summary>
        private bool IsLoadStale(int versionAtStart, CancellationToken cancellationToken) =>
            versionAtStart != _loadVersion || cancellationToken.IsCancellationRequested;

        /// <summary>
        /// Single entry point for page loads. It rejects stale, exhausted, resetting and duplicate
        /// calls, sets the busy and pagination flags on the main thread, runs the local or API
        /// loader, and in finally releases the flags and snapshots a fresh successful result.
        /// </summary>
        private async Task LoadProductsAsync(CancellationToken cancellationToken = default, int? expectedVersion = null)
        {
            // Without an explicit version the current one is used, so user load-more calls become
            // stale on the next version bump.
            var versionAtStart = expectedVersion ?? _loadVersion;
            if (IsLoadStale(versionAtStart, cancellationToken))
                return;

            if (!_hasMoreData)
                return;

            if (_isResetting)
                return;

            // Calls without an explicit version (load-more) are dropped during refresh or while
            // busy; callers that passed a version own the sequence and may proceed.
            if (IsRefreshing && expectedVersion == null)
                return;

            if (expectedVersion == null && IsBusy)
                return;

            // An already populated list means this load appends a page instead of filling an empty
            // list.
            var isPaginationLoad = Products.Count > 0;
            var loadId = Interlocked.Increment(ref _activeLoadId);
            var tookLoadMoreGate = false;

            // The first Newest page from a cached catalog appears without a full-screen loader
            // unless the user pulled to refresh.
            var silentNewest = _currentSort == SortMode.Newest
                && _productsCatalog.HasCachedItems
                && !IsRefreshing
                && !isPaginationLoad;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (silentNewest)
                    _silentListSwap = true;

                _isPaginationLoad = isPaginationLoad;
                OnPropertyChanged(nameof(ShowPaginationFooter));
                OnPropertyChanged(nameof(ShowInitialLoading));
                if (isPaginationLoad)
                {
                    SetLoadMoreInFlight(true);
                    tookLoadMoreGate = true;
                }
                IsBusy = true;
                IsEmpty = false;
                if (!isPaginationLoad)
                    ClearLoadFailed();
            }).ConfigureAwait(false);

            try
            {
                try
                {
                    if (UsesLocalPagination)
                        await LoadLocalPaginatedAsync(versionAtStart, cancellationToken);
                    else
                        await LoadFromApiAsync(versionAtStart, cancellationToken);
                }
                catch (Exception ex) when (IsBenignAbort(ex, cancellationToken))
                {
                }
                catch { }
            }
            finally
            {
                // The load-more flag is released even when a newer load took over, since only this
                // load set it.
                if (tookLoadMoreGate)
                {
                    await MainThread.InvokeOnMainThreadAsync(() => SetLoadMoreInFlight(false)).ConfigureAwait(false);
                }

                // Only the latest load updates busy, IsEmpty and the snapshot. A superseded silent
                // load still clears its silent flag so the loader is not hidden indefinitely.
                if (loadId == _activeLoadId)
                {
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        if (silentNewest)
                            _silentListSwap = false;

                        _isPaginationLoad = false;
                        IsBusy = false;
                        if (!IsLoadStale(versionAtStart, cancellationToken))
                        {
                            IsEmpty = Products.Count == 0;
                            if (!LoadFailed)
                                SaveCurrentSortSnapshot();
                        }
                        OnPropertyChanged(nameof(ShowInitialLoading));
                    }).ConfigureAwait(false);
                }
                else if (silentNewest)
                {
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        _silentListSwap = false;
                        OnPropertyChanged(nameof(ShowInitialLoading));
                    }).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Builds the pool on the first page from the downloaded files, the catalog, or the
        /// purchased cache, and applies the search filter. It then slices the next page, sets
        /// download flags and display paths, waits for scroll idle when appending, and adds the new
        /// items on the main thread.
        /// </summary>
        private async Task LoadLocalPaginatedAsync(int versionAtStart, CancellationToken cancellationToken)
        {
            // The pool is built only when starting from page 1 with no pool; later pages, or a
            // pool restored from a snapshot, reuse the existing one.
            if (_currentPage == 1 && _localProductPool.Count == 0)
            {
                if (_currentSort == SortMode.Downloaded)
                {
                    _localProductPool = await BuildDownloadedProductListAsync(cancellationToken);
                }
                else if (_currentSort == SortMode.Newest)
                {
                    _localProductPool = await BuildNewestFromCatalogAsync(cancellationToken);

                    // An empty catalog while online asks the catalog service to sync and returns
                    // without marking failure. The catalog-updated event later reloads the tab.
                    if (_localProductPool.Count == 0 && !_connectivityState.IsOffline)
                    {
                        _productsCatalog.ScheduleEnsureSynced();
                        return;
                    }

                    if (_localProductPool.Count == 0 && _connectivityState.IsOffline)
                    {
                        await MainThread.InvokeOnMainThreadAsync(() =>
                        {
                            MarkLoadFailed("اتصال اینترنت برقرار نیست.\nپس از اتصال، صفحه را بکشید تا دوباره تلاش شود.");
                        }).ConfigureAwait(false);
                        return;
                    }
                }
                else
                {
                    _localProductPool = await BuildPurchasedFromCacheAsync(cancellationToken);

                    // An empty purchased cache while online is refreshed from the server once for
                    // the resolved user id, then the pool is rebuilt.
                    if (_localProductPool.Count == 0 && !_connectivityState.IsOffline)
                    {
                        var userIdForCache = _userService.UserId > 0
                            ? (int?)_userService.UserId
                            : await _fileStorageService.GetCurrentUserIdAsync().ConfigureAwait(false);
                        if (userIdForCache.HasValue && userIdForCache.Value > 0)
                        {
                            await _purchasedProductsCache.EnsurePurchasedCacheFreshAsync(
                                    userIdForCache.Value, cancellationToken)
                                .ConfigureAwait(false);

                            if (IsLoadStale(versionAtStart, cancellationToken))
                                return;

                            _localProductPool = await BuildPurchasedFromCacheAsync(cancellationToken);
                        }
                    }
                }

                // Both the query and each product name pass through the same normalization before
                // the substring test, so the filter ignores whatever that normalization removes.
                if (!string.IsNullOrWhiteSpace(_searchText))
                {
                    var q = MobApp.Utilities.InputHelper.NormalizeForSearch(_searchText);
                    _localProductPool = _localProductPool
                        .Where(p => MobApp.Utilities.InputHelper.NormalizeForSearch(p.ProductName).Contains(q))
                        .ToList();
                }
            }

            if (IsLoadStale(versionAtStart, cancellationToken))
                return;

            // Example for Newest with 45 items: page 1 skips 0 and takes 30; the next page becomes
            // 30/10+1 = 4. Page 4 skips 30 and takes 10 (next 5); page 5 skips 40 and takes the
            // last 5, giving 45/10+1 = 5 with no more data.
            var skip = (_currentPage - 1) * _pageSize;
            var pageSize = _currentSort == SortMode.Newest && _currentPage == 1
                ? NewestInitialPages * _pageSize
                : _pageSize;
            var pageItems = _localProductPool.Skip(skip).Take(pageSize).ToList();

            // An exhausted pool ends paging without touching the collection.
            if (pageItems.Count == 0)
            {
                _hasMoreData = false;
                return;
            }

            // Download status is looked up per item except in the downloaded tab, whose items were
            // already marked when the pool was built.
            if (_currentSort != SortMode.Downloaded)
                await ApplyDownloadStatusAsync(pageItems);
            else
                foreach (var p in pageItems)
                    p.EnsureCardPresentation();

            var wasEmpty = Products.Count == 0;

            // Display paths are assigned before binding, but resolved image sources are not, so
            // the add loop stays cheap.
            await _productImageCache.ApplyDisplayPathsAsync(
                    pageItems,
                    CurrentCoverDip,
                    cancellationToken,
                    assignResolvedSources: false);

            if (IsLoadStale(versionAtStart, cancellationToken))
                return;

            // Never interrupt an active list scroll with a bulk collection mutation
            // (initial bind and sort switches must still run immediately).
            if (!wasEmpty && _currentSort != SortMode.Newest)
            {
                await WaitForScrollIdleAsync(cancellationToken).ConfigureAwait(false);
                if (IsLoadStale(versionAtStart, cancellationToken))
                    return;
            }

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // When appending, ids already in the list seed the set and any repeated id is
                // skipped; the first page is added without this check.
                HashSet<int> addedThisBatch = null;
                if (!wasEmpty)
                    addedThisBatch = Products.Select(p => p.ProductId).ToHashSet();

                foreach (var p in pageItems)
                {
                    if (IsLoadStale(versionAtStart, cancellationToken))
                        return;

                    if (addedThisBatch != null && !addedThisBatch.Add(p.ProductId))
                        continue;

                    p.EnsureCardPresentation();
                    Products.Add(p);
                }

                // Appended pages get their images resolved in the background; first-page items are
                // left without resolved sources here.
                if (!wasEmpty)
                    _productImageCache.ScheduleResolvedImages(pageItems, CurrentCoverDip);
            });

            // Integer division keeps the page number aligned to the 10-item step. Example: a
            // purchased pool of 14 → page 2 skips 10 and takes 4, leaving 14/10+1 = 2 and no more
            // data because 14 is not below 14.
            _currentPage = (skip + pageItems.Count) / _pageSize + 1;
            _hasMoreData = skip + pageItems.Count < _localProductPool.Count;
        }

        /// <summary>
        /// Server-backed paging. It needs a stored user id and a connection, requests one page for
        /// the current search, and marks failure only when nothing is shown yet. New items are
        /// added after the staleness and scroll-idle checks, and paging ends on a short page.
        /// </summary>
        private async Task LoadFromApiAsync(int versionAtStart, CancellationToken cancellationToken)
        {
            var userId = await _fileStorageService.GetCurrentUserIdAsync().ConfigureAwait(false);
            if (IsLoadStale(versionAtStart, cancellationToken))
                return;

            if (!userId.HasValue)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    MarkLoadFailed("نشست شما معتبر نیست. لطفاً دوباره وارد شوید.");
                }).ConfigureAwait(false);
                return;
            }

            if (_connectivityState.IsOffline)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    MarkLoadFailed("اتصال اینترنت برقرار نیست.\nپس از اتصال، صفحه را بکشید تا دوباره تلاش شود.");
                }).ConfigureAwait(false);
                return;
            }

            // Only purchased maps to its own API sort value; every other tab requests newest.
            var sortStr = _currentSort == SortMode.Purchased ? "purchased" : "newest";
            // The search text is URI-escaped; page and page size come from the live paging fields.
            var endpoint = $"api/Products/GetProducts?userId={userId}&searchTerm={Uri.EscapeDataString(_searchText)}&page={_currentPage}&pageSize={_pageSize}&sortBy={sortStr}";
            var apiResult = await _apiService.TryGetAsync<List<Shared.Products.ProductsDto>>(
                endpoint, showErrors: false, cancellationToken, ApiService.ApiAuthMode.Authorized);

            if (IsLoadStale(versionAtStart, cancellationToken))
                return;

            // An error on an empty list becomes the failure message; on a populated list the items
            // stay and paging simply stops.
            if (apiResult.Outcome != ApiCallOutcome.Success)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    if (Products.Count == 0)
                    {
                        MarkLoadFailed(ApiErrorMessages.PullToRetryFromOutcome(
                            apiResult.Outcome,
                            _connectivityState.IsOffline || apiResult.Outcome == ApiCallOutcome.NetworkError));
                    }
                    _hasMoreData = false;
                }).ConfigureAwait(false);
                return;
            }

            var newProducts = apiResult.Data;
            if (newProducts == null)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    if (Products.Count == 0)
                        MarkLoadFailed("بارگذاری ممکن نشد.\nصفحه را بکشید تا دوباره تلاش کنید.");
                    _hasMoreData = false;
                }).ConfigureAwait(false);
                return;
            }

            // A successful response clears any earlier failure, even if it returned no items.
            await MainThread.InvokeOnMainThreadAsync(ClearLoadFailed).ConfigureAwait(false);

            if (newProducts.Count > 0)
            {
                // Purchased pages are merged into the local purchased cache so the local tabs stay
                // in step with the server.
                if (_currentSort == SortMode.Purchased)
                    await MergePurchasedCacheAsync(userId.Value, newProducts, cancellationToken);

                await ApplyDownloadStatusAsync(newProducts);

                if (IsLoadStale(versionAtStart, cancellationToken))
                    return;

                var wasEmpty = Products.Count == 0;

                await _productImageCache.ApplyDisplayPathsAsync(
                        newProducts,
                        CurrentCoverDip,
                        cancellationToken,
                        assignResolvedSources: false);

                if (IsLoadStale(versionAtStart, cancellationToken))
                    return;

                await WaitForScrollIdleAsync(cancellationToken).ConfigureAwait(false);

                if (IsLoadStale(versionAtStart, cancellationToken))
                    return;

                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    foreach (var p in newProducts)
                    {
                        if (IsLoadStale(versionAtStart, cancellationToken))
                            return;

                        p.EnsureCardPresentation();
                        Products.Add(p);
                    }

                    if (!wasEmpty)
                        _productImageCache.ScheduleResolvedImages(newProducts, CurrentCoverDip);
                });

                // The API pages by count, so the page number advances by one after each non-empty
                // page.
                _currentPage++;
            }

            // Example: 7 items for a page size of 10 means this was the last page, so load-more
            // stops.
            if (newProducts.Count < _pageSize)
                _hasMoreData = false;
        }

        /// <summary>
        /// Puts the tab into the failed empty state, stops paging, and discards the tab's snapshot
        /// so a retry loads again.
        /// </summary>
        private void MarkLoadFailed(string message)
        {
            LoadFailed = true;
            EmptyStateMessage = message;
            IsEmpty = true;
            _hasMoreData = false;
            // Failed or transient loads must not be cached as a sort snapshot.
            InvalidateSortSnapshot(_currentSort);
            LoadMoreCommand?.ChangeCanExecute();
        }

        /// <summary>
        /// Clears failure and restores the default empty message; the null-conditional covers calls
        /// before the command exists.
        /// </summary>
        private void ClearLoadFailed()
        {
            LoadFailed = false;
            EmptyStateMessage = "⚠️ موردی یافت نشد.";
            LoadMoreCommand?.ChangeCanExecute();
        }

        /// <summary>
        /// Waits (up to two seconds) while the product list is being scrolled so that
        /// heavy collection mutations (Products.Add loops) are deferred until scrolling settles.
        /// </summary>
        private static async Task WaitForScrollIdleAsync(CancellationToken cancellationToken)
        {
            if (!ProductListScrollGate.IsScrolling)
                return;

            const int maxWaitMs = 2000;
            var waitedMs = 0;
            while (ProductListScrollGate.IsScrolling && waitedMs < maxWaitMs)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Delay(50, cancellationToken).ConfigureAwait(false);
                waitedMs += 50;
            }
        }

        /// <summary>
        /// Takes the catalog list and marks items purchased from the purchased-products cache, then
        /// sets download flags. An empty catalog is returned as it is.
        /// </summary>
        private async Task<List<Shared.Products.ProductsDto>> BuildNewestFromCatalogAsync(
            CancellationToken cancellationToken)
        {
            var products = await _productsCatalog.GetCatalogProductsAsync(cancellationToken).ConfigureAwait(false);
            if (products.Count == 0)
                return products;

            // A missing cache or missing product list yields no purchased ids, so every item shows
            // as not purchased.
            var purchasedCache = await _jsonCacheService.LoadAsync<PurchasedProductsCache>(
                    "purchased_products", cancellationToken)
                .ConfigureAwait(false);
            var purchasedIds = purchasedCache?.Products?.Select(p => p.ProductId).ToHashSet()
                               ?? new HashSet<int>();

            foreach (var p in products)
                p.IsPurchased = purchasedIds.Contains(p.ProductId);

            await ApplyDownloadStatusAsync(products).ConfigureAwait(false);
            return products;
        }

        /// <summary>
        /// Builds the downloaded tab from the downloaded ids, using purchased-cache entries where
        /// available, then de-duplicates, sorts, and records the resulting id set.
        /// </summary>
        private async Task<List<Shared.Products.ProductsDto>> BuildDownloadedProductListAsync(
            CancellationToken cancellationToken)
        {
            var downloadedIds = await _fileStorageService.GetDownloadedProductIdsAsync();

            var cache = await _jsonCacheService.LoadAsync<PurchasedProductsCache>(
                    "purchased_products", cancellationToken);
            var byId = cache?.Products?.ToDictionary(p => p.ProductId)
                       ?? new Dictionary<int, Shared.Products.ProductsDto>();

            var pool = new List<Shared.Products.ProductsDto>(downloadedIds.Count);
            foreach (var id in downloadedIds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (byId.TryGetValue(id, out var cached))
                {
                    var clone = CloneProduct(cached);
                    clone.IsPurchased = true;
                    clone.IsDownloadedLocally = true;
                    pool.Add(clone);
                }
                else
                {
                    // Downloaded ids absent from the purchased cache get a placeholder entry so
                    // the file still appears in the list.
                    pool.Add(CreateDownloadedStub(id));
                }
            }

            // Duplicate ids keep their first entry. Order is newest registration first with ties
            // by id, so placeholders with DateTime.MinValue sort to the end.
            var uniqueAndSorted = pool
                .GroupBy(p => p.ProductId)
                .Select(g => g.First())
                .OrderByDescending(p => p.ProductRegisterDateTime)
                .ThenBy(p => p.ProductId)
                .ToList();

            // The recorded id set is what later membership comparisons in the sync and prefetch
            // paths use.
            _lastDownloadedIdSet = uniqueAndSorted.Select(p => p.ProductId).ToHashSet();
            return uniqueAndSorted;
        }

        /// <summary>
        /// Returns cloned cache entries, newest first with ties by id, so the cached objects are
        /// not mutated by flag updates. A missing or empty cache yields an empty list.
        /// </summary>
        private async Task<List<Shared.Products.ProductsDto>> BuildPurchasedFromCacheAsync(CancellationToken cancellationToken)
        {
            var cache = await _jsonCacheService.LoadAsync<PurchasedProductsCache>("purchased_products", cancellationToken);
            if (cache?.Products == null || cache.Products.Count == 0)
                return new List<Shared.Products.ProductsDto>();

            var products = (cache.Products.Select(CloneProduct)
                    .OrderByDescending(p => p.ProductRegisterDateTime)
                    .ThenBy(p => p.ProductId))
                .ToList();

            await ApplyDownloadStatusAsync(products);
            return products;
        }

        /// <summary>
        /// Hands a page of purchased products to the cache service for upsert under the given user.
        /// </summary>
        private async Task MergePurchasedCacheAsync(int userId, IEnumerable<Shared.Products.ProductsDto> newProducts, CancellationToken cancellationToken)
        {
            await _purchasedProductsCache.UpsertPurchasedProductsAsync(userId, newProducts, cancellationToken);
        }

        /// <summary>
        /// Resolves the current user id once and applies download flags without forcing
        /// notifications.
        /// </summary>
        private async Task ApplyDownloadStatusAsync(IEnumerable<Shared.Products.ProductsDto> products)
        {
            var userId = await _fileStorageService.GetCurrentUserIdAsync();
            ApplyDownloadStatus(products, userId, forceNotify: false);
        }

        /// <summary>
        /// Sets download flags per item from storage for the given user; each card's presentation
        /// is refreshed after its flag changes.
        /// </summary>
        private void ApplyDownloadStatus(
            IEnumerable<Shared.Products.ProductsDto> products,
            int? userId,
            bool forceNotify)
        {
            // With no valid user id (null, zero or negative), every item is marked not downloaded.
            if (userId is null or <= 0)
            {
                foreach (var p in products)
                {
                    p.SetDownloadedLocally(false, forceNotify);
                    p.EnsureCardPresentation();
                }
                return;
            }

            foreach (var p in products)
            {
                var isDownloaded = _fileStorageService.IsDownloadedForUser(userId.Value, p.ProductId);
                p.SetDownloadedLocally(isDownloaded, forceNotify);
                p.EnsureCardPresentation();
            }
        }

        /// <summary>
        /// Placeholder for a downloaded product with no cached details: a numbered name, no image,
        /// purchased and downloaded, and the minimum date so it sorts last.
        /// </summary>
        private static Shared.Products.ProductsDto CreateDownloadedStub(int productId) => new Shared.Products.ProductsDto
        {
            ProductId = productId,
            ProductName = $"محصول دانلودشده #{productId}",
            ProductImageString = string.Empty,
            IsPurchased = true,
            IsDownloadedLocally = true,
            ProductRegisterDateTime = DateTime.MinValue
        };

        /// <summary>
        /// Field-by-field copy of the listed product fields; resolved image data and other state
        /// not listed stay at their defaults on the copy.
        /// </summary>
        internal static Shared.Products.ProductsDto CloneProduct(Shared.Products.ProductsDto source) => new Shared.Products.ProductsDto
        {
            ProductId = source.ProductId,
            ProductName = source.ProductName,
            ProductImageString = source.ProductImageString,
            HasCustomImage = source.HasCustomImage,
            ProductRegisterDateTime = source.ProductRegisterDateTime,
            LatestPrice = source.LatestPrice,
            IsPurchased = source.IsPurchased,
            IsDownloadedLocally = source.IsDownloadedLocally,
            DominantColor = source.DominantColor,
            ProductImageLocalPath = source.ProductImageLocalPath
        };

        // --- Public UI Properties ---
        public SortMode CurrentSort => _currentSort;

        /// <summary>
        /// Busy changes re-evaluate both loaders, the empty state and the load-more command.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (_isBusy == value) return;
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(ShowPaginationFooter));
                OnPropertyChanged(nameof(ShowInitialLoading));
                OnPropertyChanged(nameof(ShowEmptyState));
                LoadMoreCommand?.ChangeCanExecute();
            }
        }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            // Raises its change on every set, even when the value stays the same.
            set { _isRefreshing = value; OnPropertyChanged(nameof(IsRefreshing)); }
        }

        public bool IsEmpty
        {
            get => _isEmpty;
            set
            {
                if (_isEmpty == value)
                    return;

                _isEmpty = value;
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(ShowEmptyState));
            }
        }

        public bool LoadFailed
        {
            get => _loadFailed;
            private set
            {
                if (_loadFailed == value)
                    return;

                _loadFailed = value;
                OnPropertyChanged(nameof(LoadFailed));
                OnPropertyChanged(nameof(ShowEmptyState));
                OnPropertyChanged(nameof(EmptyStateMessage));
            }
        }

        /// <summary>
        /// The empty state stays hidden while the initial loader shows; otherwise it appears when
        /// empty or when a failure left the list blank.
        /// </summary>
        public bool ShowEmptyState =>
            !ShowInitialLoading
            && (IsEmpty
                || (LoadFailed && Products.Count == 0));

        public string EmptyStateMessage
        {
            get => _emptyStateMessage;
            private set
            {
                if (_emptyStateMessage == value)
                    return;

                _emptyStateMessage = value;
                OnPropertyChanged(nameof(EmptyStateMessage));
            }
        }

        /// <summary>
        /// The pagination footer is hidden on Newest, whose large first page and cached catalog
        /// make per-page spinners unnecessary.
        /// </summary>
        public bool ShowPaginationFooter => IsBusy && _isPaginationLoad && _currentSort != SortMode.Newest;
        /// <summary>
        /// The full-screen loader shows only for non-pagination loads that are not silent swaps,
        /// and on Newest only without a cached catalog or during pull-to-refresh.
        /// </summary>
        public bool ShowInitialLoading =>
            IsBusy
            && !_isPaginationLoad
            && !_silentListSwap
            && (_currentSort != SortMode.Newest || !_productsCatalog.HasCachedItems || IsRefreshing);

        public bool IsSilentListSwap => _silentListSwap;

        public bool IsNewestSelected => _currentSort == SortMode.Newest;
        public bool IsPurchasedSelected => _currentSort == SortMode.Purchased;
        public bool IsDownloadedSelected => _currentSort == SortMode.Downloaded;
        public bool IsOffline => _connectivityState.IsOffline;
        /// <summary>
        /// Newest is usable offline only when a cached catalog exists.
        /// </summary>
        public bool IsNewestEnabled => !IsOffline || _productsCatalog.HasCachedItems;

        public bool IsNewestListVisible => IsListView && IsNewestSelected;
        public bool IsPurchasedListVisible => IsListView && IsPurchasedSelected;
        public bool IsDownloadedListVisible => IsListView && IsDownloadedSelected;
        public bool IsNewestGridVisible => IsGridView && IsNewestSelected;
        public bool IsPurchasedGridVisible => IsGridView && IsPurchasedSelected;
        public bool IsDownloadedGridVisible => IsGridView && IsDownloadedSelected;

        /// <summary>
        /// A view mode change is persisted to Preferences and re-raises every list/grid visibility
        /// flag.
        /// </summary>
        public bool IsGridView
        {
            get => _isGridView;
            set
            {
                if (_isGridView == value) return;
                _isGridView = value;
                Preferences.Set(ViewModePreferenceKey, value ? "Grid" : "List");
                OnPropertyChanged(nameof(IsGridView));
                OnPropertyChanged(nameof(IsListView));
                OnPropertyChanged(nameof(ViewModeToggleIcon));
                NotifySortHostVisibility();
            }
        }
        public bool IsListView => !_isGridView;
        public string ViewModeToggleIcon => _isGridView ? "\uE9B0" : "\uE8EF";
        /// <summary>
        /// Every change bumps the load version before starting the debounced search, so loads in
        /// progress become stale immediately.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText != value)
                {
                    _searchText = value;
                    OnPropertyChanged(nameof(SearchText));
                    Interlocked.Increment(ref _loadVersion);
                    ExecuteSearch();
                }
            }
        }

        /// <summary>
        /// The RelayCommand attribute generates a bindable command for this method. A purchased
        /// product, or any item on the downloaded tab, opens the player; anything else opens the
        /// purchase popup when online.
        /// </summary>
        [RelayCommand]
        private async Task ProductTapped(Shared.Products.ProductsDto product)
        {
            if (product == null) return;

            try
            {
                // The item's flag is checked first; storage is queried only when the flag says not
                // downloaded.
                bool isDownloadedVersion = product.IsDownloadedLocally
                    || await _fileStorageService.IsDownloadedForCurrentUserAsync(product.ProductId);

                if (product.IsPurchased || _currentSort == SortMode.Downloaded)
                {
                    // Playing something not yet downloaded needs the network, so an offline user
                    // gets an alert instead of the player.
                    if (!isDownloadedVersion &&
                        ConnectivityStateService.IsEffectivelyOfflineForUserMessaging())
                    {
                        await ShowAlertAsync("نیاز به اینترنت", "برای پخش یا دانلود این محصول به اینترنت نیاز دارید.");
                        return;
                    }

                    // The local cover path is preferred, then the image string, then an empty
                    // string.
                    var playerImage = product.ProductImageLocalPath ?? product.ProductImageString ?? "";
                    var services = Application.Current.Handler.MauiContext.Services;
                    var fileStorage = services.GetService<IFileStorageService>();
                    var mediaNotification = services.GetService<IMediaNotificationService>();

                    // Any parse exception from the stored color leaves the player without a theme
                    // color.
                    Microsoft.Maui.Graphics.Color? themeColor = null;
                    if (!string.IsNullOrEmpty(product.DominantColor))
                    {
                        try
                        {
                            themeColor = Microsoft.Maui.Graphics.Color.FromArgb(product.DominantColor);
                        }
                        catch { }
                    }

                    var playerPage = new PlayerPage(fileStorage, product.ProductId, playerImage, product.ProductName, product.ProductRegisterDateTime, themeColor, mediaNotification);
                    await Shell.Current.Navigation.PushAsync(playerPage);
                    // Called after the push finishes so the player can start work that should wait
                    // for the transition.
                    playerPage.NotifyNavigationTransitionCompleted();
                    return;
                }

                // Both the tracked offline state and the static messaging check block opening a
                // purchase while offline.
                if (_connectivityState.IsOffline || ConnectivityStateService.IsEffectivelyOfflineForUserMessaging())
                {
                    await ShowAlertAsync("نیاز به اینترنت", "برای خرید این محصول به اینترنت نیاز دارید.");
                    return;
                }

                var imageName = product.ProductImageLocalPath ?? product.ProductImageString ?? "";
                // The purchase popup gets the API and payment services, the product's identity and
                // price, and the user's credit, both converted to decimal.
                var purchaseViewModel = new PurchasePopupViewModel(
                    _apiService,
                    _paymentApiService,
                    _mellatPaymentFlow,
                    _samanPaymentFlow,
                    _userService,
                    product.ProductId,
                    product.ProductName,
                    (decimal)product.LatestPrice,
                    (decimal)_userService.UserCredit,
                    imageName);

                var popup = new PurchasePopup(purchaseViewModel);
                // Updates the tapped item with the result. On success it stores the purchase in
                // the cache for the resolved user, marks it purchased in all live lists and
                // rebuilds the purchased tab. Failures show an alert; exceptions are swallowed
                // because this is an async event handler.
                purchaseViewModel.PurchaseCompleted += async result =>
                {
                    try
                    {
                        product.IsPurchased = result.IsPurchased;
                        // Reassigning the same instance at its index raises a replace change so
                        // the bound card is redrawn.
                        var productIndex = Products.IndexOf(product);
                        if (productIndex >= 0)
                            Products[productIndex] = product;

                        // The purchased snapshot is discarded and the current tab is snapshotted
                        // with the new flag before the purchased tab is refilled in the
                        // background.
                        if (result.Success && result.IsPurchased)
                        {
                            int? userId = _userService.UserId > 0
                                ? (int?)_userService.UserId
                                : await _fileStorageService.GetCurrentUserIdAsync();
                            if (userId is > 0)
                            {
                                product.IsPurchased = true;
                                await _purchasedProductsCache.UpsertPurchasedProductAsync(userId.Value, product);
                            }
                            MarkProductsPurchasedInLiveLists(new[] { product.ProductId });
                            InvalidateSortSnapshot(SortMode.Purchased);
                            SaveCurrentSortSnapshot();
                            _ = PrefetchPurchasedSnapshotAsync(force: true);
                        }

                        if (!result.Success)
                        {
                            var page = Shell.Current?.CurrentPage ?? Application.Current?.MainPage;
                            if (page != null)
                            {
                                var alertPopup = new CustomAlertPopup("خطا", result.Message, showNo: false, yesText: "باشه");
                                await page.ShowPopupAsync(alertPopup);
                            }
                        }
                    }
                    catch
                    {
                    }
                };

                Shell.Current.CurrentPage.ShowPopupAsync(popup);
            }
            catch { }
        }

        /// <summary>
        /// Shows a single-button alert popup over the current shell page, or the main page when no
        /// shell is active, with a 70% black overlay; returns silently when no page exists.
        /// </summary>
        private static async Task ShowAlertAsync(string title, string message)
        {
            var page = Shell.Current?.CurrentPage ?? Application.Current?.MainPage;
            if (page == null) return;

            var alertPopup = new CustomAlertPopup(title, message, showNo: false, yesText: "باشه");
            await page.ShowPopupAsync(alertPopup, new PopupOptions { PageOverlayColor = Colors.Black.WithAlpha(0.7f) });
        }

        /// <summary>
        /// The tabs of the product list; their order matches their explicit values 0, 1 and 2.
        /// </summary>
        public enum SortMode
        {
            Newest = 0,
            Purchased = 1,
            Downloaded = 2
        }
    }
}
