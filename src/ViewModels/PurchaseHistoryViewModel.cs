/*
 * Loads transaction history from the transaction service into a local cache one page at a time,
 * then filters and sorts it on the client and shows a growing window of the result in
 * Transactions. InitializeAsync and RefreshAsync both run LoadFromServerAsync together with
 * LoadSummaryAsync. LoadFromServerAsync resets the cache and bumps a generation counter, and every
 * fetch checks that counter so that pages belonging to an earlier load are dropped. Initialization
 * fetches the remaining pages in a background loop after the first page, while refresh fetches all
 * pages before it returns. LoadMoreAsync first reveals more cached items and calls the server only
 * when the cache for the current filter is used up.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using MobApp.Models;
using MobApp.Models.Enums;
using MobApp.Services;
using MobApp.Utilities;
using MobApp.Views;
using Shared.Products;

namespace MobApp.ViewModels;

public class PurchaseHistoryViewModel : BindableObject
{
    private readonly ITransactionService _transactionService;
    private readonly IProductImageCacheService _productImageCache;
    private readonly ConnectivityStateService _connectivityState;

    /// <summary>
    /// Used both as the server page size and as the step by which the visible list grows. For
    /// example, with 35 cached matches, two load-more taps take the list from 10 to 20 and then to
    /// 30 items.
    /// </summary>
    private const int PageSize = 10;

    private bool _initialized;
    private bool _isRefreshing;
    private bool _isLoadingMore;
    private bool _hasMore;
    private bool _isEmpty;
    private bool _isInitialLoading;
    private bool _loadFailed;

    private TransactionFilter _selectedFilter = TransactionFilter.All;
    private TransactionSummary _summary = new();

    /// <summary>
    /// Each server load and each CancelBackgroundLoads call increments this counter. Async work
    /// captures the value when it starts and discards its result once the value no longer matches.
    /// </summary>
    private int _loadGeneration;
    /// <summary>
    /// True while LoadFromServerAsync is running, which blocks LoadMoreCommand until the initial or
    /// refresh load settles.
    /// </summary>
    private bool _isLoadingTransactions;

    /// <summary>
    /// Unfiltered cache of every item fetched, with no two items sharing both Id and Type.
    /// Transactions holds a filtered, sorted prefix of this list.
    /// </summary>
    private readonly List<TransactionItem> _allTransactions = new();
    /// <summary>
    /// Advances only when a fetched page actually contained items.
    /// </summary>
    private int _nextApiPage = 1;
    /// <summary>
    /// Target size of the visible list. It is reset to PageSize on a filter change or a reload and
    /// raised by AppendVisibleItems.
    /// </summary>
    private int _filteredVisibleCount = PageSize;
    /// <summary>
    /// Set when the server reports no further pages, and also on any failure or offline state, so
    /// that paging stops for the current load.
    /// </summary>
    private bool _allPagesLoaded;
    private bool _isFetchingRemainingPages;
    /// <summary>
    /// Kept so that ClearThumbnailBridges can detach every thumbnail handler when the cache is
    /// reset.
    /// </summary>
    private readonly List<(ProductsDto Product, PropertyChangedEventHandler Handler)> _thumbnailBridges = new();

    public ObservableCollection<TransactionItem> Transactions { get; } = new();
    public Command LoadMoreCommand { get; }
    public Command RefreshCommand { get; }
    public Command<TransactionFilter> FilterChangedCommand { get; }

    public bool IsRefreshing
    {
        get => _isRefreshing;
        set { _isRefreshing = value; OnPropertyChanged(nameof(IsRefreshing)); }
    }

    public bool IsLoadingMore
    {
        get => _isLoadingMore;
        set { _isLoadingMore = value; OnPropertyChanged(nameof(IsLoadingMore)); }
    }

    public bool HasMore
    {
        get => _hasMore;
        set { _hasMore = value; OnPropertyChanged(nameof(HasMore)); LoadMoreCommand.ChangeCanExecute(); }
    }

    public bool IsEmpty
    {
        get => _isEmpty;
        set { _isEmpty = value; OnPropertyChanged(nameof(IsEmpty)); OnPropertyChanged(nameof(ShowEmptyState)); }
    }

    public bool IsInitialLoading
    {
        get => _isInitialLoading;
        set
        {
            _isInitialLoading = value;
            OnPropertyChanged(nameof(IsInitialLoading));
            OnPropertyChanged(nameof(ShowEmptyState));
        }
    }

    public bool LoadFailed
    {
        get => _loadFailed;
        private set
        {
            if (_loadFailed == value) return;
            _loadFailed = value;
            OnPropertyChanged(nameof(LoadFailed));
            OnPropertyChanged(nameof(EmptyStateMessage));
            OnPropertyChanged(nameof(ShowEmptyState));
        }
    }

    /// <summary>
    /// Hidden during the first load. It shows when a finished load matched nothing, or when loading
    /// failed and nothing is visible.
    /// </summary>
    public bool ShowEmptyState =>
        !IsInitialLoading && (IsEmpty || (LoadFailed && Transactions.Count == 0));

    public TransactionFilter SelectedFilter
    {
        get => _selectedFilter;
        set
        {
            if (_selectedFilter == value) return;
            _selectedFilter = value;
            OnPropertyChanged(nameof(SelectedFilter));
            OnPropertyChanged(nameof(IsFilterAll));
            OnPropertyChanged(nameof(IsFilterPurchase));
            OnPropertyChanged(nameof(IsFilterTopUp));
            OnPropertyChanged(nameof(IsFilterSuccess));
            OnPropertyChanged(nameof(IsFilterFailed));
            OnPropertyChanged(nameof(EmptyStateMessage));
        }
    }

    public TransactionSummary Summary
    {
        get => _summary;
        set { _summary = value; OnPropertyChanged(nameof(Summary)); }
    }

    public bool IsFilterAll => _selectedFilter == TransactionFilter.All;
    public bool IsFilterPurchase => _selectedFilter == TransactionFilter.Purchase;
    public bool IsFilterTopUp => _selectedFilter == TransactionFilter.TopUp;
    public bool IsFilterSuccess => _selectedFilter == TransactionFilter.Success;
    public bool IsFilterFailed => _selectedFilter == TransactionFilter.Failed;

    public string EmptyStateMessage
    {
        get
        {
            // The failure text appears only when nothing at all was cached. With a partial cache
            // the filter-based text is used instead, and the offline case gets its own message.
            if (LoadFailed && _allTransactions.Count == 0)
            {
                if (!_connectivityState.IsOffline)
                    return "بارگذاری ممکن نشد.\nصفحه را بکشید تا دوباره تلاش کنید.";
                return "اتصال اینترنت برقرار نیست.\nپس از اتصال، صفحه را بکشید تا دوباره تلاش شود.";
            }

            return _selectedFilter == TransactionFilter.All
                ? "سابقه\u200Cای برای نمایش وجود ندارد"
                : "نتیجه\u200Cای برای این فیلتر یافت نشد";
        }
    }

    public PurchaseHistoryViewModel(
        ITransactionService transactionService,
        IProductImageCacheService productImageCache,
        ConnectivityStateService connectivityState)
    {
        _transactionService = transactionService;
        _productImageCache = productImageCache;
        _connectivityState = connectivityState;

        // LoadMoreAsync re-checks these same conditions plus LoadFailed, because the command can
        // run before a ChangeCanExecute call has taken effect.
        LoadMoreCommand = new Command(async () => await LoadMoreAsync(), () =>
            HasMore && !IsLoadingMore && !IsRefreshing && !IsInitialLoading && !_isLoadingTransactions);

        RefreshCommand = new Command(async () => await RefreshAsync());
        FilterChangedCommand = new Command<TransactionFilter>(OnFilterChanged);
    }

    public async Task InitializeAsync()
    {
        // Runs only once; later calls return even if the first attempt failed, so retrying goes
        // through RefreshAsync.
        if (_initialized) return;
        _initialized = true;

        IsInitialLoading = true;
        try
        {
            if (_connectivityState.IsOffline)
            {
                MarkLoadFailed();
                ApplyClientFilter();
                return;
            }

            // The summary and the first page load concurrently. LoadSummaryAsync swallows its own
            // errors, so a summary failure never marks the list as failed.
            await Task.WhenAll(
                LoadSummaryAsync(),
                LoadFromServerAsync(firstPageOnly: true));
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[Transactions] InitializeAsync: {ex.Message}");
            MarkLoadFailed();
            ApplyClientFilter();
        }
        finally
        {
            IsInitialLoading = false;
        }
    }

    private async Task RefreshAsync()
    {
        IsRefreshing = true;
        try
        {
            // Cleared first so a pull after a failure gets a fresh attempt; the offline branch
            // sets it again.
            LoadFailed = false;
            if (_connectivityState.IsOffline)
            {
                MarkLoadFailed();
                ApplyClientFilter();
                return;
            }

            // Passing firstPageOnly false makes the refresh spinner stay on until every page is in
            // or loading stops.
            await Task.WhenAll(
                LoadSummaryAsync(),
                LoadFromServerAsync(firstPageOnly: false));
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[Transactions] RefreshAsync: {ex.Message}");
            MarkLoadFailed();
            ApplyClientFilter();
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    private async Task LoadMoreAsync()
    {
        if (!HasMore || IsLoadingMore || IsRefreshing || IsInitialLoading || _isLoadingTransactions ||
            LoadFailed) return;

        IsLoadingMore = true;
        try
        {
            // The cached matches are revealed first. For example, with 25 matches and 10 shown,
            // this tap shows 20 and the next shows 25; only after that does the server get asked.
            var filtered = GetFilteredTransactions();
            if (Transactions.Count < filtered.Count)
            {
                AppendVisibleItems(filtered, PageSize);
                UpdateHasMore(filtered);
                return;
            }

            // While the background loop fetches the remaining pages, it asks for the next page
            // itself; a second request would take the same page number.
            if (_allPagesLoaded || _connectivityState.IsOffline || _isFetchingRemainingPages)
                return;

            // The page is fetched for the current load, so a refresh started meanwhile drops it.
            if (await FetchNextApiPageAsync(_loadGeneration))
            {
                ApplyClientFilter();
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[Transactions] LoadMoreAsync: {ex.Message}");
            // A failed page stops paging for this load; the next load or refresh resets
            // _allPagesLoaded.
            _allPagesLoaded = true;
            HasMore = false;
        }
        finally
        {
            IsLoadingMore = false;
            LoadMoreCommand.ChangeCanExecute();
        }
    }

    private void OnFilterChanged(TransactionFilter filter)
    {
        if (SelectedFilter == filter)
            return;

        SelectedFilter = filter;
        // Filtering is client-side, so changing the filter refetches nothing; it only shrinks the
        // window back to one page.
        _filteredVisibleCount = PageSize;
        ApplyClientFilter();
    }

    private async Task LoadFromServerAsync(bool firstPageOnly)
    {
        // The captured value identifies this load. Any newer load or cancellation makes it stale.
        Interlocked.Increment(ref _loadGeneration);
        var generation = _loadGeneration;

        // The state is reset before the first await, and old thumbnail handlers are detached, so
        // items from the previous load cannot receive updates.
        _allTransactions.Clear();
        _nextApiPage = 1;
        _allPagesLoaded = false;
        _filteredVisibleCount = PageSize;
        LoadFailed = false;
        ClearThumbnailBridges();

        _isLoadingTransactions = true;
        LoadMoreCommand.ChangeCanExecute();
        try
        {
            var fetched = await FetchNextApiPageAsync(generation);
            // A newer load or CancelBackgroundLoads ran while awaiting, so this load leaves the
            // list alone.
            if (generation != _loadGeneration)
                return;

            if (!fetched)
            {
                MarkLoadFailed();
                ApplyClientFilter();
                return;
            }

            ApplyClientFilter();

            if (firstPageOnly)
            {
                // Not awaited; FetchRemainingPagesAsync handles its own errors. While it runs,
                // LoadMoreAsync leaves page requests to it.
                _ = FetchRemainingPagesAsync(generation);
                return;
            }

            // Stops at the last page, on a generation change, or when a fetch returns false; every
            // failure path also sets _allPagesLoaded.
            while (!_allPagesLoaded && generation == _loadGeneration)
            {
                var more = await FetchNextApiPageAsync(generation);
                if (!more || generation != _loadGeneration)
                    break;
            }

            ApplyClientFilter();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[Transactions] LoadFromServerAsync: {ex.Message}");
            MarkLoadFailed();
            ApplyClientFilter();
        }
        finally
        {
            _isLoadingTransactions = false;
            LoadMoreCommand.ChangeCanExecute();
        }
    }

    private async Task FetchRemainingPagesAsync(int generation)
    {
        // Prevents a second loop from requesting the same page numbers.
        if (_isFetchingRemainingPages || _allPagesLoaded || generation != _loadGeneration)
            return;

        _isFetchingRemainingPages = true;
        try
        {
            while (!_allPagesLoaded && generation == _loadGeneration && !_connectivityState.IsOffline)
            {
                var more = await FetchNextApiPageAsync(generation);
                if (!more || generation != _loadGeneration)
                    break;

                // The visible list is rebuilt on the main thread after each page because
                // ApplyClientFilter changes the bound ObservableCollection.
                await MainThread.InvokeOnMainThreadAsync(ApplyClientFilter);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[Transactions] FetchRemainingPagesAsync: {ex.Message}");
            _allPagesLoaded = true;
            HasMore = false;
        }
        finally
        {
            // CancelBackgroundLoads also clears this flag, so a new load can start its own loop
            // while the old one is unwinding.
            _isFetchingRemainingPages = false;
        }
    }

    /// <summary>
    /// Returns true when a page was merged or paging had already finished. It returns false when
    /// the call is stale, the device is offline or the request failed.
    /// </summary>
    private async Task<bool> FetchNextApiPageAsync(int? expectedGeneration = null)
    {
        if (_allPagesLoaded)
            return true;

        // The generation is checked both before the request and after it returns, since a new load
        // may start during the await.
        if (expectedGeneration.HasValue && expectedGeneration.Value != _loadGeneration)
            return false;

        if (_connectivityState.IsOffline)
        {
            _allPagesLoaded = true;
            if (_allTransactions.Count == 0)
                MarkLoadFailed();
            return false;
        }

        try
        {
            var pageNumber = _nextApiPage;
            var result = await _transactionService.GetTransactionsAsync(
                page: pageNumber,
                pageSize: PageSize,
                filter: TransactionFilter.All);

            // A failure stops paging, but the failure state is set only if the cache is empty, so
            // a partial list stays usable.
            if (result.Outcome != ApiCallOutcome.Success || result.Data == null)
            {
                _allPagesLoaded = true;
                if (_allTransactions.Count == 0)
                    MarkLoadFailed();
                return false;
            }

            var data = result.Data;
            if (expectedGeneration.HasValue && expectedGeneration.Value != _loadGeneration)
                return false;

            var newItems = new List<TransactionItem>();
            // Each item is checked against the whole cache, so an item that shows up again on a
            // later page is added only once.
            foreach (var item in data.Items)
            {
                if (ContainsTransaction(_allTransactions, item))
                    continue;

                _allTransactions.Add(item);
                newItems.Add(item);
            }

            _allPagesLoaded = !data.HasMore;
            // An empty page leaves the page number unchanged.
            if (data.Items.Count > 0)
                _nextApiPage++;

            // Thumbnails load in the background, and only for newly added items.
            if (newItems.Count > 0)
                _ = ApplyPurchaseThumbnailsAsync(newItems);

            return true;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[Transactions] FetchNextApiPageAsync: {ex.Message}");
            _allPagesLoaded = true;
            if (_allTransactions.Count == 0)
                MarkLoadFailed();
            return false;
        }
    }

    /// <summary>
    /// Besides flagging the failure, this also stops paging and clears HasMore.
    /// </summary>
    private void MarkLoadFailed()
    {
        LoadFailed = true;
        _allPagesLoaded = true;
        HasMore = false;
    }

    private void ApplyClientFilter()
    {
        var filtered = GetFilteredTransactions();

        // Rebuilds the whole collection. For example, with _filteredVisibleCount at 20 and 35
        // matches, 20 items are shown and HasMore is true.
        Transactions.Clear();
        foreach (var item in filtered.Take(_filteredVisibleCount))
            Transactions.Add(item);

        UpdateHasMore(filtered);
    }

    private void AppendVisibleItems(List<TransactionItem> filtered, int count)
    {
        // Appends the next slice after the items already shown, relying on Transactions being a
        // prefix of filtered.
        foreach (var item in filtered.Skip(Transactions.Count).Take(count))
            Transactions.Add(item);

        // Keeps the window size in step, so a later ApplyClientFilter rebuild shows the same
        // number of items.
        _filteredVisibleCount = Transactions.Count;
    }

    private void UpdateHasMore(List<TransactionItem> filtered)
    {
        // Empty is reported only once loading has finished or failed. For example, a Failed filter
        // with no matches while server pages remain is not empty, and HasMore stays true.
        IsEmpty = filtered.Count == 0 && (_allPagesLoaded || LoadFailed);
        // True while cached matches are hidden or server pages remain; always false after a
        // failure.
        HasMore = !LoadFailed &&
                  (Transactions.Count < filtered.Count ||
                   !_allPagesLoaded);
    }

    private List<TransactionItem> GetFilteredTransactions()
    {
        IEnumerable<TransactionItem> query = _allTransactions;

        // All, or any value without its own case, passes every item through.
        query = _selectedFilter switch
        {
            TransactionFilter.Purchase => query.Where(t => t.Type == TransactionType.Purchase),
            TransactionFilter.TopUp => query.Where(t => t.Type == TransactionType.TopUp),
            TransactionFilter.Success => query.Where(t => t.Status == TransactionStatus.Success),
            TransactionFilter.Failed => query.Where(t => t.Status == TransactionStatus.Failed),
            _ => query
        };

        // Newest items come first, and Id breaks ties between items with the same date.
        return query
            .OrderByDescending(t => t.Date)
            .ThenByDescending(t => t.Id)
            .ToList();
    }

    private static bool ContainsTransaction(IEnumerable<TransactionItem> items, TransactionItem candidate)
    {
        // Identity is Id together with Type, so a purchase and a top-up that share an Id are kept
        // as separate items.
        return items.Any(t => t.Id == candidate.Id && t.Type == candidate.Type);
    }

    private async Task ApplyPurchaseThumbnailsAsync(IReadOnlyList<TransactionItem> items)
    {
        try
        {
            var pairs = new List<(ProductsDto Product, Action<ImageSource?> Apply)>();
            foreach (var item in items)
            {
                if (item.Type != TransactionType.Purchase ||
                    string.IsNullOrWhiteSpace(item.ProductImageString))
                    continue;

                // Each purchase is wrapped in a ProductsDto with an id from the helper, so the
                // product image cache can serve transaction thumbnails.
                var product = new ProductsDto
                {
                    ProductId = ProductThumbnailHelper.TransactionCacheProductId(item.Id),
                    ProductName = item.ProductName ?? string.Empty,
                    ProductImageString = item.ProductImageString,
                    HasCustomImage = true
                };

                // The lambda captures this item and writes the loaded image into its
                // ThumbnailSource.
                pairs.Add((product, source => item.ThumbnailSource = source));
            }

            if (pairs.Count == 0)
                return;

            foreach (var pair in pairs)
            {
                // Each handler is recorded so that ClearThumbnailBridges can remove it when the
                // next load resets the cache.
                var handler = ProductThumbnailHelper.WireThumbnailUpdates(pair.Product, pair.Apply);
                _thumbnailBridges.Add((pair.Product, handler));
            }

            await ProductThumbnailHelper.ApplyThumbnailsAsync(_productImageCache, pairs);
        }
        catch
        {
            // Thumbnails are optional; list remains usable without them.
        }
    }

    private void ClearThumbnailBridges()
    {
        foreach (var (product, handler) in _thumbnailBridges)
            ProductThumbnailHelper.UnwireThumbnailUpdates(product, handler);

        _thumbnailBridges.Clear();
    }

    private async Task LoadSummaryAsync()
    {
        // While offline, the previous summary stays unchanged.
        if (_connectivityState.IsOffline)
            return;

        try
        {
            var result = await _transactionService.GetSummaryAsync();
            if (result.Outcome == ApiCallOutcome.Success && result.Data != null)
                Summary = result.Data;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[Transactions] LoadSummaryAsync: {ex.Message}");
        }
    }

    /// <summary>Invalidates in-flight background loads so stale pages do not overwrite state.</summary>
    public void CancelBackgroundLoads()
    {
        // Bumping the generation makes every running loop and pending fetch discard its results at
        // its next check.
        Interlocked.Increment(ref _loadGeneration);
        _isFetchingRemainingPages = false;
    }
}
