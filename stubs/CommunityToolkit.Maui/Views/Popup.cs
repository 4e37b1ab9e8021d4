// Stand-in for CommunityToolkit.Maui.Views.Popup / Popup<T>: a ContentView shown over a page until it closes.
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui.Views;

public class Popup : ContentView
{
    public static readonly BindableProperty CanBeDismissedByTappingOutsideOfPopupProperty =
        BindableProperty.Create(nameof(CanBeDismissedByTappingOutsideOfPopup), typeof(bool), typeof(Popup), true);

    TaskCompletionSource<object?>? _closing;

    public bool CanBeDismissedByTappingOutsideOfPopup
    {
        get => (bool)GetValue(CanBeDismissedByTappingOutsideOfPopupProperty);
        set => SetValue(CanBeDismissedByTappingOutsideOfPopupProperty, value);
    }

    public event EventHandler? Opened;
    public event EventHandler? Closed;

    Page? _hostPage;

    public Task CloseAsync(CancellationToken token = default) => CloseWithResultAsync(null);

    protected Task CloseWithResultAsync(object? result)
    {
        var closing = _closing;
        var host = _hostPage;
        if (closing is null || host is null)
            return Task.CompletedTask;

        _closing = null;
        _hostPage = null;
        PopupStack.Remove(this);
        Closed?.Invoke(this, EventArgs.Empty);
        host.RemoveLogicalChild(this);
        closing.TrySetResult(result);
        return Task.CompletedTask;
    }

    /// <summary>Shows the popup over <paramref name="page"/>; completes with the close result when it closes.</summary>
    internal Task<object?> ShowOver(Page page)
    {
        if (_closing is not null)
            throw new InvalidOperationException("The popup is already shown.");

        _closing = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var closing = _closing.Task;
        _hostPage = page;
        PopupStack.Push(this);
        page.AddLogicalChild(this);
        Opened?.Invoke(this, EventArgs.Empty);
        return closing;
    }
}

public class Popup<T> : Popup
{
    public Task CloseAsync(T result, CancellationToken token = default) => CloseWithResultAsync(result);
}

/// <summary>The popups shown on the device, the last one topmost.</summary>
public static class PopupStack
{
    static readonly List<Popup> _shown = new();

    public static IReadOnlyList<Popup> Shown
    {
        get { lock (_shown) return _shown.ToArray(); }
    }

    internal static void Push(Popup popup)
    {
        lock (_shown) _shown.Add(popup);
    }

    internal static void Remove(Popup popup)
    {
        lock (_shown) _shown.Remove(popup);
    }

    /// <summary>The device's back key, once the activity's handlers let it pass: the topmost popup closes if it can be
    /// dismissed, as its popup page does on a phone; true when a popup was shown, so the press goes no further.</summary>
    public static bool BackPressed()
    {
        if (Shown.LastOrDefault() is not { } top)
            return false;
        if (top.CanBeDismissedByTappingOutsideOfPopup)
            _ = top.CloseAsync();
        return true;
    }
}
