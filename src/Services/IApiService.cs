using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using MobApp.Models;
using MobApp.Utilities;

namespace MobApp.Services;

/// <summary>
/// StatusCode is absent for failures that never got a response, so callers must not rely on it to
/// classify those.
/// </summary>
public readonly struct ApiGetResult<T>
{
    public ApiCallOutcome Outcome { get; init; }
    public T? Data { get; init; }

    /// <summary>آخرین HTTP status که از سرور برگشت; برای Network/Timeout null.</summary>
    public HttpStatusCode? StatusCode { get; init; }
}

public static class ApiErrorMessages
{
    public const string Offline = "اتصال اینترنت برقرار نیست.\nپس از اتصال دوباره تلاش کنید.";
    public const string ServerUnreachable = "سرور پاسخ نداد.\nلطفاً دوباره تلاش کنید.";
    public const string Unauthorized = "نشست شما معتبر نیست. لطفاً دوباره وارد شوید.";
    public const string Generic = "خطا در ارتباط با سرور.\nلطفاً دوباره تلاش کنید.";
    public const string PullToRetryOffline = "اتصال اینترنت برقرار نیست.\nپس از اتصال، صفحه را بکشید تا دوباره تلاش شود.";
    public const string PullToRetryFailed = "بارگذاری ممکن نشد.\nصفحه را بکشید تا دوباره تلاش کنید.";

    /// <summary>
    /// Cancelled gets the offline message, and any outcome not listed falls to Generic.
    /// </summary>
    public static string FromOutcome(ApiCallOutcome outcome) =>
        outcome switch
        {
            ApiCallOutcome.NetworkError => Offline,
            ApiCallOutcome.Unauthorized => Unauthorized,
            ApiCallOutcome.ServerError => ServerUnreachable,
            ApiCallOutcome.Cancelled => Offline, // treat as offline-ish to be safe
            _ => Generic
        };

    /// <summary>
    /// خروجی API را به پیام نهایی کاربر تبدیل می‌کند و وقتی دستگاه آفلاین تشخیص داده شود
    /// (<see cref="ConnectivityStateService"/>) هر NetworkError/ServerError/Cancelled را به
    /// <see cref="Offline"/> تبدیل می‌کند تا پیام «سرور پاسخ نداد» گمراه‌کننده نمایش داده نشود.
    /// Unauthorized هرگز در این شاخه عوض نمی‌شود.
    /// </summary>
    public static string FromOutcomeForDisplay(ApiCallOutcome outcome)
    {
        // The offline check runs first. Only NetworkError, ServerError and Cancelled are
        // rewritten, so Unauthorized and other outcomes keep their own message even when offline.
        bool offlineCandidate = ConnectivityStateService.IsEffectivelyOfflineForUserMessaging() &&
            outcome is ApiCallOutcome.NetworkError or ApiCallOutcome.ServerError or ApiCallOutcome.Cancelled;
        return offlineCandidate ? Offline : FromOutcome(outcome);
    }

    /// <summary>
    /// نگاشت خطای <see cref="ApiService.ApiError"/> به پیام کاربر؛ Timeout و Server هر دو «سرور پاسخ نداد» می‌گیرند
    /// و Network پیام آفلاین.
    /// </summary>
    public static string FromApiError(ApiService.ApiError error) =>
        error switch
        {
            ApiService.ApiError.Network => Offline,
            ApiService.ApiError.Timeout => ServerUnreachable,
            ApiService.ApiError.Server => ServerUnreachable,
            ApiService.ApiError.Unauthorized => Unauthorized,
            _ => Generic
        };

    /// <summary>
    /// برای کشیدن برای تازه‌سازی در صفحه‌هایی که داده با GET ناموفق خام می‌رسد
    /// (<see cref="ApiGetResult{T}"/>): وقتی دستگاه آفلاین تشخیص داده شده یا
    /// خطا از جنس شبکه است، پیام «اینترنت ... پس از اتصال، صفحه را بکشید» می‌گیرد؛
    /// وگرنه پیام عمومی «بارگذاری ممکن نشد، بکشید تا دوباره تلاش کنید».
    /// </summary>
    public static string PullToRetryFromOutcome(ApiCallOutcome outcome, bool isOffline) =>
        (isOffline || outcome == ApiCallOutcome.NetworkError)
            ? PullToRetryOffline
            : PullToRetryFailed;
}
