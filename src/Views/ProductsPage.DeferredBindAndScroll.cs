/*
 * Binds each sort's product collection to its list and grid views after a short delay, then
 * schedules cover images in waves and finally scrolls to the top or restores a saved position. A
 * shared generation counter (_bindGeneration) makes every bind step give up once a newer bind has
 * started, while _primaryBindInFlight and _itemsSourceDetachedForReload tell OnAppearing and the
 * collection-changed handler when to stay out of the way. The scroll handler locks image loading
 * through ProductListScrollGate, and an idle timer restarted on every scroll event flushes it
 * after the list settles. The remaining handlers cover the search box, the keyboard, safe-area
 * insets and the sort bar width.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Extensions.DependencyInjection;
using MobApp.Services;
using MobApp.Utilities;
using MobApp.ViewModels;
using Shared.Products;
using System.Collections.Specialized;


namespace MobApp.Views;

public partial class ProductsPage : BannerContentPage
{
    /// <summary>
    /// Idle timer for the most recent scroll event; each new FlushImagesWhenScrollIdleAsync call
    /// swaps it out and cancels the previous one, so only the timer of the last event can expire
    /// and flush.
    /// </summary>
    private CancellationTokenSource? _flushImagesCts;

    /// <summary>
    /// Naváže ItemsSource jednoho sortu se zpožděním a postupně naplánuje obrázky:
    /// nejdřív výchozí covery, potom vlastní covery po jednom. Po dokončení
    /// scrolluje nahoru, nebo obnoví uloženou pozici.
    /// </summary>
    private async Task BindSortItemsSourceDeferredAsync(
        ProductsViewModel.SortMode mode,
        bool scrollAfter)
    {
        // Each call takes a new generation, so any later call makes this one stale; every await
        // below is followed by a comparison against it.
        int gen = Interlocked.Increment(ref _bindGeneration);
        var preVm = BindingContext as ProductsViewModel;
        // Decided once, before any await, from the sort that is current when the bind starts; a
        // sort switch during the delays does not change it.
        bool isPrimary = preVm != null && mode == preVm.CurrentSort;

        // Marks the bind for the current sort as running, so OnAppearing skips its own bind and
        // image scheduling until this one finishes; the finally block of the newest bind clears it.
        if (isPrimary)
            _primaryBindInFlight = true;

        try
        {
            // Without a view model nothing can be bound, so the detached flag is cleared to keep
            // OnAppearing from waiting on a reload that never comes.
            if (BindingContext is not ProductsViewModel vm)
            {
                _itemsSourceDetachedForReload = false;
                return;
            }

            // Guard: sort už je navázaný a ItemsSource nebyl odpojen – jen naplánujeme obrázky,
            // ať nebindujeme stejnou kolekci dvakrát.
            if (_boundSorts.Contains(mode) && !_itemsSourceDetachedForReload)
            {
                // Already-bound path: only images are scheduled and the optional scroll runs; a
                // primary bind that is still the newest also triggers binding of the other sorts
                // and the local prefetch.
                ScheduleImagesForSort(vm, mode, schedulePrewarm: true);
                if (scrollAfter)
                    await DeferredScrollToTopAsync(200);

                if (isPrimary && gen == _bindGeneration)
                {
                    TryBindInactiveSorts(vm);
                    vm.SchedulePrefetchLocalSortsAfterPrimaryBind();
                }

                return;
            }

            var collection = CollectionForSort(vm, mode);
            int dip = vm.IsGridView ? GridCoverDip : ListCoverDip;
            bool silentSwap = vm.IsSilentListSwap;
            // Normal binds wait 120 ms before touching the views; a silent list swap binds at
            // once.
            await Task.Delay(silentSwap ? 0 : 120);

            if (gen != _bindGeneration)
                return;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (gen != _bindGeneration)
                    return;

                // Převzaté/starší ResolvedImageSource se načte nově až v dalších buňkách.
                foreach (ProductsDto product in collection)
                {
                    // Custom covers and entries without a source are cleared together with their
                    // size, so cells resolve them again at the current dip; default covers that
                    // already have a source keep it.
                    if (product.HasCustomImage || product.ResolvedImageSource == null)
                    {
                        product.ResolvedImageSource = null;
                        product.ResolvedImageSourceSizeDip = 0;
                    }
                }

                var (listView, gridView) = ViewsForSort(mode);
                // -1 turns off the remaining-items threshold, so setting the new source does not
                // raise incremental-load events.
                listView.RemainingItemsThreshold = -1;
                gridView.RemainingItemsThreshold = -1;

                // Both layouts share the same collection, so switching between list and grid needs
                // no rebind.
                listView.ItemsSource = collection;
                gridView.ItemsSource = collection;
                _boundSorts.Add(mode);
                _itemsSourceDetachedForReload = false;
                SyncActiveProductsView("deferred-bind");
            });

            // A newer bind started while this one was on the main thread; the views already hold
            // this collection, so its images are still scheduled before bailing out.
            if (gen != _bindGeneration)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                    ScheduleImagesForSort(vm, mode, schedulePrewarm: true));
                return;
            }

            // Gives the views time to lay out the new items before image work starts: 40 ms on a
            // silent swap, otherwise 250 ms.
            await Task.Delay(silentSwap ? 40 : 250);

            if (gen != _bindGeneration)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                    ScheduleImagesForSort(vm, mode, schedulePrewarm: true));
                return;
            }

            var cache = App.Services.GetRequiredService<IProductImageCacheService>();
            // The copy keeps the loops below stable if the observable collection changes while
            // this method awaits.
            var snapshot = collection.ToList();
            int imageStaggerMs = silentSwap ? 8 : 24;

            // Pokud list ještě scrolluje, ukončit scroll a vyprázdnit frontu obrázků.
            if (ProductListScrollGate.IsScrolling)
                ProductListScrollGate.EndScrollAndFlush();

            // Default covers are cheap and go in one batch; custom covers are fed one at a time in
            // the loop below.
            var defaults = snapshot.Where(p => !p.HasCustomImage).ToList();
            var customs = snapshot.Where(p => p.HasCustomImage).ToList();

            if (defaults.Count > 0)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                    cache.ScheduleResolvedImages(defaults, dip));
            }

            // Uživatelské covery jede stagger – bez toho by 80× FileStream+Resize spustily
            // většinu pracovních vláken hned po swapu a celý refresh by se načítal.
            for (int i = 0; i < customs.Count; i++)
            {
                // Checked before every item; for example 80 custom covers at 24 ms each spread
                // over about 1.9 s (640 ms at 8 ms on a silent swap), and a newer bind can cut
                // that short, in which case this mode's images are rescheduled the normal way.
                if (gen != _bindGeneration)
                {
                    await MainThread.InvokeOnMainThreadAsync(() =>
                        ScheduleImagesForSort(vm, mode, schedulePrewarm: true));
                    return;
                }

                var product = customs[i];
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // The generation may change between the check above and this callback running
                    // on the main thread, so it is checked again.
                    if (gen != _bindGeneration)
                        return;
                    cache.ScheduleResolvedImages(new[] { product }, dip);
                });

                await Task.Delay(imageStaggerMs);
            }

            // Prewarming uses the whole snapshot, defaults and customs together, at the same dip.
            if (gen == _bindGeneration)
                cache.WarmImageCache(snapshot, dip);
            else
                await MainThread.InvokeOnMainThreadAsync(() =>
                    ScheduleImagesForSort(vm, mode, schedulePrewarm: true));

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (gen != _bindGeneration)
                    return;
                SyncActiveProductsView("images-done");
            });

            if (scrollAfter)
            {
                await DeferredScrollToTopAsync(200);
            }
            else
            {
                // The pending index is consumed here, so it is restored at most once; 0 or less
                // means the list already starts at the top.
                int restoreIndex = vm.ConsumePendingRestoreScrollIndex();
                if (restoreIndex > 0)
                    await DeferredScrollToIndexHiddenAsync(restoreIndex, 40);
            }

            // Po dokončení primárního sortu navázat i ostatní sorty a naplánovat prefetch lokálních sortů.
            if (gen == _bindGeneration && isPrimary && BindingContext == vm)
            {
                // Also requires that the page still shows the same view model, since the binding
                // context could have been replaced during the scroll wait.
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    TryBindInactiveSorts(vm);
                    vm.SchedulePrefetchLocalSortsAfterPrimaryBind();
                });
            }
        }
        catch
        {
            // Any failure is swallowed; clearing the flag keeps OnAppearing from treating the
            // views as detached forever.
            _itemsSourceDetachedForReload = false;
        }
        finally
        {
            // Only the newest bind clears the flag; when an older primary bind finishes after a
            // newer one has started, the flag stays set for the newer one.
            if (isPrimary && gen == _bindGeneration)
                _primaryBindInFlight = false;

            // Pojistka: pokud je aktuální sort navázaný, znovu naplánovat jeho obrázky.
            if (isPrimary
                && BindingContext is ProductsViewModel doneVm
                && mode == doneVm.CurrentSort
                && _boundSorts.Contains(mode))
            {
                // Fallback for the current sort: posted without awaiting and without prewarm, it
                // runs even when the bind above returned early or failed, as long as the sort is
                // bound.
                MainThread.BeginInvokeOnMainThread(() =>
                    ScheduleImagesForSort(doneVm, mode, schedulePrewarm: false));
            }
        }
    }

    /// <summary>
    /// Jumps to a saved index while the view is invisible, so the user does not see the list move.
    /// </summary>
    private async Task DeferredScrollToIndexHiddenAsync(int index, int delayMs)
    {
        try
        {
            await Task.Delay(delayMs);
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                var cv = _activeProductsView;
                // The index is checked against the current Products count, because the collection
                // may have changed since the index was saved.
                if (cv == null || BindingContext is not ProductsViewModel vm || index < 0 || index >= vm.Products.Count)
                    return;
                try
                {
                    cv.Opacity = 0;
                    cv.ScrollTo(index, position: ScrollToPosition.Start, animate: false);
                }
                catch
                {
                    // A failed ScrollTo restores opacity at once instead of waiting for the second
                    // step.
                    cv.Opacity = 1;
                }
            });
            // The view stays hidden for 50 ms after the jump before it is shown again.
            await Task.Delay(50);
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (_activeProductsView != null)
                    _activeProductsView.Opacity = 1;
            });
        }
        catch
        {
            // Whatever failed above, the view must not stay at opacity 0.
            try
            {
                if (_activeProductsView != null)
                    _activeProductsView.Opacity = 1;
            }
            catch { }
        }
    }

    private async Task DeferredScrollToTopAsync(int delayMs)
    {
        try
        {
            await Task.Delay(delayMs);
            await MainThread.InvokeOnMainThreadAsync(() => ScrollActiveToTop(animate: false));
        }
        catch { }
    }

    private void OnSortBarScrollSizeChanged(object? sender, EventArgs e)
    {
        try
        {
            // Makes the sort bar content at least as wide as its scroll viewport; differences of
            // up to 0.5 are ignored to avoid rewriting the value for sub-unit changes.
            if (SortBarScroll.Width > 0 && Math.Abs(SortBarContent.MinimumWidthRequest - SortBarScroll.Width) > 0.5)
                SortBarContent.MinimumWidthRequest = SortBarScroll.Width;
        }
        catch { }
    }

    private void ScrollActiveToTop(bool animate = false)
    {
        try
        {
            var cv = _activeProductsView;
            // Nothing to scroll while the active view has no source.
            if (cv?.ItemsSource == null)
                return;

            cv.ScrollTo(0, position: ScrollToPosition.Start, animate: animate);
        }
        catch { }
    }

    /// <summary>
    /// Theme, insets and the appearing handler run first; binding and image work is then skipped
    /// whenever a bind is running or the source is detached for reload, since that bind does the
    /// work itself.
    /// </summary>
    protected override async void OnAppearing()
    {
        try
        {
            base.OnAppearing();
            PageLayoutHelper.ApplyThemePageBackground(this, Root);
            UpdatePageLayoutInsets();

            if (BindingContext is ProductsViewModel viewModel)
            {
                SyncActiveProductsView("appearing");

                // While the initial load is shown and the current sort was never bound, its views
                // are detached so stale items do not appear.
                if (viewModel.ShowInitialLoading && !_boundSorts.Contains(viewModel.CurrentSort))
                    DetachSortItemsSource(viewModel.CurrentSort);

                await viewModel.HandleAppearingAsync();
                _pendingScrollToTop = false;

                // Computed before EnsureSortBoundIfReady, so a bind made just below still counts
                // as new and gets prewarming.
                bool alreadyBoundAfterAppear = viewModel.Products.Count > 0
                    && _boundSorts.Contains(viewModel.CurrentSort)
                    && !_itemsSourceDetachedForReload
                    && !_primaryBindInFlight;

                if (!_primaryBindInFlight && !_itemsSourceDetachedForReload)
                    EnsureSortBoundIfReady(viewModel, viewModel.CurrentSort);

                if (!_primaryBindInFlight
                    && !_itemsSourceDetachedForReload
                    && _boundSorts.Contains(viewModel.CurrentSort))
                {
                    ScheduleImagesForSort(viewModel, viewModel.CurrentSort, schedulePrewarm: !alreadyBoundAfterAppear);
                }

                // An already bound sort needs no prefetch or download-status refresh.
                if (alreadyBoundAfterAppear)
                    return;

                // Prefetch of local sorts runs here only when no primary bind is running;
                // otherwise that bind schedules it when it finishes.
                if (viewModel.Products.Count > 0
                    && _boundSorts.Contains(viewModel.CurrentSort)
                    && !_primaryBindInFlight)
                {
                    viewModel.SchedulePrefetchLocalSortsAfterPrimaryBind();
                    _ = RefreshDownloadStatusSoonAsync(viewModel);
                }
                else if (viewModel.Products.Count > 0)
                {
                    _ = RefreshDownloadStatusSoonAsync(viewModel);
                }
            }
        }
        catch { }
    }

    private async Task RefreshDownloadStatusSoonAsync(ProductsViewModel viewModel)
    {
        try
        {
            // ConfigureAwait(false) lets the wait finish off the main thread; the context check is
            // repeated on the main thread because it can change in between.
            await Task.Delay(400).ConfigureAwait(false);
            if (!ReferenceEquals(BindingContext, viewModel))
                return;

            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                if (!ReferenceEquals(BindingContext, viewModel))
                    return;
                await viewModel.RefreshDownloadStatusForVisibleProductsAsync(forceNotify: false);
            });
        }
        catch { }
    }

    protected override void OnDisappearing()
    {
        try
        {
            base.OnDisappearing();
            // Bumping the scroll generation makes any pending idle timer skip its flush; the gate
            // is flushed directly instead.
            Interlocked.Increment(ref _scrollGeneration);
            _toggleCts?.Cancel();
            ProductListScrollGate.EndScrollAndFlush();
        }
        catch { }
    }

    protected override void OnBindingContextChanged()
    {
        try
        {
            base.OnBindingContextChanged();
            if (BindingContext is ProductsViewModel vm)
            {
                // Removing before adding keeps one handler per collection even when the same view
                // model is assigned again.
                vm.NewestProducts.CollectionChanged -= OnProductsCollectionChanged;
                vm.PurchasedProducts.CollectionChanged -= OnProductsCollectionChanged;
                vm.DownloadedProducts.CollectionChanged -= OnProductsCollectionChanged;
                vm.NewestProducts.CollectionChanged += OnProductsCollectionChanged;
                vm.PurchasedProducts.CollectionChanged += OnProductsCollectionChanged;
                vm.DownloadedProducts.CollectionChanged += OnProductsCollectionChanged;
            }
        }
        catch { }
    }

    /// <summary>
    /// Reaguje na změny kolekcí sortů: doplní chybějící bindy a při resetu
    /// nebo přidání na začátek si poznačí scroll nahoru.
    /// </summary>
    private void OnProductsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        try
        {
            if (BindingContext is not ProductsViewModel vm)
                return;

            // During a silent swap the current sort is bound only if it is not bound yet, and
            // other collections just try to bind their inactive sorts; no scroll flag is set.
            if (vm.IsSilentListSwap)
            {
                if (ReferenceEquals(sender, vm.Products))
                {
                    if (!_boundSorts.Contains(vm.CurrentSort))
                    {
                        EnsureSortBoundIfReady(vm, vm.CurrentSort);
                        ScheduleImagesForSort(vm, vm.CurrentSort, schedulePrewarm: true);
                    }
                }
                else
                {
                    TryBindInactiveSorts(vm);
                }

                return;
            }

            if (!ReferenceEquals(sender, vm.Products))
            {
                // Inaktivní sorty bindujeme po dokončení startu (TryBindInactiveSorts po bindu primárního sortu).
                if (e.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Reset)
                    TryBindInactiveSorts(vm);
                return;
            }

            // A reset or an insert at index 0 in the active collection means new items at the top,
            // so a scroll to the top is requested.
            if (e.Action == NotifyCollectionChangedAction.Reset)
                _pendingScrollToTop = true;

            if (e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex == 0)
                _pendingScrollToTop = true;
        }
        catch { }
    }

    private async Task DismissKeyboardAsync()
    {
        // On the main thread the focus is dropped directly; from other threads it is marshalled
        // there.
        if (MainThread.IsMainThread)
        {
            var focused = SearchEntry?.IsFocused == true ? SearchEntry : null;
            if (focused != null)
                focused.Unfocus();
            return;
        }

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            var focused = SearchEntry?.IsFocused == true ? SearchEntry : null;
            if (focused != null)
                focused.Unfocus();
        });
    }

    private void SearchEntry_Focused(object sender, FocusEventArgs e)
    {
        _isKeyboardOpen = true;
    }

    private void SearchEntry_TextChanged(object sender, TextChangedEventArgs e)
    {
        try
        {
            // Once set, OnCollectionViewScrolled returns before reporting the visible index or
            // closing the keyboard.
            _ignoreAutoScroll = true;

            bool entryHasText = !string.IsNullOrEmpty(e.NewTextValue);

            SearchIcon.IsVisible = !entryHasText;   // Lupa pouze když je prázdný text
            ClearIcon.IsVisible = entryHasText;     // X pouze při psaní
        }
        catch { }
    }

    private void OnClearSearchTapped(object sender, TappedEventArgs e)
    {
        try
        {
            // Focus is restored after clearing, so the keyboard stays available for a new query.
            this.SearchEntry.Text = string.Empty;
            this.SearchEntry.Focus();
        }
        catch { /* ignoruj chyby při čištění */ }
    }

    // Při scrollu aktivního listu zamknout načítání obrázků a po uklidnění je vyprázdnit
    private async void OnCollectionViewScrolled(object? sender, ItemsViewScrolledEventArgs e)
    {
        try
        {
            // Scroll events from the inactive sorts' views are ignored.
            if (sender != _activeProductsView)
                return;

            ProductListScrollGate.BeginScroll();
            // Every event restarts the idle timer; with events at 0, 100 and 200 ms only the timer
            // started at 200 ms can flush, FlushIdleSeconds after it.
            int gen = Interlocked.Increment(ref _scrollGeneration);
            _ = FlushImagesWhenScrollIdleAsync(gen);

            if (_ignoreAutoScroll)
                return;

            // Uložit první viditelný index pro navigaci zpětně z detailu produktu.
            if (BindingContext is ProductsViewModel vm)
                vm.ReportFirstVisibleItemIndex(e.FirstVisibleItemIndex);

            if (_isKeyboardOpen)
            {
                _isKeyboardOpen = false;
                await DismissKeyboardAsync();
            }
        }
        catch { }
    }

    private async Task FlushImagesWhenScrollIdleAsync(int generation)
    {
        const double imageIdleSeconds = ProductListScrollGate.FlushIdleSeconds;

        // The previous timer is taken out atomically, then cancelled and disposed; its awaiting
        // call ends in the TaskCanceledException handler without flushing.
        var previousCts = Interlocked.Exchange(ref _flushImagesCts, null);
        previousCts?.Cancel();
        previousCts?.Dispose();

        var cts = new CancellationTokenSource();
        _flushImagesCts = cts;

        var imageTask = Task.Delay(TimeSpan.FromSeconds(imageIdleSeconds), cts.Token);

        try
        {
            await imageTask;

            // A newer scroll or OnDisappearing has bumped the generation, so this flush is
            // skipped.
            if (generation != _scrollGeneration)
                return;

            ProductListScrollGate.EndScrollAndFlush();
        }
        catch (TaskCanceledException)
        {
            // Nový scroll – zamykáme dál, čekáme na klidný breather
        }
        finally
        {
            // Clears the field only if it still holds this call's source; a newer call's source is
            // left in place.
            if (ReferenceEquals(_flushImagesCts, cts))
                _flushImagesCts = null;

            cts.Dispose();
        }
    }

    protected override void OnSafeAreaInsetsChanged()
    {
        try
        {
            UpdatePageLayoutInsets();
        }
        catch { }
    }

    private void UpdatePageLayoutInsets()
    {
        try
        {
            // Both the content padding and the six end spacers (list and grid for each of the
            // three sorts) are recomputed, so the same method serves appearing and safe-area
            // changes.
            MainContentGrid.Padding = PageLayoutHelper.GetContentChromePadding(10, 0);
            PageLayoutHelper.ApplyScrollEndSpacer(NewestListScrollEndSpacer);
            PageLayoutHelper.ApplyScrollEndSpacer(PurchasedListScrollEndSpacer);
            PageLayoutHelper.ApplyScrollEndSpacer(DownloadedListScrollEndSpacer);
            PageLayoutHelper.ApplyScrollEndSpacer(NewestGridScrollEndSpacer);
            PageLayoutHelper.ApplyScrollEndSpacer(PurchasedGridScrollEndSpacer);
            PageLayoutHelper.ApplyScrollEndSpacer(DownloadedGridScrollEndSpacer);
            PageLayoutHelper.ApplyTabBarFadeOverlay(TabBarFade);
            PageLayoutHelper.ApplyFloatingTabBarMargin(TabBar);
        }
        catch { }
    }

}
