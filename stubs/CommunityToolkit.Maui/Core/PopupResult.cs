// Stand-in for CommunityToolkit.Maui.Core's popup results (IPopupResult, IPopupResult<T>).
namespace CommunityToolkit.Maui.Core;

public interface IPopupResult
{
    bool WasDismissedByTappingOutsideOfPopup { get; }
}

public interface IPopupResult<out T> : IPopupResult
{
    T? Result { get; }
}

public record PopupResult(bool WasDismissedByTappingOutsideOfPopup) : IPopupResult;

public record PopupResult<T>(T? Result, bool WasDismissedByTappingOutsideOfPopup)
    : PopupResult(WasDismissedByTappingOutsideOfPopup), IPopupResult<T>;
