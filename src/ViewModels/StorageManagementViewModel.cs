/*
 * Lists downloaded product files with their sizes, lets the user select some and delete them, and
 * keeps the selection count and bytes-to-free in step with the list. LoadAsync starts a new
 * generation and a new cancellation source, then PopulateItemsAsync builds items on the thread
 * pool from the downloaded ids and the cached purchase list, prepares and wires thumbnails, and
 * swaps the Items collection on the main thread. Each later step checks IsLoadStale, so an older
 * load stops applying results once a newer load or CancelBackgroundLoads has run. Items missing
 * from the purchase cache get placeholder names; while online, the purchase cache is refreshed and
 * the list rebuilt to resolve them. The constructor subscribes to playback and storage-change
 * events, and Detach removes those subscriptions and all item and thumbnail handlers.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using MobApp.Models;
using MobApp.Services;
using MobApp.Utilities;
using MobApp.Views.Popups;
using Shared.Products;

namespace MobApp.ViewModels;

public class StorageManagementViewModel : BindableObject
{
    /// <summary>
    /// Thumbnails attach 200 ms after a load. Above 12 items they are scheduled one per main-thread
    /// call with 24 ms between them, so 13 items add 12 × 24 = 288 ms of gaps after the initial
    /// wait.
    /// </summary>
    private const int ThumbnailAttachDelayMs = 200;
    private const int ThumbnailStaggerDelayMs = 24;
    private const int ThumbnailStaggerThreshold = 12;

    private readonly IFileStorageService _fileStorageService;
    private readonly IJsonCacheService _jsonCacheService;
    private readonly IProductImageCacheService _productImageCache;
    private readonly IPurchasedProductsCacheService _purchasedProductsCache;
    private readonly ConnectivityStateService _connectivityState;
    private readonly PlaybackStateService _playbackState;

    private bool _isLoading = true;
    private bool _isDeleting;
    private long _totalUsedBytes;
    private int _selectedCount;
    private long _selectedBytesToFree;
    /// <summary>
    /// Incremented by every LoadAsync and CancelBackgroundLoads. A load whose captured value no
    /// longer matches is stale and stops applying its results.
    /// </summary>
    private int _loadGeneration;
    private CancellationTokenSource? _loadCts;
    private CancellationTokenSource? _downloadsChangedCts;
    /// <summary>
    /// Each handler returned by WireThumbnailUpdates is kept with its product, so
    /// ClearThumbnailBridges can unwire it before a rebuild or on Detach.
    /// </summary>
    private readonly List<(ProductsDto Product, PropertyChangedEventHandler Handler)> _thumbnailBridges = [];
    /// <summary>
    /// This list is replaced whole and never changed in place. ScheduleThumbnailsAsync copies the
    /// reference into a local, so a later reset leaves the list it is iterating intact.
    /// </summary>
    private List<(ProductsDto Product, Action<ImageSource?> Assign)> _thumbnailPairs = [];

    public ObservableCollection<DownloadedStorageItem> Items { get; } = [];

    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            _isLoading = value;
            OnPropertyChanged(nameof(IsLoading));
            OnPropertyChanged(nameof(ShowEmptyState));
        }
    }

    public bool IsDeleting
    {
        get => _isDeleting;
        set
        {
            _isDeleting = value;
            OnPropertyChanged(nameof(IsDeleting));
            OnPropertyChanged(nameof(CanDelete));
        }
    }

    public long TotalUsedBytes
    {
        get => _totalUsedBytes;
        set
        {
            _totalUsedBytes = value;
            OnPropertyChanged(nameof(TotalUsedBytes));
            OnPropertyChanged(nameof(TotalUsedDisplay));
        }
    }

    public string TotalUsedDisplay => FileSizeHelper.FormatBytes(TotalUsedBytes);

    public int SelectedCount
    {
        get => _selectedCount;
        set
        {
            _selectedCount = value;
            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(DeleteButtonText));
            OnPropertyChanged(nameof(CanDelete));
        }
    }

    public long SelectedBytesToFree
    {
        get => _selectedBytesToFree;
        set
        {
            _selectedBytesToFree = value;
            OnPropertyChanged(nameof(SelectedBytesToFree));
            OnPropertyChanged(nameof(DeleteButtonText));
        }
    }

    /// <summary>
    /// Stays false while loading, so the empty message shows only after a finished load that left
    /// Items empty.
    /// </summary>
    public bool ShowEmptyState => !IsLoading && Items.Count == 0;

    public bool CanDelete => SelectedCount > 0 && !IsDeleting;

    /// <summary>
    /// With nothing selected a fixed label is returned. Otherwise the label carries the count and
    /// FormatBytes of the byte total, for example 3 selected items summing 1,572,864 bytes.
    /// </summary>
    public string DeleteButtonText
    {
        get
        {
            if (SelectedCount <= 0)
                return "آزادسازی موارد انتخاب‌شده";

            var freeDisplay = FileSizeHelper.FormatBytes(SelectedBytesToFree);
            return $"آزادسازی {SelectedCount} مورد ({freeDisplay})";
        }
    }

    public Command LoadCommand { get; }
    public Command SelectAllCommand { get; }
    public Command<DownloadedStorageItem> ToggleSelectionCommand { get; }

    public StorageManagementViewModel(
        IFileStorageService fileStorageService,
        IJsonCacheService jsonCacheService,
        IProductImageCacheService productImageCache,
        IPurchasedProductsCacheService purchasedProductsCache,
        ConnectivityStateService connectivityState,
        PlaybackStateService playbackState)
    {
        _fileStorageService = fileStorageService;
        _jsonCacheService = jsonCacheService;
        _productImageCache = productImageCache;
        _purchasedProductsCache = purchasedProductsCache;
        _connectivityState = connectivityState;
        _playbackState = playbackState;
        LoadCommand = new Command(async () => await LoadAsync());
        SelectAllCommand = new Command(ToggleSelectAll);
        ToggleSelectionCommand = new Command<DownloadedStorageItem>(ToggleSelection);
        // The event sources hold references to this view model until Detach removes both handlers.
        _playbackState.PlaybackChanged += OnPlaybackChanged;
        LocalStorageEvents.DownloadsChanged += OnDownloadsChanged;
    }

    /// <summary>
    /// Raising the generation makes every in-flight load stale even where the token is not checked.
    /// Cancelling also ends awaits that take the token. The source is disposed by the next
    /// LoadAsync or left for it.
    /// </summary>
    public void CancelBackgroundLoads()
    {
        Interlocked.Increment(ref _loadGeneration);
        _loadCts?.Cancel();
    }

    public async Task LoadAsync()
    {
        // The new generation is captured before the old source is cancelled, so the previous load
        // fails its staleness checks by token and by generation.
        var loadGen = Interlocked.Increment(ref _loadGeneration);
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = new CancellationTokenSource();
        var token = _loadCts.Token;

        IsLoading = true;
        try
        {
            await PopulateItemsAsync(loadGen, token).ConfigureAwait(false);

            // Not awaited, so IsLoading clears without waiting for the thumbnail delay.
            if (!IsLoadStale(loadGen, token))
                _ = ScheduleThumbnailsAsync(loadGen, token);
        }
        finally
        {
            // Only the newest load clears IsLoading, so a stale load that ends late cannot hide
            // the indicator of a newer load still running.
            if (loadGen == _loadGeneration)
            {
                IsLoading = false;
                OnPropertyChanged(nameof(ShowEmptyState));
            }
        }

        // Placeholder names are resolved only for the current load, only when stubs remain, and
        // only while online. This is not awaited, so LoadAsync returns as soon as the local list
        // is shown.
        if (IsLoadStale(loadGen, token) || !ContainsStubItems() || _connectivityState.IsOffline)
            return;

        _ = RefreshStubNamesAsync(loadGen, token);
    }

    /// <summary>
    /// Gets the user id and refreshes the purchase cache, then rebuilds the list if placeholder
    /// names remain. A missing or non-positive user id stops it. Cancellation is swallowed.
    /// </summary>
    private async Task RefreshStubNamesAsync(int loadGen, CancellationToken token)
    {
        try
        {
            var userId = await _fileStorageService.GetCurrentUserIdAsync().ConfigureAwait(false);
            if (!userId.HasValue || userId.Value <= 0 || IsLoadStale(loadGen, token))
                return;

            await _purchasedProductsCache.EnsurePurchasedCacheFreshAsync(userId.Value, token).ConfigureAwait(false);

            // Checked again because another rebuild may already have resolved the placeholders
            // during the cache refresh.
            if (IsLoadStale(loadGen, token) || !ContainsStubItems())
                return;

            // Runs with the same generation and token, so this rebuild counts as part of the load
            // that started it.
            await PopulateItemsAsync(loadGen, token).ConfigureAwait(false);

            if (!IsLoadStale(loadGen, token))
                _ = ScheduleThumbnailsAsync(loadGen, token);
        }
        catch (OperationCanceledException)
        {
            // ignore
        }
    }

    private async Task PopulateItemsAsync(int loadGen, CancellationToken token)
    {
        // Old thumbnail handlers are unwired first, so products from the previous build stop
        // pushing images into items that are about to be replaced.
        ClearThumbnailBridges();

        // Playback state is refreshed and read on the main thread before the background build, and
        // every item is compared against this one id.
        var playingProductId = await MainThread.InvokeOnMainThreadAsync(() =>
        {
            _playbackState.RefreshFromLiveState();
            return _playbackState.CurrentlyPlayingProductId;
        });

        // Listing files, loading the cache and building items all run on the thread pool, away
        // from the UI thread.
        var buildResult = await Task.Run(async () =>
        {
            var ids = await _fileStorageService.GetDownloadedProductIdsAsync().ConfigureAwait(false);
            var purchasedCache = await _jsonCacheService
                .LoadAsync<PurchasedProductsCache>("purchased_products")
                .ConfigureAwait(false);
            // Duplicate ProductId values in the cached purchase list keep their first entry. If
            // the cache is missing, an empty map is used and every item becomes a stub.
            var purchasedById = purchasedCache?.Products?.DistinctBy(p => p.ProductId).ToDictionary(p => p.ProductId)
                                ?? new Dictionary<int, ProductsDto>();

            var items = new List<DownloadedStorageItem>();
            long total = 0;

            foreach (var id in ids)
            {
                // Files with a size of zero or less are skipped and left out of the total, so an
                // empty file never appears in the list.
                var size = _fileStorageService.GetFileSizeBytes(id);
                if (size <= 0)
                    continue;

                total += size;
                var isPlaying = playingProductId == id;

                if (purchasedById.TryGetValue(id, out var product))
                {
                    items.Add(new DownloadedStorageItem
                    {
                        ProductId = id,
                        ProductName = product.ProductName,
                        ProductImageString = product.ProductImageLocalPath ?? product.ProductImageString ?? string.Empty,
                        FileSizeBytes = size,
                        IsCurrentlyPlaying = isPlaying
                    });
                    continue;
                }

                // A placeholder item named with its id. IsStubProductName recognises it by this
                // exact prefix, so both texts must change together.
                items.Add(new DownloadedStorageItem
                {
                    ProductId = id,
                    ProductName = $"محصول دانلودشده #{id}",
                    ProductImageString = string.Empty,
                    FileSizeBytes = size,
                    IsCurrentlyPlaying = isPlaying
                });
            }

            // Largest files come first and ties go by ascending id. For example, 5 MB with id 9, 5
            // MB with id 2 and 1 MB with id 4 are ordered 2, 9, 4.
            var sorted = items.OrderByDescending(i => i.FileSizeBytes).ThenBy(i => i.ProductId).ToList();
            // Separate ProductsDto copies feed the thumbnail helper, which can update their image
            // fields. Those paths are copied back into the items after preparation.
            var thumbnailProducts = sorted.Select(i => new ProductsDto
            {
                ProductId = i.ProductId,
                ProductName = i.ProductName,
                ProductImageString = i.ProductImageString
            }).ToList();

            var thumbnailPairs = new List<(ProductsDto Product, Action<ImageSource?> Assign)>();
            var productsById = thumbnailProducts.ToDictionary(p => p.ProductId);
            // Each Assign closure captures its own item, so an image resolved for a copy lands in
            // that item's ThumbnailSource.
            foreach (var item in sorted)
            {
                if (productsById.TryGetValue(item.ProductId, out var p))
                    thumbnailPairs.Add((p, source => item.ThumbnailSource = source));
            }

            return (Items: sorted, TotalBytes: total, ThumbnailPairs: thumbnailPairs,
                ProductsById: productsById);
        }).ConfigureAwait(false);

        if (IsLoadStale(loadGen, token))
            return;

        // Thumbnail paths are prepared for every pair at list size before any handler is wired.
        // The token lets a newer load abort this step.
        await ProductThumbnailHelper.PrepareThumbnailPathsAsync(
            _productImageCache,
            buildResult.ThumbnailPairs,
            ProductThumbnailHelper.ListThumbnailSizeDip,
            token).ConfigureAwait(false);

        if (IsLoadStale(loadGen, token))
            return;

        // Stored only after the staleness check, so a stale build never replaces the pairs of the
        // current one.
        _thumbnailPairs = buildResult.ThumbnailPairs;

        foreach (var (product, assign) in buildResult.ThumbnailPairs)
        {
            var handler = ProductThumbnailHelper.WireThumbnailUpdates(product, assign);
            _thumbnailBridges.Add((product, handler));
        }

        // Copies the prepared paths back into the items, again preferring the local path.
        foreach (var item in buildResult.Items)
        {
            if (buildResult.ProductsById.TryGetValue(item.ProductId, out var p))
                item.ProductImageString = p.ProductImageLocalPath ?? p.ProductImageString ?? string.Empty;
        }

        // Items is swapped on the main thread. Staleness is checked again inside, because this
        // dispatch can run after a newer load has started.
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            if (IsLoadStale(loadGen, token))
                return;

            // Old items are unsubscribed before clearing, so discarded items can no longer change
            // the selection totals.
            foreach (var item in Items)
                item.PropertyChanged -= OnItemPropertyChanged;

            Items.Clear();
            foreach (var item in buildResult.Items)
            {
                item.PropertyChanged += OnItemPropertyChanged;
                Items.Add(item);
            }

            TotalUsedBytes = buildResult.TotalBytes;
            // Totals are recomputed from the new collection, so selections on replaced items no
            // longer count.
            RecalculateSelectionTotals();
        });
    }

    private async Task ScheduleThumbnailsAsync(int loadGen, CancellationToken token)
    {
        try
        {
            await Task.Delay(ThumbnailAttachDelayMs, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (IsLoadStale(loadGen, token))
            return;

        var pairs = _thumbnailPairs;
        if (pairs.Count == 0)
            return;

        // For example, 12 pairs go out in one main-thread call, while 13 are sent one at a time
        // with a delay between each.
        if (pairs.Count > ThumbnailStaggerThreshold)
        {
            for (var i = 0; i < pairs.Count; i++)
            {
                if (IsLoadStale(loadGen, token))
                    return;

                // A per-iteration copy is needed because the lambda runs later and the for-loop
                // variable is shared across iterations.
                var index = i;
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    if (IsLoadStale(loadGen, token))
                        return;

                    ProductThumbnailHelper.ScheduleThumbnailImages(
                        _productImageCache,
                        [pairs[index]],
                        ProductThumbnailHelper.ListThumbnailSizeDip);
                }).ConfigureAwait(false);

                // No delay is added after the last pair.
                if (i + 1 < pairs.Count)
                {
                    try
                    {
                        await Task.Delay(ThumbnailStaggerDelayMs, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                }
            }

            return;
        }

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            if (IsLoadStale(loadGen, token))
                return;

            ProductThumbnailHelper.ScheduleThumbnailImages(
                _productImageCache,
                pairs,
                ProductThumbnailHelper.ListThumbnailSizeDip);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// A load is stale once its token is cancelled or its generation is no longer the latest.
    /// </summary>
    private bool IsLoadStale(int loadGen, CancellationToken token) =>
        token.IsCancellationRequested || loadGen != _loadGeneration;

    /// <summary>
    /// Debounced by 150 ms: each notification cancels the pending check, so a burst of
    /// notifications leads to one check. DeleteSelectedAsync removes items before it notifies, so
    /// its own notification normally finds matching id sets and causes no reload.
    /// </summary>
    private async void OnDownloadsChanged()
    {
        _downloadsChangedCts?.Cancel();
        _downloadsChangedCts?.Dispose();
        _downloadsChangedCts = new CancellationTokenSource();
        var token = _downloadsChangedCts.Token;

        try
        {
            await Task.Delay(150, token)
                .ConfigureAwait(false);
            if (token.IsCancellationRequested || IsDeleting)
                return;

            var newIds = await _fileStorageService.GetDownloadedProductIdsAsync().ConfigureAwait(false);
            // Only the id sets are compared, so ids in a different order, or size changes under
            // the same ids, do not trigger a reload.
            var newSet = newIds.ToHashSet();

            var currentIds = await MainThread.InvokeOnMainThreadAsync(() =>
                Items.Select(i => i.ProductId).ToHashSet()).ConfigureAwait(false);

            if (newSet.SetEquals(currentIds))
                return;

            await LoadAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // ignore
        }
    }

    private bool ContainsStubItems() =>
        Items.Any(i => IsStubProductName(i.ProductName));

    /// <summary>
    /// Matches the prefix of the placeholder name built in PopulateItemsAsync, compared ordinally.
    /// </summary>
    private static bool IsStubProductName(string name) =>
        name.StartsWith("محصول دانلودشده #", StringComparison.Ordinal);

    private void OnPlaybackChanged()
    {
        // Every item's playing flag is recomputed on the main thread from the playback service,
        // instead of trusting the id read at load time.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            foreach (var item in Items)
                item.IsCurrentlyPlaying = _playbackState.IsPlaying(item.ProductId);
        });
    }

    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(DownloadedStorageItem.IsSelected))
            return;

        RecalculateSelectionTotals();
    }

    /// <summary>
    /// Only items that are both selected and selectable count. For example, selected selectable
    /// items of 2 MB and 3 MB plus a selected non-selectable 10 MB item give a count of 2 and 5 MB.
    /// </summary>
    private void RecalculateSelectionTotals()
    {
        var count = 0;
        long bytes = 0;

        foreach (var item in Items)
        {
            if (!item.IsSelected || !item.IsSelectable)
                continue;

            count++;
            bytes += item.FileSizeBytes;
        }

        SelectedCount = count;
        SelectedBytesToFree = bytes;
    }

    private void ToggleSelectAll()
    {
        var selectable = Items.Where(i => i.IsSelectable).ToList();
        if (selectable.Count == 0)
            return;

        // If any selectable item is unselected, all become selected; otherwise all are cleared.
        // With 3 selectable items and 2 selected, one press selects all 3 and the next clears
        // them.
        var shouldSelectAll = selectable.Any(i => !i.IsSelected);
        foreach (var item in selectable)
            item.IsSelected = shouldSelectAll;
    }

    private void ToggleSelection(DownloadedStorageItem? item)
    {
        if (item is null || !item.IsSelectable)
            return;

        item.IsSelected = !item.IsSelected;
    }

    /// <summary>
    /// Returns false when nothing is selected, a delete is running, or the popup is declined.
    /// Returns true once deletion has run. The popup's Result is read after ShowPopupAsync
    /// completes.
    /// </summary>
    public async Task<bool> ConfirmAndDeleteSelectedAsync(Page hostPage)
    {
        if (SelectedCount <= 0 || IsDeleting)
            return false;

        var confirmation = new CustomAlertPopup(
            "حذف فایل",
            "این فایل(ها) از حافظه گوشی حذف می‌شوند. برای پخش دوباره نیاز به دانلود مجدد و اتصال اینترنت خواهید داشت. آیا مطمئن هستید؟",
            true,
            true,
            "بله",
            "خیر");

        await hostPage.ShowPopupAsync(
            confirmation,
            new PopupOptions
            {
                PageOverlayColor = Colors.Black.WithAlpha(0.7f)
            });

        if (!confirmation.Result)
            return false;

        await DeleteSelectedAsync();
        return true;
    }

    private async Task DeleteSelectedAsync()
    {
        // The targets are taken again from the items themselves, using the same rule as the
        // totals, rather than from SelectedCount.
        var toDelete = Items.Where(i => i.IsSelected && i.IsSelectable).ToList();
        if (toDelete.Count == 0)
            return;

        IsDeleting = true;
        try
        {
            foreach (var item in toDelete)
            {
                _fileStorageService.DeleteFileIfExists(item.ProductId);
                // Unsubscribed before removal, so removing these items does not trigger a
                // recalculation for each one.
                item.PropertyChanged -= OnItemPropertyChanged;
            }

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                foreach (var item in toDelete)
                    Items.Remove(item);

                // The total is rebuilt from the remaining items instead of subtracting the deleted
                // sizes.
                TotalUsedBytes = Items.Sum(i => i.FileSizeBytes);
                RecalculateSelectionTotals();
                OnPropertyChanged(nameof(ShowEmptyState));
            });

            // Raised after the list is updated, so this instance's own debounced check sees
            // matching ids.
            LocalStorageEvents.NotifyDownloadsChanged();
        }
        finally
        {
            // Runs in finally so the delete button becomes usable again even if a deletion throws.
            IsDeleting = false;
        }
    }

    private void ClearThumbnailBridges()
    {
        foreach (var bridge in _thumbnailBridges)
            ProductThumbnailHelper.UnwireThumbnailUpdates(bridge.Product, bridge.Handler);
        _thumbnailBridges.Clear();
        // Pairs are reset together with the bridges, so a pending ScheduleThumbnailsAsync that
        // reads the field afterwards finds nothing to attach.
        _thumbnailPairs = [];
    }

    public void Detach()
    {
        // Stops in-flight loads first, so none of them repopulates Items after the handlers below
        // are removed.
        CancelBackgroundLoads();
        LocalStorageEvents.DownloadsChanged -= OnDownloadsChanged;
        _downloadsChangedCts?.Cancel();
        _downloadsChangedCts?.Dispose();
        _downloadsChangedCts = null;
        _playbackState.PlaybackChanged -= OnPlaybackChanged;
        ClearThumbnailBridges();
        foreach (var item in Items)
            item.PropertyChanged -= OnItemPropertyChanged;
    }
}
