using MobApp.Models;
using MobApp.Services;
using MobApp.Utilities;
using MobApp.ViewModels;
using Android.Text;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.ApplicationModel;
using System.Runtime.CompilerServices;

namespace MobApp.Views;

public partial class ProductsPage
{
    private async Task HideSoftKeyboardAsync()
    {
        try
        {
            // Android: drop focus from the search field first.
            SearchEntry?.Unfocus();

            // Small delay to let the InputMethodManager settle after unfocus.
            await Task.Delay(50);

            var activity = Platform.CurrentActivity;
            // Activity or service may be null; each step is null-conditional so the hide simply
            // does nothing then.
            var imm = activity?.GetSystemService(Android.Content.Context.InputMethodService)
                as Android.Views.InputMethods.InputMethodManager;
            imm?.HideSoftInputFromWindow(
                activity?.Window?.DecorView?.WindowToken,
                Android.Views.InputMethods.HideSoftInputFlags.None);
        }
        catch
        {
            // Best-effort only; fall back to a plain Unfocus().
            try { SearchEntry?.Unfocus(); } catch { }
        }
    }

    /// <summary>
    /// Runs after a scroll gesture; flushes held list updates only if no newer gesture bumped
    /// _scrollGeneration during the wait.
    /// </summary>
    private async Task FlushDeferredProductListUpdatesIfIdleAsync(int generation)
    {
        try
        {
            // Wait in the background and then re-check that no new list
            // movement arrived before flushing.
            try
            {
                await Task.Delay(180).ConfigureAwait(false);
                // A changed generation means a newer gesture started within the 180 ms, so this
                // call quietly gives up and leaves the flush to that gesture.
                if (generation != Volatile.Read(ref _scrollGeneration))
                    return;
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // Checked again on the main thread, because a gesture can start between the background
            // check and the main-thread hop.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // If the user touched/scrolled again while we were waiting for
                // the main thread, do nothing and let that newer gesture win.
                if (generation != Volatile.Read(ref _scrollGeneration))
                    return;

                await ProductListScrollGate.EndScrollAndFlushStaggeredAsync();
            });
        }
        catch
        {
            // swallow — best-effort; the next genuine scroll-idle will retry
        }
    }
}
