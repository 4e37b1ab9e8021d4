// The device's web browser, a stand-in: fetches pages, follows redirects, and hands app-scheme links back to the app.
using Android.Content;

namespace Android.App
{
    public sealed class Browser
    {
        private const int MaxRedirects = 20;

        public string? CurrentUrl { get; private set; }
        public int StatusCode { get; private set; }
        public string? PageContent { get; private set; }
        public string? Error { get; private set; }

        // The latest navigation; completes when the page is loaded or the link went back to an app.
        public Task Navigation { get; private set; } = Task.CompletedTask;

        public Task Open(string url) => Navigation = NavigateAsync(url);

        private async Task NavigateAsync(string url)
        {
            // Cookies last for one navigation here, since each call makes a new handler. A real
            // browser keeps them between pages.
            using var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = true };
            using var client = new HttpClient(handler);
            var current = new System.Uri(url);
            Error = null;
            try
            {
                for (var i = 0; i <= MaxRedirects; i++)
                {
                    CurrentUrl = current.ToString();
                    using var response = await client.GetAsync(current).ConfigureAwait(false);
                    StatusCode = (int)response.StatusCode;
                    var location = response.Headers.Location;
                    if (StatusCode is >= 300 and < 400 && location is not null)
                    {
                        var next = location.IsAbsoluteUri ? location : new System.Uri(current, location);
                        if (next.Scheme is "http" or "https")
                        {
                            current = next;
                            continue;
                        }
                        OpenAppLink(location.IsAbsoluteUri ? location.OriginalString : next.ToString());
                        return;
                    }
                    PageContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return;
                }
                Error = "Too many redirects";
            }
            catch (Exception e)
            {
                Error = e.Message;
            }
        }

        // A link with another scheme opens the app whose activity declares it in an [IntentFilter].
        private void OpenAppLink(string link)
        {
            CurrentUrl = link;
            var intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(link));
            intent.AddFlags(ActivityFlags.NewTask);
            var target = DeviceState.ResolveActivity(intent);
            if (target is null)
            {
                Error = "No app handles " + link;
                return;
            }
            DeviceState.Post(() => DeviceState.LaunchActivity(target, intent));
        }
    }
}
