/*
 * Static hub that forwards an API error's status code and auth mode to every OnApiError
 * subscriber.
 */
using System.Net;

namespace MobApp.Services;

public static class ApiEvents
{
    public static event Action<HttpStatusCode, ApiService.ApiAuthMode>? OnApiError;

    public static void RaiseApiError(HttpStatusCode statusCode, ApiService.ApiAuthMode authMode = ApiService.ApiAuthMode.Anonymous)
    {
        OnApiError?.Invoke(statusCode, authMode);
    }
}
