// Stand-in for CommunityToolkit.Maui.Extensions' ShowPopupAsync on a Page.
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui.Extensions;

public static class PopupExtensions
{
    /// <summary>
    /// Ignores options and token and never reports dismissal by tapping outside, unlike the
    /// toolkit.
    /// </summary>
    public static async Task<IPopupResult> ShowPopupAsync(this Page page, View view, PopupOptions? options = null, CancellationToken token = default)
    {
        await AsPopup(view).ShowOver(page);
        return new PopupResult(false);
    }

    public static async Task<IPopupResult<T>> ShowPopupAsync<T>(this Page page, View view, PopupOptions? options = null, CancellationToken token = default)
    {
        var result = await AsPopup(view).ShowOver(page);
        return new PopupResult<T>(result is T typed ? typed : default, false);
    }

    static Popup AsPopup(View view) => view as Popup ?? new Popup { Content = view };
}
