/*
 * Holds back product image updates while a list scrolls and applies them once scrolling stops.
 * BeginScroll raises the shared IsScrolling flag, and TryDefer then queues each update in Pending
 * under Lock, keyed by product reference. Ending the scroll clears the flag and drains the queue,
 * either all at once or in timed chunks on the main thread. A shared generation counter lets a
 * newer flush stop an older staggered one, which hands its unapplied items back to the queue.
 */
using Shared.Products;

namespace MobApp.Utilities;

public static class ProductListScrollGate
{
    private const int FlushChunkSize = 3;
    private const int FlushChunkDelayMs = 16;
    public const double FlushIdleSeconds = 0.18;
    private static readonly object Lock = new();
    private static readonly List<(ProductsDto product, object? source, int sizeDip)> Pending = new();
    /// <summary>
    /// Bumped by every flush; a staggered flush compares it with its own value to notice that it
    /// has been superseded.
    /// </summary>
    private static int _flushGeneration;

    public static bool IsScrolling { get; private set; }

    public static void BeginScroll()
    {
        IsScrolling = true;
    }

    public static void EndScrollAndFlush()
    {
        // Incrementing here makes any staggered flush still running see a newer generation and
        // requeue its remaining items.
        Interlocked.Increment(ref _flushGeneration);
        ApplyBatch(TakePending(endScroll: true));
    }

    /// <summary>Финальный флаш после остановки скролла: порциями по FlushChunkSize с паузой FlushChunkDelayMs между ними.</summary>
    public static async Task EndScrollAndFlushStaggeredAsync(CancellationToken token = default)
    {
        var generation = Interlocked.Increment(ref _flushGeneration);
        var batch = TakePending(endScroll: true);
        if (batch.Count == 0)
            return;

        for (var i = 0; i < batch.Count; i++)
        {
            // Stops on cancellation, on a newer flush or on a resumed scroll, so a stale batch
            // never overwrites fresher work.
            if (token.IsCancellationRequested || generation != _flushGeneration || IsScrolling)
            {
                // Items from i onwards go back to the queue, where later updates for the same
                // product already queued win over these.
                Requeue(batch, i);
                return;
            }

            var item = batch[i];
            await MainThread.InvokeOnMainThreadAsync(() => ApplyOne(item));

            // Pauses after every third item but not after the last one: with 7 items the delays
            // come after items 3 and 6.
            if ((i + 1) % FlushChunkSize == 0 && i + 1 < batch.Count)
            {
                try
                {
                    await Task.Delay(FlushChunkDelayMs, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Ничего не теряем: оставшаяся часть batch вернётся в очередь
                    Requeue(batch, i + 1);
                    break;
                }
            }
        }
    }

    public static bool TryDefer(ProductsDto product, object? source, int sizeDip)
    {
        // Only products with a custom image and an already resolved source are deferred; false
        // means nothing was queued.
        if (!product.HasCustomImage || product.ResolvedImageSource is null)
            return false;
        if (!IsScrolling)
            return false;

        lock (Lock)
        {
            // Checked again under the lock because TakePending may have cleared the flag and
            // drained the queue since the first check.
            if (!IsScrolling)
                return false;

            // A repeat update for the same product object replaces the queued entry in place, so
            // only the latest source and size get applied.
            for (var i = 0; i < Pending.Count; i++)
            {
                if (!ReferenceEquals(Pending[i].product, product))
                    continue;
                Pending[i] = (product, source, sizeDip);
                return true;
            }

            Pending.Add((product, source, sizeDip));
            return true;
        }
    }

    private static List<(ProductsDto product, object? source, int sizeDip)> TakePending(bool endScroll)
    {
        lock (Lock)
        {
            if (endScroll)
                IsScrolling = false;

            var batch = Pending.ToList();
            Pending.Clear();
            return batch;
        }
    }

    private static void Requeue(
        List<(ProductsDto product, object? source, int sizeDip)> batch,
        int startIndex)
    {
        if (startIndex >= batch.Count)
            return;

        lock (Lock)
        {
            for (var i = startIndex; i < batch.Count; i++)
            {
                var item = batch[i];
                var replaced = false;
                for (var j = 0; j < Pending.Count; j++)
                {
                    if (!ReferenceEquals(Pending[j].product, item.product))
                        continue;
                    // The entry queued since this batch was taken is newer, so it stays.
                    replaced = true;
                    break;
                }

                if (!replaced)
                    Pending.Add(item);
            }
        }
    }

    private static void ApplyBatch(List<(ProductsDto product, object? source, int sizeDip)> batch)
    {
        foreach (var item in batch)
            ApplyOne(item);
    }

    private static void ApplyOne((ProductsDto product, object? source, int sizeDip) item)
    {
        // Reposts itself to the main thread when called from another thread, so callers on any
        // thread can use it.
        if (!MainThread.IsMainThread)
        {
            MainThread.BeginInvokeOnMainThread(() => ApplyOne(item));
            return;
        }

        var (product, source, sizeDip) = item;
        // Skips the assignments when the product already holds this exact source at this size.
        if (product.ResolvedImageSourceSizeDip == sizeDip && ReferenceEquals(product.ResolvedImageSource, source))
            return;

        product.ResolvedImageSource = source;
        product.ResolvedImageSourceSizeDip = sizeDip;
    }
}
