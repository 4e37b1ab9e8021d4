/*
 * Serves a remote media file to a local player over loopback HTTP by byte range, keeping every
 * byte fetched from upstream in a temporary cache file and feeding that file, in order, into an
 * encryption write session. StartAsync has to run first: it builds the HTTP client and cache file,
 * binds a port, resolves the total length and only then starts the accept loop and the encryption
 * pump. Player requests are served from the cache, by waiting on a fetch already under way, or by
 * a new ranged upstream fetch that writes to the player and the cache at once. The pump pulls
 * large ranges ahead with retries. The cached and in-flight interval lists are shared under
 * _cacheLock, each cache write releases _cacheGrewSignal to wake waiters, and _upstreamStartLock
 * lets only one upstream request at a time wait for its headers.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using MobApp.Services;

namespace MobApp.Platforms.Android.Services;

/// <summary>
/// Локальный HTTP-прокси на 127.0.0.1:49200–49300: отдаёт медиа по HTTP Range,
/// кэширует полученные из remote байты на диске и в фоне передаёт их в шифрование.
/// </summary>
public sealed class LocalMediaProxyServer : IDisposable
{
    // ========== Константы ==========
    private const int PortStart = 49200;
    /// <summary>
    /// Inclusive upper bound, so BindFreePort tries 101 ports in all.
    /// </summary>
    private const int PortEnd = 49300;
    /// <summary>
    /// Delay between checks in ServeFromGrowingCacheAsync while another fetch is still filling the
    /// requested bytes.
    /// </summary>
    private const int GrowingCachePollMs = 40;
    /// <summary>Размер чанка фонового шифрования — 256 KiB.</summary>
    private const int EncryptChunkSize = 262144;
    /// <summary>Размер большого упреждающего fetch фоновой цепочки (8 MiB).</summary>
    private const int PumpLargeFetchSize = 8 * 1024 * 1024;
    /// <summary>
    /// If the contiguous cached end has not grown for this long, EnsureCacheRangeAsync stops
    /// waiting on other fetches and issues its own.
    /// </summary>
    private const int StallMilliseconds = 700;
    /// <summary>
    /// How long an upstream request may take to send its headers while it holds the start lock.
    /// </summary>
    private const int UpstreamHeadersTimeoutMs = 8000;

    private readonly IEncryptionService _encryptionService;
    /// <summary>
    /// Passed to CreateEncryptWriteSession to name the encrypted output.
    /// </summary>
    private readonly string _fileId;

    // ========== Состояние сервера ==========
    private int Port { get; set; }

    /// <summary>
    /// Port is 0 until StartAsync binds one, so this address is usable only after StartAsync
    /// returns.
    /// </summary>
    public string LocalMediaUrl => $"http://127.0.0.1:{Port}/media";

    public string CacheFilePath => _cachePath;

    /// <summary>
    /// Receives (cached bytes, total length), with length 0 while the total is unknown; it is
    /// raised from the pump and from request tasks, and any exception it throws is swallowed.
    /// </summary>
    public Action<long, long> OnCacheProgressChanged { get; set; }
    /// <summary>
    /// Raised once by the pump after the session completes; it never fires when the total length
    /// was unknown at startup.
    /// </summary>
    public Action OnFullyEncrypted { get; set; }

    /// <summary>
    /// Вызывается, когда продолжать скачивание нельзя (исчерпаны повторы фонового источника).
    /// </summary>
    public Action<string> OnFatalDownloadError { get; set; }

    private string _remoteUrl = string.Empty;
    private HttpListener? _listener;
    private HttpClient? _httpClient;
    private CancellationTokenSource? _cts;
    private Task? _listenTask;
    private Task? _encryptTask;

    // Файл кэша на диске.
    private string? _cachePath;
    private FileStream? _cacheStream;
    /// <summary>
    /// -1 means unknown; only ResolveContentLengthAsync sets it, and every serving or pumping path
    /// needs it to be positive.
    /// </summary>
    private long _contentLength = -1;

    /// <summary>Отмеченные интервалы [start, endExclusive) которые реально прилетели из HTTP и записаны на диск.</summary>
    private readonly List<(long Start, long End)> _cachedRanges = new();
    /// <summary>
    /// Guards _cacheStream, _cachedRanges and _inFlightFetches together, so a fetch can check the
    /// cache and register itself in one step.
    /// </summary>
    private readonly object _cacheLock = new();

    /// <summary>Интервалы запросов к серверу, которые сейчас выполняются (не записали ещё в _cachedRanges).</summary>
    private readonly List<(long Start, long EndExclusive)> _inFlightFetches = new();
    /// <summary>
    /// Held from sending an upstream request until its headers or body stream arrive; body reading
    /// happens outside it, so several bodies can stream at once.
    /// </summary>
    private readonly SemaphoreSlim _upstreamStartLock = new(1, 1);
    /// <summary>
    /// Counts cache writes: each WriteToCache releases it once, and waiters use it to recheck the
    /// cache instead of sleeping blindly.
    /// </summary>
    private readonly SemaphoreSlim _cacheGrewSignal = new(0, int.MaxValue);

    /// <summary>
    /// Longest single wait on _cacheGrewSignal in EnsureCacheRangeAsync before it rechecks for a
    /// stall.
    /// </summary>
    private const int CacheWaitPollMs = 200;
    /// <summary>
    /// Failures allowed per fetch size before EnsureCacheRangeAsync switches to small fetches or
    /// gives up.
    /// </summary>
    private const int MaxFetchAttempts = 3;
    private const int PermanentFailDelayMs = 1000;

    /// <summary>Сколько байт от начала файла уже передано в шифрование.</summary>
    private long _encryptionCursor;
    private bool _disposed;
    /// <summary>
    /// Set to 1 through Interlocked.Exchange so OnFatalDownloadError fires at most once.
    /// </summary>
    private int _fatalNotified;

    /// <summary>
    /// Takes only the first range of a header; either number may be empty, and since the pattern is
    /// not anchored it matches anywhere in the value.
    /// </summary>
    private static readonly Regex RangeRegex = new(
        @"bytes=(\d*)-(\d*)",
        RegexOptions.Compiled);

    public LocalMediaProxyServer(IEncryptionService encryptionService, string fileId)
    {
        _encryptionService = encryptionService;
        _fileId = fileId;
    }

    /// <summary>
    /// knownContentLength is used only when upstream reports no length. The client and cache file
    /// must exist before ResolveContentLengthAsync, which returns early without a client, and the
    /// length must be settled before the pump starts, which quits when the length is unknown.
    /// </summary>
    public async Task StartAsync(string remoteStreamUrl, long knownContentLength = 0,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        _remoteUrl = remoteStreamUrl;
        _contentLength = -1;
        _encryptionCursor = 0;
        // Timeout is infinite so long body reads are not cut off; each wait for upstream headers
        // is bounded by its own token instead.
        _httpClient = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = Timeout.InfiniteTimeSpan,
            PooledConnectionIdleTimeout = Timeout.InfiniteTimeSpan,
            MaxConnectionsPerServer = 6
        })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        // A fresh GUID name keeps two proxy instances from sharing a cache file.
        _cachePath = Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory,
            $"media_proxy_{Guid.NewGuid():N}.bin");
        // Opened read-write for both serving and caching; FileShare.Read lets other readers open
        // it through CacheFilePath.
        _cacheStream = new FileStream(
            _cachePath,
            FileMode.Create,
            FileAccess.ReadWrite,
            FileShare.Read,
            bufferSize: 64 * 1024,
            FileOptions.Asynchronous);

        _listener = new HttpListener();
        // Passed by ref because a failed bind closes the listener and BindFreePort puts a new one
        // in _listener.
        Port = BindFreePort(ref _listener);

        await ResolveContentLengthAsync(knownContentLength, cancellationToken).ConfigureAwait(false);
        // Pre-sizing the file lets ranges be written at any offset in any order.
        if (_contentLength > 0)
        {
            lock (_cacheLock)
            {
                _cacheStream!.SetLength(_contentLength);
            }
        }

        // Linked to the caller's token so either an outside cancellation or Dispose stops both
        // loops and all request handling.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _listenTask = Task.Run(() => ListenLoopAsync(_cts.Token));
        _encryptTask = Task.Run(() => RunEncryptionPumpAsync(_cts.Token));
        // Sends an initial (0, length) report before any byte is cached.
        ReportCacheProgress();
    }

    /// <summary>
    /// Each step swallows its own exceptions so later steps still run. The listener is stopped
    /// before waiting on the loops so GetContextAsync fails and the accept loop exits, and the
    /// cache stream is cleared under _cacheLock so concurrent cache readers see null and throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        try
        {
            _cts?.Cancel();
        }
        catch
        {
        }

        try
        {
            if (_listener?.IsListening == true)
            {
                _listener.Stop();
            }
        }
        catch
        {
        }

        try
        {
            _listener?.Close();
        }
        catch
        {
        }

        _listener = null;

        // Waits up to 750 ms for each loop; a loop still running after that is left to finish on
        // its own.
        ObserveShutdown(_listenTask, "ListenLoop");
        ObserveShutdown(_encryptTask, "EncryptPump");

        try
        {
            // Extra release wakes any waiter still blocked on the signal before it is disposed.
            _cacheGrewSignal.Release();
        }
        catch
        {
        }

        try
        {
            _httpClient?.Dispose();
        }
        catch
        {
        }

        _httpClient = null;

        lock (_cacheLock)
        {
            try
            {
                _cacheStream?.Dispose();
            }
            catch
            {
            }

            _cacheStream = null;
        }

        try
        {
            _upstreamStartLock.Dispose();
        }
        catch
        {
        }

        try
        {
            _cacheGrewSignal.Dispose();
        }
        catch
        {
        }

        try
        {
            _cts?.Dispose();
        }
        catch
        {
        }

        // The cache file is deleted, so CacheFilePath is only useful before Dispose.
        if (!string.IsNullOrEmpty(_cachePath) && File.Exists(_cachePath))
        {
            try
            {
                File.Delete(_cachePath);
            }
            catch
            {
            }
        }
    }

    private static void ObserveShutdown(Task? task, string name)
    {
        if (task == null)
        {
            return;
        }

        try
        {
            // Wait throws AggregateException if the task faults within the window, which the catch
            // below absorbs.
            if (!task.Wait(TimeSpan.FromMilliseconds(750)) && !task.IsCompleted)
            {
                // For a task still running, the continuation reads Exception if it later faults,
                // so the fault is observed rather than left unobserved.
                task.ContinueWith(
                    static t => _ = t.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);
            }
        }
        catch (AggregateException)
        {
        }
        catch
        {
        }
    }

    /// <summary>
    /// Encrypts the file strictly from byte 0 upward. For a 600 KiB file the chunks are 0–256 KiB,
    /// 256–512 KiB and 512–600 KiB (88 KiB). Cancellation ends it silently without CompleteAsync;
    /// any other exception raises the fatal callback once.
    /// </summary>
    private async Task RunEncryptionPumpAsync(CancellationToken ct)
    {
        if (_contentLength <= 0)
        {
            return;
        }

        // The session is disposed on every exit, including cancellation and failure.
        await using var session =
            _encryptionService.CreateEncryptWriteSession(_fileId);

        var buffer = new byte[EncryptChunkSize];
        try
        {
            while (_encryptionCursor < _contentLength)
            {
                ct.ThrowIfCancellationRequested();

                var chunkEnd = Math.Min(_encryptionCursor + EncryptChunkSize, _contentLength);
                // May fetch up to 8 MiB ahead, so most later chunks are already cached when
                // reached.
                await EnsureCacheRangeAsync(_encryptionCursor, chunkEnd, ct).ConfigureAwait(false);

                var cachedEnd = GetContiguousCachedEnd(_encryptionCursor);
                // Nothing cached at the cursor even after EnsureCacheRangeAsync returned, so it
                // waits for the next cache write.
                if (cachedEnd <= _encryptionCursor)
                {
                    await _cacheGrewSignal.WaitAsync(ct).ConfigureAwait(false);
                    continue;
                }

                // Bounded by EncryptChunkSize, so the cast to int is safe and the chunk fits the
                // buffer.
                var chunkLen = (int)Math.Min(cachedEnd - _encryptionCursor, EncryptChunkSize);
                ReadFromCache(_encryptionCursor, buffer, chunkLen);
                await session.WriteAsync(buffer.AsMemory(0, chunkLen), ct).ConfigureAwait(false);

                // Only this pump advances the cursor, and ReportCacheProgress counts it as
                // progress.
                _encryptionCursor += chunkLen;
                ReportCacheProgress();
            }

            await session.CompleteAsync(ct).ConfigureAwait(false);
            OnFullyEncrypted?.Invoke();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            NotifyFatalDownloadError(ex.Message);
        }
    }

    private void NotifyFatalDownloadError(string reason)
    {
        // Whichever caller gets here first wins; later failures are dropped.
        if (Interlocked.Exchange(ref _fatalNotified, 1) != 0)
        {
            return;
        }

        try
        {
            OnFatalDownloadError?.Invoke(reason);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns once [start, endExclusive) is cached. While another fetch is filling the range or
    /// its prefix keeps growing, it waits; otherwise it fetches from the contiguous end itself.
    /// Each fetch size gets three attempts: after the third failure of 8 MiB fetches it switches to
    /// 256 KiB fetches after a pause, and after the third failure of those it raises the fatal
    /// callback and rethrows.
    /// </summary>
    private async Task EnsureCacheRangeAsync(long start, long endExclusive, CancellationToken ct)
    {
        // Starting below any possible end makes the first pass count as growth and start the stall
        // clock.
        var lastSeenCachedEnd = -1L;
        var lastGrowthTick = Environment.TickCount64;
        var fetchAttempts = 0;
        var preferSmallFetch = false;

        while (!IsFullyCached(start, endExclusive))
        {
            ct.ThrowIfCancellationRequested();

            var contiguousEnd = GetContiguousCachedEnd(start);
            if (contiguousEnd >= endExclusive)
            {
                return;
            }

            if (contiguousEnd > lastSeenCachedEnd)
            {
                lastSeenCachedEnd = contiguousEnd;
                lastGrowthTick = Environment.TickCount64;
            }

            var stalled = Environment.TickCount64 - lastGrowthTick >= StallMilliseconds;
            // Someone else is filling the range when an upstream fetch overlaps it or its cached
            // prefix is growing; a stall ends that trust.
            var waitingForUpstreamInFlight =
                (OverlapsInFlight(start, endExclusive) || contiguousEnd > start) && !stalled;

            if (waitingForUpstreamInFlight)
            {
                try
                {
                    // Wakes on the next cache write or after 200 ms, whichever comes first.
                    await _cacheGrewSignal.WaitAsync(
                        TimeSpan.FromMilliseconds(CacheWaitPollMs), ct).ConfigureAwait(false);
                }
                catch (ObjectDisposedException)
                {
                    // Disposal releases and then disposes the semaphore, so this counts as
                    // cancellation rather than an error.
                    throw new OperationCanceledException(ct);
                }

                continue;
            }

            // Starts past the already cached prefix. Example: start 0, cached [0, 3 MiB), length
            // 20 MiB, large mode fetches [3 MiB, 11 MiB).
            var fetchStart = contiguousEnd > start ? contiguousEnd : start;
            var fetchEnd = preferSmallFetch
                ? Math.Min(fetchStart + EncryptChunkSize, _contentLength)
                : Math.Min(fetchStart + PumpLargeFetchSize, _contentLength);
            // Falls back to the requested end when fetchStart is at or past the total length.
            if (fetchEnd <= fetchStart)
            {
                fetchEnd = Math.Min(endExclusive, _contentLength);
            }

            try
            {
                // forceOwnFetch makes it register and fetch even when an overlapping fetch is in
                // flight; Stream.Null means bytes only go to the cache.
                await FetchAndServeAsync(Stream.Null, fetchStart, fetchEnd, ct, forceOwnFetch: true)
                    .ConfigureAwait(false);
                fetchAttempts = 0;
            }
            catch (IncompleteRangeFetchException)
            {
                fetchAttempts++;
                if (fetchAttempts < MaxFetchAttempts)
                {
                    continue;
                }

                if (!preferSmallFetch)
                {
                    preferSmallFetch = true;
                    fetchAttempts = 0;
                    await Task.Delay(PermanentFailDelayMs, ct).ConfigureAwait(false);
                    continue;
                }

                NotifyFatalDownloadError($"range fetch permanently failed for bytes {fetchStart}-{fetchEnd - 1}");
                throw;
            }
            catch (Exception ex) when ((ex is HttpRequestException or IOException or TaskCanceledException)
                && !ct.IsCancellationRequested)
            {
                fetchAttempts++;
                if (fetchAttempts >= MaxFetchAttempts)
                {
                    if (!preferSmallFetch)
                    {
                        preferSmallFetch = true;
                        fetchAttempts = 0;
                        await Task.Delay(PermanentFailDelayMs, ct).ConfigureAwait(false);
                    }
                    else
                    {
                        NotifyFatalDownloadError($"upstream fetch failed: {ex.Message}");
                        throw;
                    }
                }

                // Pauses between retries; on the switch to small fetches this runs right after the
                // earlier pause, so that wait is two seconds.
                await Task.Delay(PermanentFailDelayMs, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Thrown when an upstream body ends before the promised byte count; the bytes that did arrive
    /// stay in the cache.
    /// </summary>
    private sealed class IncompleteRangeFetchException : Exception
    {
        public long Start { get; }
        public long EndExclusive { get; }
        public long BytesReceived { get; }
        public long BytesExpected { get; }

        public IncompleteRangeFetchException(long start, long endExclusive, long received, long expected)
            : base($"Incomplete range fetch {start}-{endExclusive - 1}: got {received}/{expected} bytes.")
        {
            Start = start;
            EndExclusive = endExclusive;
            BytesReceived = received;
            BytesExpected = expected;
        }
    }

    /// <summary>
    /// Returns the first port where Start succeeds, and throws once all 101 fail.
    /// </summary>
    private static int BindFreePort(ref HttpListener listener)
    {
        // Ports are tried in order 49200..49300 inclusive; a listener whose Start failed is closed
        // for good, so the next attempt takes a new one with only its own address.
        for (var port = PortStart; port <= PortEnd; port++)
        {
            listener.Prefixes.Clear();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                listener.Start();
                return port;
            }
            catch (HttpListenerException)
            {
                try
                {
                    if (listener.IsListening)
                    {
                        listener.Stop();
                    }
                }
                catch
                {
                }

                listener = new HttpListener();
            }
        }

        throw new InvalidOperationException("No free loopback port in range 49200-49300.");
    }

    // ========== HTTP: приём подключений и Range ==========
    private async Task ListenLoopAsync(CancellationToken ct)
    {
        // Ends on cancellation, once the listener is gone or stopped, or on the listener's
        // disposal-type exceptions; any other accept error is skipped and accepting goes on.
        while (!ct.IsCancellationRequested)
        {
            // Read once per pass because Dispose sets the field to null.
            var listener = _listener;
            if (listener is null || !listener.IsListening)
            {
                break;
            }

            HttpListenerContext? context = null;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (HttpListenerException)
            {
                break;
            }
            catch (InvalidOperationException)
            {
                break;
            }
            catch (Exception)
            {
                if (ct.IsCancellationRequested || _disposed)
                {
                    break;
                }

                continue;
            }

            // A connection accepted during shutdown is aborted instead of served.
            if (ct.IsCancellationRequested || _disposed)
            {
                try
                {
                    context.Response.Abort();
                }
                catch
                {
                }

                break;
            }

            // Обработка запроса в фоне, чтобы сразу принимать следующее подключение.
            // Each request runs on its own task, so a long-running body does not block accepting
            // the player's next range request.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Errors are ignored here because HandleRequestAsync already tries to answer
                    // 500 itself.
                    await HandleRequestAsync(context, ct).ConfigureAwait(false);
                }
                catch
                {
                }
            });
        }
    }

    /// <summary>
    /// Answers only GET and HEAD on /media. For "bytes=100-" on a 1000-byte file it sends 206 with
    /// Content-Range bytes 100-999/1000 and 900 bytes; without a Range header it sends 200 with the
    /// whole file.
    /// </summary>
    private async Task HandleRequestAsync(HttpListenerContext context, CancellationToken ct)
    {
        var request = context.Request;
        var response = context.Response;

        try
        {
            if (request.Url?.AbsolutePath is not ("/media" or "/media/"))
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
                response.Close();
                return;
            }

            var method = request.HttpMethod?.ToUpperInvariant();
            if (method is not ("GET" or "HEAD"))
            {
                response.StatusCode = (int)HttpStatusCode.MethodNotAllowed;
                response.Close();
                return;
            }

            // A length that could not be resolved at startup is tried again on each request, with
            // no fallback size.
            if (_contentLength <= 0)
            {
                await ResolveContentLengthAsync(0, ct).ConfigureAwait(false);
            }

            if (_contentLength <= 0)
            {
                response.StatusCode = (int)HttpStatusCode.ServiceUnavailable;
                response.Close();
                return;
            }

            var start = 0L;
            var requestedEndInclusive = _contentLength - 1;
            var hasRange = false;
            var rangeHeader = request.Headers["Range"];
            if (!string.IsNullOrEmpty(rangeHeader))
            {
                var match = RangeRegex.Match(rangeHeader);
                if (match.Success)
                {
                    hasRange = true;
                    if (match.Groups[1].Length > 0)
                    {
                        // A number too large for long makes Parse throw, which ends in the 500
                        // answer below.
                        start = long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                    }

                    if (match.Groups[2].Length > 0)
                    {
                        requestedEndInclusive = long.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                        // "bytes=-500" asks for the file's last 500 bytes.
                        if (match.Groups[1].Length == 0)
                        {
                            // Suffix form: with 1000 bytes, "bytes=-500" becomes 500–999; a suffix
                            // longer than the file goes negative and is clamped to 0 below.
                            start = _contentLength - requestedEndInclusive;
                            requestedEndInclusive = _contentLength - 1;
                        }
                    }
                    else
                    {
                        requestedEndInclusive = _contentLength - 1;
                    }
                }
            }

            // An out-of-range start is clamped rather than answered with 416: "bytes=5000-" on a
            // 1000-byte file serves only byte 999.
            start = Math.Clamp(start, 0, _contentLength - 1);
            requestedEndInclusive = Math.Clamp(requestedEndInclusive, start, _contentLength - 1);
            var responseLength = requestedEndInclusive - start + 1;

            // The exact length is announced up front, so the body must deliver exactly
            // responseLength bytes.
            response.SendChunked = false;
            response.ContentType = "application/octet-stream";
            response.AddHeader("Accept-Ranges", "bytes");
            response.ContentLength64 = responseLength;

            if (hasRange)
            {
                response.StatusCode = (int)HttpStatusCode.PartialContent;
                response.AddHeader("Content-Range", $"bytes {start}-{requestedEndInclusive}/{_contentLength}");
            }
            else
            {
                response.StatusCode = (int)HttpStatusCode.OK;
            }

            // HEAD gets the same status and headers without a body.
            if (method == "HEAD")
            {
                response.Close();
                return;
            }

            var endExclusive = requestedEndInclusive + 1;
            await ServeBodyAsync(response.OutputStream, start, endExclusive, ct).ConfigureAwait(false);
            response.OutputStream.Close();
            response.Close();
        }
        catch (Exception)
        {
            // Once headers have gone out this may fail; any such failure is swallowed.
            try
            {
                response.StatusCode = (int)HttpStatusCode.InternalServerError;
                response.Close();
            }
            catch
            {
            }
        }
    }

    // ========== HTTP: отдача запрошенного окна Range ==========
    private async Task ServeBodyAsync(Stream output, long start, long endExclusive, CancellationToken ct)
    {
        // Picks one of three sources: the cache alone, the cache as another fetch fills it, or a
        // fresh upstream fetch.
        if (IsFullyCached(start, endExclusive))
        {
            await WriteFromCacheAsync(output, start, endExclusive - start, ct).ConfigureAwait(false);
            return;
        }

        // Part of the window is cached, or an upstream fetch covers it, so it follows the cache as
        // it grows.
        if (OverlapsInFlight(start, endExclusive) || GetContiguousCachedEnd(start) > start)
        {
            await ServeFromGrowingCacheAsync(output, start, endExclusive, ct).ConfigureAwait(false);
            return;
        }

        // Nothing known about this window, so it fetches it while streaming the bytes to the
        // player and the cache.
        await FetchAndServeAsync(output, start, endExclusive, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies whatever cached run starts at the current position, waits 40 ms while an in-flight
    /// fetch overlaps the rest, and fetches the remainder itself once nothing covers it. Example:
    /// for 0–1000 with [0, 300) cached and 300–800 in flight, it writes 0–300 and then polls until
    /// more arrives.
    /// </summary>
    private async Task ServeFromGrowingCacheAsync(Stream output, long start, long endExclusive, CancellationToken ct)
    {
        var position = start;
        while (position < endExclusive)
        {
            ct.ThrowIfCancellationRequested();
            // Checked each pass so a request still waiting here stops after Dispose.
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(LocalMediaProxyServer));
            }

            var contiguousEnd = GetContiguousCachedEnd(position);
            if (contiguousEnd > position)
            {
                var len = Math.Min(contiguousEnd, endExclusive) - position;
                await WriteFromCacheAsync(output, position, len, ct).ConfigureAwait(false);
                position += len;
            }
            else if (!OverlapsInFlight(position, endExclusive))
            {
                // Serves the rest itself and returns, as FetchAndServeAsync writes all remaining
                // bytes.
                await FetchAndServeAsync(output, position, endExclusive, ct).ConfigureAwait(false);
                return;
            }
            else
            {
                await Task.Delay(GrowingCachePollMs, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Tries HEAD first, then a GET for byte 0 only, reading the total from Content-Range (bytes
    /// 0-0/N gives N) or else from Content-Length. Any error, including the 8 s timeout, is
    /// swallowed; the fallback is used only when upstream gave nothing, and with neither the length
    /// is left as it was.
    /// </summary>
    private async Task ResolveContentLengthAsync(long apiFallbackSize, CancellationToken ct)
    {
        if (_httpClient is null)
        {
            return;
        }

        long? serverLength = null;

        try
        {
            // Inside the outer try, so cancellation while waiting is swallowed too; Release runs
            // only after the lock was actually taken.
            await _upstreamStartLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // The lock is held until headers arrive, so a silent upstream is given up on after
                // a while rather than blocking every later fetch.
                using var headersTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                headersTimeout.CancelAfter(UpstreamHeadersTimeoutMs);
                using var head = new HttpRequestMessage(HttpMethod.Head, _remoteUrl);
                using var headResponse =
                    await _httpClient.SendAsync(head, HttpCompletionOption.ResponseHeadersRead, headersTimeout.Token)
                        .ConfigureAwait(false);
                if (headResponse.IsSuccessStatusCode &&
                    headResponse.Content.Headers.ContentLength is > 0)
                {
                    serverLength = headResponse.Content.Headers.ContentLength.Value;
                }
                else
                {
                    using var probe = new HttpRequestMessage(HttpMethod.Get, _remoteUrl);
                    probe.Headers.Range = new RangeHeaderValue(0, 0);

                    using var probeResponse =
                        await _httpClient.SendAsync(probe, HttpCompletionOption.ResponseHeadersRead, headersTimeout.Token)
                            .ConfigureAwait(false);

                    // Content-Range holds the total size, whereas Content-Length of a 0-0 reply is
                    // just its body length.
                    if (probeResponse.Content.Headers.ContentRange?.Length is > 0)
                    {
                        serverLength = probeResponse.Content.Headers.ContentRange.Length.Value;
                    }
                    else if (probeResponse.Content.Headers.ContentLength is > 0)
                    {
                        serverLength = probeResponse.Content.Headers.ContentLength.Value;
                    }
                }
            }
            finally
            {
                _upstreamStartLock.Release();
            }
        }
        catch
        {
        }

        if (serverLength is > 0)
        {
            _contentLength = serverLength.Value;
            return;
        }

        if (apiFallbackSize > 0)
        {
            _contentLength = apiFallbackSize;
        }
    }

    /// <summary>
    /// Decides under _cacheLock whether the range is already cached, being fetched by someone else,
    /// or its own to fetch, registering it in the same step so two callers cannot both start it.
    /// For a real fetch it holds the start lock only until headers arrive, then streams the body to
    /// the player first and the cache second, and unregisters in finally whatever the outcome.
    /// </summary>
    private async Task FetchAndServeAsync(Stream output, long start, long endExclusive, CancellationToken ct,
        bool forceOwnFetch = false)
    {
        bool waitForInFlight;
        var registered = false;
        lock (_cacheLock)
        {
            if (IsFullyCachedNoLock(start, endExclusive))
            {
                waitForInFlight = false;
            }
            else if (!forceOwnFetch && OverlapsInFlightNoLock(start, endExclusive))
            {
                waitForInFlight = true;
            }
            else
            {
                _inFlightFetches.Add((start, endExclusive));
                registered = true;
                waitForInFlight = false;
            }
        }

        // The range may have been fully cached since the check under the lock.
        if (waitForInFlight || IsFullyCached(start, endExclusive))
        {
            // An entry registered above goes too, as the finally below removes it for a real fetch.
            if (registered)
            {
                UnregisterInFlight(start, endExclusive);
            }

            if (!IsFullyCached(start, endExclusive))
            {
                await ServeFromGrowingCacheAsync(output, start, endExclusive, ct).ConfigureAwait(false);
                return;
            }

            if (output != Stream.Null)
            {
                await WriteFromCacheAsync(output, start, endExclusive - start, ct).ConfigureAwait(false);
            }

            return;
        }

        HttpResponseMessage? responseMessage = null;
        Stream? source = null;
        try
        {
            if (_httpClient is null)
            {
                throw new InvalidOperationException("Proxy HTTP client is not ready.");
            }

            // Serialises the request-and-headers phase among all upstream requests.
            await _upstreamStartLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Another fetch may have filled the range while this one waited for the lock.
                if (!IsFullyCached(start, endExclusive))
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, _remoteUrl);
                    // RangeHeaderValue takes an inclusive end, hence the minus one.
                    request.Headers.Range = new RangeHeaderValue(start, endExclusive - 1);
                    // A stalled upstream times out here (a TaskCanceledException that the retries
                    // count) instead of holding the start lock for good.
                    using var headersTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    headersTimeout.CancelAfter(UpstreamHeadersTimeoutMs);

                    responseMessage = await _httpClient
                        .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, headersTimeout.Token)
                        .ConfigureAwait(false);

                    // A non-success status throws HttpRequestException, which
                    // EnsureCacheRangeAsync counts as a retry.
                    responseMessage.EnsureSuccessStatusCode();
                    source = await responseMessage.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                }
            }
            finally
            {
                _upstreamStartLock.Release();
            }

            // No request was sent because the range became cached, so it is served from the cache.
            if (source is null)
            {
                if (output != Stream.Null)
                {
                    await WriteFromCacheAsync(output, start, endExclusive - start, ct).ConfigureAwait(false);
                }

                return;
            }

            var buffer = new byte[65536];
            long totalRead = 0;
            var fetchLength = endExclusive - start;
            var writePosition = start;

            // A server that ignores Range answers 200 with the whole file from byte zero: the
            // bytes before start are read past, so none lands at the wrong offset.
            if (responseMessage!.StatusCode != HttpStatusCode.PartialContent && start > 0)
            {
                for (long skipped = 0, read; skipped < start; skipped += read)
                {
                    // Example: for start 1 MiB the first MiB is discarded in reads of at most 64
                    // KiB; a body that ends early stops the skip, and the main loop then reads
                    // nothing and reports an incomplete range.
                    read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, start - skipped)), ct).ConfigureAwait(false);
                    if (read <= 0)
                    {
                        break;
                    }
                }
            }

            while (totalRead < fetchLength)
            {
                ct.ThrowIfCancellationRequested();

                // Bounded by the 64 KiB buffer, so the cast is safe.
                var toRead = (int)Math.Min(buffer.Length, fetchLength - totalRead);
                var read = await source.ReadAsync(buffer.AsMemory(0, toRead), ct).ConfigureAwait(false);
                if (read <= 0)
                {
                    break;
                }

                if (output != Stream.Null)
                {
                    // Written before the cache, so a player that disconnects throws here and that
                    // piece is not cached.
                    await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                }

                WriteToCache(writePosition, buffer, read);
                writePosition += read;
                totalRead += read;
            }

            // Bytes already received stay marked as cached; only the missing tail is fetched
            // again.
            if (totalRead < fetchLength)
            {
                throw new IncompleteRangeFetchException(start, endExclusive, totalRead, fetchLength);
            }

            if (output != Stream.Null)
            {
                await output.FlushAsync(ct).ConfigureAwait(false);
            }
        }
        finally
        {
            try
            {
                source?.Dispose();
            }
            catch
            {
            }

            try
            {
                responseMessage?.Dispose();
            }
            catch
            {
            }

            // Removes this call's own entry; List.Remove drops one equal tuple, so two fetches
            // registered with the same bounds each remove one.
            UnregisterInFlight(start, endExclusive);
        }
    }

    /// <summary>
    /// The lock is held only for each seek and read, never across the await on the player, so a
    /// slow player does not block cache writers.
    /// </summary>
    private async Task WriteFromCacheAsync(Stream output, long start, long length, CancellationToken ct)
    {
        if (output == Stream.Null || length <= 0)
        {
            return;
        }

        var buffer = new byte[65536];
        var remaining = length;
        var cachePos = start;
        while (remaining > 0)
        {
            int read;
            lock (_cacheLock)
            {
                if (_cacheStream is null)
                {
                    throw new ObjectDisposedException(nameof(LocalMediaProxyServer));
                }

                _cacheStream.Seek(cachePos, SeekOrigin.Begin);
                var toRead = (int)Math.Min(buffer.Length, remaining);
                read = _cacheStream.Read(buffer, 0, toRead);
            }

            // Reading past the end of the file returns 0 and ends the copy early.
            if (read <= 0)
            {
                break;
            }

            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            cachePos += read;
            remaining -= read;
        }

        await output.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads exactly count bytes under the lock or throws; the pump calls it only for bytes it has
    /// checked are cached.
    /// </summary>
    private void ReadFromCache(long position, byte[] buffer, int count)
    {
        lock (_cacheLock)
        {
            if (_cacheStream is null)
            {
                throw new ObjectDisposedException(nameof(LocalMediaProxyServer));
            }

            _cacheStream.Seek(position, SeekOrigin.Begin);
            var read = 0;
            while (read < count)
            {
                var chunk = _cacheStream.Read(buffer, read, count - read);
                if (chunk <= 0)
                {
                    throw new InvalidOperationException("Cache read returned no data.");
                }

                read += chunk;
            }
        }
    }

    /// <summary>
    /// A null stream after Dispose drops the bytes quietly. The signal is released and progress
    /// reported outside the lock, after the interval is marked, so woken waiters find the bytes
    /// already counted.
    /// </summary>
    private void WriteToCache(long position, byte[] buffer, int count)
    {
        lock (_cacheLock)
        {
            if (_cacheStream is null)
            {
                return;
            }

            // The file is created empty when the length was unknown at startup; once the length
            // becomes known it is grown to full size before a write.
            if (_contentLength > 0 && _cacheStream.Length < _contentLength)
            {
                _cacheStream.SetLength(_contentLength);
            }

            _cacheStream.Seek(position, SeekOrigin.Begin);
            _cacheStream.Write(buffer, 0, count);
            _cacheStream.Flush();

            MarkCachedNoLock(position, position + count);
        }

        try
        {
            // After Dispose the semaphore may be disposed; that error is swallowed.
            _cacheGrewSignal.Release();
        }
        catch
        {
        }

        ReportCacheProgress();
    }

    /// <summary>
    /// Сообщает подписчику прогресс: число закэшированных (или уже зашифрованных) байт и общую длину.
    /// </summary>
    private void ReportCacheProgress()
    {
        var length = _contentLength > 0 ? _contentLength : 0L;
        var cached = GetCachedByteCount();
        // Takes the larger of cached and encrypted bytes, so the reported figure does not fall
        // below what was encrypted.
        cached = Math.Max(cached, _encryptionCursor);
        try
        {
            OnCacheProgressChanged?.Invoke(cached, length);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Intervals are merged on every insert, so no byte is counted twice.
    /// </summary>
    private long GetCachedByteCount()
    {
        lock (_cacheLock)
        {
            long total = 0;
            foreach (var interval in _cachedRanges)
            {
                total += interval.End - interval.Start;
            }

            return total;
        }
    }

    private bool IsFullyCached(long start, long endExclusive)
    {
        lock (_cacheLock)
        {
            return IsFullyCachedNoLock(start, endExclusive);
        }
    }

    /// <summary>
    /// Caller must hold _cacheLock. It needs one interval covering the whole range, which works
    /// because touching intervals are always merged into one.
    /// </summary>
    private bool IsFullyCachedNoLock(long start, long endExclusive)
    {
        foreach (var interval in _cachedRanges)
        {
            if (interval.Start <= start && interval.End >= endExclusive)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True, если с [start, endExclusive) пересекается хотя бы один выполняющийся запрос к серверу.
    /// </summary>
    private bool OverlapsInFlight(long start, long endExclusive)
    {
        lock (_cacheLock)
        {
            return OverlapsInFlightNoLock(start, endExclusive);
        }
    }

    /// <summary>
    /// Half-open ranges: [0,10) and [10,20) touch but do not overlap.
    /// </summary>
    private static bool RangesOverlap(long aStart, long aEnd, long bStart, long bEnd)
    {
        return aStart < bEnd && bStart < aEnd;
    }

    /// <summary>
    /// Caller must hold _cacheLock.
    /// </summary>
    private bool OverlapsInFlightNoLock(long start, long endExclusive)
    {
        foreach (var interval in _inFlightFetches)
        {
            if (RangesOverlap(start, endExclusive, interval.Start, interval.EndExclusive))
            {
                return true;
            }
        }

        return false;
    }

    private void UnregisterInFlight(long start, long endExclusive)
    {
        lock (_cacheLock)
        {
            _inFlightFetches.Remove((start, endExclusive));
        }
    }

    /// <summary>
    /// Конец непрерывного закэшированного участка, начинающегося с start;
    /// равен start, если байт start ещё не в кэше.
    /// </summary>
    private long GetContiguousCachedEnd(long start)
    {
        // Repeats passes until no interval extends the run, so it works whatever the list order.
        // With [0,100) and [200,300): start 50 gives 100, start 100 gives 100, start 250 gives
        // 300.
        lock (_cacheLock)
        {
            var cur = start;
            bool progressed;
            do
            {
                progressed = false;
                foreach (var interval in _cachedRanges)
                {
                    if (interval.Start <= cur && interval.End > cur)
                    {
                        cur = interval.End;
                        progressed = true;
                    }
                }
            }
            while (progressed);

            return cur;
        }
    }

    /// <summary>
    /// Caller must hold _cacheLock. The list is kept sorted and merged, with touching intervals
    /// joined: adding [100,250) to [0,100) leaves [0,250), while [150,200) added to [0,100) stays
    /// separate.
    /// </summary>
    private void MarkCachedNoLock(long start, long endExclusive)
    {
        _cachedRanges.Add((start, endExclusive));
        _cachedRanges.Sort((a, b) => a.Start.CompareTo(b.Start));

        var merged = new List<(long Start, long End)>(_cachedRanges.Count);
        foreach (var interval in _cachedRanges)
        {
            if (merged.Count == 0)
            {
                merged.Add(interval);
                continue;
            }

            var last = merged[^1];
            if (interval.Start <= last.End)
            {
                merged[^1] = (last.Start, Math.Max(last.End, interval.End));
            }
            else
            {
                merged.Add(interval);
            }
        }

        _cachedRanges.Clear();
        _cachedRanges.AddRange(merged);
    }
}
