/*
 * Decodes a local audio file to PCM on a background thread, mixes it down to mono, cuts it into 20
 * ms hops and measures each bar's Goertzel magnitude at log-spaced frequencies. Hop results pile
 * up in a pending list and are published under _gate as normalized band arrays: first after 80
 * hops, then every 50 hops, and once more at end of stream. PrepareFromFileAsync returns when the
 * first publish happens, or when the work fails or is cancelled. TryGetLevels then reads the
 * published snapshot and interpolates and smooths bar levels for a playback position. A version
 * counter, bumped by each prepare and by Stop, makes superseded workers quit and drops their
 * publishes.
 */
using Android.Media;
using Java.Nio;
using MobApp.Services;

namespace MobApp.Platforms.Android;

/// <summary>
/// Offline Goertzel band analysis of the downloaded local audio file (MediaExtractor + MediaCodec PCM), aligned to [MediaElement] position.
/// </summary>
public sealed partial class AndroidPlaybackWaveformProbe : IPlaybackWaveformProbe
{
    /// <summary>
    /// Guards the published snapshot (_bands, _hopCount, _coverageStartMs), which is swapped as a
    /// set so a reader never pairs one preparation's band array with another's hop count or start.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Hop-major layout: hop h, bar b sits at index h * barCount + b, with values in 0..1 after
    /// ApplyNorms.
    /// </summary>
    private float[] _bands = [];
    /// <summary>
    /// Per-bar smoothing state carried from one TryGetLevels call to the next; it is read and
    /// written outside the lock.
    /// </summary>
    private float[] _smoothedBars = [];
    /// <summary>
    /// Per-bar divisors from the first publish, reused on republishes so the scale of each bar does
    /// not jump as more audio is decoded.
    /// </summary>
    private float[] _stableNorm = [];

    /// <summary>Goertzel hop size — must match the level index derived from [TryGetLevels].</summary>
    private const int HopMilliseconds = 20;
    /// <summary>
    /// Fraction of the gap to the target closed per TryGetLevels call, used when rising; e.g.
    /// current 0.2, target 1.0 gives 0.2 + 0.8 * 0.7 = 0.76.
    /// </summary>
    private const float Attack = 0.7f;
    /// <summary>
    /// Used when the target is below the current value, so falls close slightly faster than rises.
    /// </summary>
    private const float Release = 0.78f;
    /// <summary>
    /// Normalized values below this are zeroed in ApplyNorms and squashed quadratically in
    /// TryGetLevels.
    /// </summary>
    private const float SilenceThreshold = 0.075f;

    /// <summary>First publish after this many hops (~1.6s @ 20 ms).</summary>
    private const int FirstPublishHops = 80;

    /// <summary>Recompute norms and republish every N hops (~1s).</summary>
    private const int RepublishEveryHops = 50;

    /// <summary>Safety cap on hop count (~45 min).</summary>
    private const int MaxHops = 135_000;

    /// <summary>
    /// Number of published hops; coverage runs from _coverageStartMs for _hopCount * 20 ms.
    /// </summary>
    private int _hopCount;
    /// <summary>
    /// Position of hop 0 in milliseconds, which is the sync sample the extractor landed on and not
    /// necessarily the requested start.
    /// </summary>
    private double _coverageStartMs;
    private int _barCount;
    /// <summary>
    /// Bounds of the log-spaced band centres; BuildGoertzelCoefficients lowers both when the sample
    /// rate is too low for them.
    /// </summary>
    private const float MinBandHz = 120f;
    private const float MaxBandHz = 4500f;
    /// <summary>
    /// Microseconds each codec dequeue may block, so one loop pass takes at most about 100 ms
    /// before cancellation is checked again.
    /// </summary>
    private const int CodecWaitUs = 50_000;

    /// <summary>
    /// Bumped by each prepare and by Stop; a worker compares its captured value with this to know
    /// it was superseded.
    /// </summary>
    private int _prepareVersion;
    private CancellationTokenSource? _prepareCts;

    /// <summary>
    /// True once any publish has stored hops; Stop makes it false again.
    /// </summary>
    public bool IsReady
    {
        get
        {
            lock (_gate)
                return _hopCount > 0 && _bands.Length > 0;
        }
    }

    /// <summary>
    /// Set when a prepare starts and cleared by Stop or by the worker of the current version when
    /// it ends.
    /// </summary>
    public bool IsPreparing { get; private set; }

    public TimeSpan CoverageStart
    {
        get
        {
            lock (_gate)
                return TimeSpan.FromMilliseconds(_coverageStartMs);
        }
    }

    public TimeSpan CoverageEnd
    {
        // E.g. a start of 60000 ms with 80 hops ends at 60000 + 80 * 20 = 61600 ms.
        get
        {
            lock (_gate)
                return TimeSpan.FromMilliseconds(_coverageStartMs + _hopCount * (double)HopMilliseconds);
        }
    }

    public bool Covers(TimeSpan position)
    {
        lock (_gate)
        {
            if (_hopCount <= 0)
                return false;
            var ms = position.TotalMilliseconds;
            var start = _coverageStartMs;
            var end = start + _hopCount * (double)HopMilliseconds;
            // Half-open range: the end millisecond itself is not covered.
            return ms >= start && ms < end;
        }
    }

    public async Task<bool> PrepareFromFileAsync(
        string filePath,
        int barCount,
        TimeSpan startPosition = default,
        TimeSpan coverPosition = default,
        CancellationToken cancellationToken = default)
    {
        // Stopping first cancels any earlier worker and clears the snapshot, so a rejected call
        // leaves the probe empty rather than showing the previous file.
        Stop();

        if (barCount <= 0 || string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return false;

        // Files under 32 KiB are refused without decoding.
        var fileLen = new FileInfo(filePath).Length;
        if (fileLen < 32 * 1024)
            return false;

        _barCount = barCount;
        _smoothedBars = new float[barCount];
        _stableNorm = new float[barCount];
        IsPreparing = true;

        // Linked source, so either the caller's token or Stop cancels the worker.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _prepareCts = cts;
        var version = Interlocked.Increment(ref _prepareVersion);
        // Continuations run asynchronously so the awaiting caller does not resume inline on the
        // decode thread when the worker sets the result.
        var firstReady = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // A negative start is clamped to zero, and the cover target is never earlier than the
        // analysis start.
        var analyzeFrom = startPosition < TimeSpan.Zero ? TimeSpan.Zero : startPosition;
        var coverUntil = coverPosition > analyzeFrom ? coverPosition : analyzeFrom;

        // Passing CancellationToken.None makes the delegate always run, so its finally always
        // settles firstReady.
        _ = Task.Run(() =>
        {
            try
            {
                BuildBandsProgressive(
                    filePath, barCount, analyzeFrom, coverUntil, version, cts.Token, firstReady);
            }
            catch (OperationCanceledException)
            {
                firstReady.TrySetResult(false);
            }
            catch (Exception)
            {
                firstReady.TrySetResult(false);
            }
            finally
            {
                // Only the current version's worker clears the flag, so a stale worker ending late
                // does not clear it for a newer prepare.
                if (version == _prepareVersion)
                    IsPreparing = false;
                firstReady.TrySetResult(false);
            }
        }, CancellationToken.None);

        try
        {
            // Wakes the await on cancellation even while the worker is blocked in a codec dequeue.
            using var registration = cts.Token.Register(() => firstReady.TrySetResult(false));
            await firstReady.Task.ConfigureAwait(false);
            // Superseded while waiting: the snapshot now belongs to another preparation, so report
            // false.
            if (version != _prepareVersion)
                return false;
            // The result is whether any hops have been published, not the worker's own return
            // value.
            lock (_gate)
                return _hopCount > 0;
        }
        catch (OperationCanceledException)
        {
            lock (_gate)
                return _hopCount > 0;
        }
    }

    public bool TryGetLevels(TimeSpan position, float[] levels)
    {
        // Returns false until a prepare has set a bar count and matching smoothing array.
        if (levels.Length == 0 || _barCount <= 0 || _smoothedBars.Length != _barCount)
            return false;

        float[] bands;
        int hopCount;
        double coverageStart;
        // Publishes replace the array rather than change it in place, so these locals stay
        // consistent after the lock is released.
        lock (_gate)
        {
            bands = _bands;
            hopCount = _hopCount;
            coverageStart = _coverageStartMs;
        }

        // A band array shorter than hopCount * barCount cannot be indexed safely for every hop.
        if (hopCount <= 0 || bands.Length < hopCount * _barCount)
            return false;

        // Subtracting half a hop maps a position onto hop centres; with coverage start 0, 1030 ms
        // gives (1030 - 10) / 20 = 51.0 (hop 51, blend 0), and 1040 ms gives 51.5 (half way to hop
        // 52).
        var hopF = (position.TotalMilliseconds - coverageStart - 10.0) / HopMilliseconds;
        // Positions more than a hair before the first hop centre, or at or past the last hop,
        // return false.
        if (hopF < -0.001 || hopF >= hopCount - 0.001)
            return false;

        if (hopF < 0)
            hopF = 0;
        var ia = (int)Math.Floor(hopF);
        ia = Math.Clamp(ia, 0, hopCount - 1);
        // The last hop has no successor, so it pairs with itself and blend is 0.
        var ib = Math.Min(ia + 1, hopCount - 1);
        var blend = ia == ib ? 0f : (float)(hopF - ia);
        blend = Math.Clamp(blend, 0f, 1f);

        // Only min(levels.Length, barCount) entries are written; any extra entries in levels keep
        // their old values.
        var count = Math.Min(levels.Length, _barCount);
        var baseA = ia * _barCount;
        var baseB = ib * _barCount;

        for (var i = 0; i < count; i++)
        {
            var a = SampleBand(bands, baseA, i, count);
            var b = SampleBand(bands, baseB, i, count);
            var target = a + (b - a) * blend;

            // Quadratic squash below the threshold, e.g. 0.05 becomes 0.05 * 0.05 / 0.075 ≈ 0.033,
            // pushing quiet bars further down.
            if (target < SilenceThreshold)
                target = target * target / Math.Max(1e-6f, SilenceThreshold);

            var current = _smoothedBars[i];
            var smooth = target > current ? Attack : Release;
            var next = current + (target - current) * smooth;

            // Values under 0.008 are scaled by themselves, e.g. 0.004 becomes 0.002, so decaying
            // bars reach zero instead of hovering.
            if (next < 0.008f)
                next *= next / 0.008f;

            _smoothedBars[i] = next;
            // The unclamped value is kept as state, and the caller gets a copy clamped to 0..1.
            levels[i] = Math.Clamp(next, 0f, 1f);
        }

        return true;
    }

    /// <summary>
    /// Zeroes the state so the next TryGetLevels rises from silence.
    /// </summary>
    public void ResetSmoothing()
    {
        if (_smoothedBars.Length > 0)
            Array.Clear(_smoothedBars);
    }

    public void Stop()
    {
        // Bumping the version first makes a running worker's next loop check and any publish it
        // attempts see a mismatch.
        Interlocked.Increment(ref _prepareVersion);
        IsPreparing = false;
        try
        {
            // Errors here are swallowed; the version bump alone is enough to stop the worker at
            // its next check.
            _prepareCts?.Cancel();
            _prepareCts?.Dispose();
        }
        catch
        {
            // best effort
        }

        _prepareCts = null;

        // Clearing the snapshot makes IsReady and Covers false until a new publish.
        lock (_gate)
        {
            _bands = [];
            _hopCount = 0;
            _coverageStartMs = 0;
        }

        if (_smoothedBars.Length > 0)
            Array.Clear(_smoothedBars);
    }

    public void Dispose()
    {
        Stop();
    }

    /// <summary>
    /// Decode loop run on the worker thread. Every early return settles firstReady; exceptions
    /// reach the catch blocks in PrepareFromFileAsync. Returns whether anything was published.
    /// </summary>
    private bool BuildBandsProgressive(
        string filePath,
        int barCount,
        TimeSpan startPosition,
        TimeSpan coverUntil,
        int version,
        CancellationToken ct,
        TaskCompletionSource<bool> firstReady)
    {
        MediaExtractor? extractor = null;
        MediaCodec? codec = null;
        try
        {
            extractor = new MediaExtractor();
            try
            {
                extractor.SetDataSource(filePath);
            }
            catch (Exception)
            {
                firstReady.TrySetResult(false);
                return false;
            }

            var audioIndex = -1;
            MediaFormat? format = null;
            // The first track whose MIME type starts with audio/ is used; later tracks are
            // ignored.
            for (var i = 0; i < extractor.TrackCount; i++)
            {
                var f = extractor.GetTrackFormat(i);
                var mimeCheck = f.GetString(MediaFormat.KeyMime);
                if (mimeCheck is not null && mimeCheck.StartsWith("audio/", StringComparison.Ordinal))
                {
                    audioIndex = i;
                    format = f;
                    break;
                }
            }

            if (audioIndex < 0 || format is null)
            {
                firstReady.TrySetResult(false);
                return false;
            }

            var mime = format.GetString(MediaFormat.KeyMime);
            if (string.IsNullOrEmpty(mime))
            {
                firstReady.TrySetResult(false);
                return false;
            }

            extractor.SelectTrack(audioIndex);

            var segmentStartMs = 0d;
            var analyzeFromMs = Math.Max(0, startPosition.TotalMilliseconds);
            // Seeks only past 400 ms. PreviousSync lands on a sync sample at or before the target;
            // e.g. start 90000 ms landing at 88500 ms makes hop 0 cover 88500 to 88520. No sample
            // time, or a gap over 5 s, restarts from zero.
            if (analyzeFromMs > 400)
            {
                var seekUs = (long)(analyzeFromMs * 1000d);
                extractor.SeekTo(seekUs, MediaExtractorSeekTo.PreviousSync);
                var sample = extractor.SampleTime;
                var sampleMs = sample >= 0 ? sample / 1000d : -1;
                if (sampleMs < 0 || Math.Abs(sampleMs - analyzeFromMs) > 5000d)
                {
                    extractor.SeekTo(0, MediaExtractorSeekTo.ClosestSync);
                    segmentStartMs = 0d;
                }
                else
                    segmentStartMs = sampleMs;
            }

            // A superseded worker leaves the coverage of the preparation that replaced it alone.
            lock (_gate)
                if (version == _prepareVersion)
                    _coverageStartMs = segmentStartMs;

            // At least the span of the first publish, e.g. a start of 88500 ms gives at least
            // 88500 + 80 * 20 = 90100 ms.
            var coverUntilMs = Math.Max(
                coverUntil.TotalMilliseconds,
                segmentStartMs + FirstPublishHops * (double)HopMilliseconds);

            codec = MediaCodec.CreateDecoderByType(mime!);
            if (codec is null)
            {
                firstReady.TrySetResult(false);
                return false;
            }

            codec.Configure(format, null, null, MediaCodecConfigFlags.None);
            codec.Start();

            // Assumes 44100 Hz and mono when the input format lacks these keys; an output format
            // change overrides them later.
            var sampleRate = format.ContainsKey(MediaFormat.KeySampleRate)
                ? format.GetInteger(MediaFormat.KeySampleRate)
                : 44100;
            var channelCount = format.ContainsKey(MediaFormat.KeyChannelCount)
                ? Math.Max(1, format.GetInteger(MediaFormat.KeyChannelCount))
                : 1;
            // Output is read as 16-bit PCM until the output format reports float encoding.
            var pcmFloat = false;
            var goertzelCoeff = BuildGoertzelCoefficients(barCount, sampleRate);

            // Frames per hop, e.g. 44100 * 20 / 1000 = 882, or 960 at 48000 Hz.
            var hopFrames = Math.Max(1, sampleRate * HopMilliseconds / 1000);
            var hopMono = new float[hopFrames];
            var hopFill = 0;

            var pending = new List<float>(336 * barCount);
            var pendingHops = 0;

            var firstPublished = false;
            var bufferInfo = new MediaCodec.BufferInfo();
            var inputEos = false;
            var done = false;
            while (!done)
            {
                // Checked on every pass, so cancellation or a newer prepare stops decoding between
                // codec waits.
                if (ct.IsCancellationRequested || version != _prepareVersion)
                {
                    firstReady.TrySetResult(firstPublished);
                    return firstPublished;
                }

                if (!inputEos)
                {
                    var inputIndex = codec.DequeueInputBuffer(CodecWaitUs);
                    if (inputIndex >= 0)
                    {
                        var inputBuffer = codec.GetInputBuffer(inputIndex);
                        if (inputBuffer is not null)
                        {
                            inputBuffer.Clear();
                            var size = extractor.ReadSampleData(inputBuffer, 0);
                            // A negative size means the extractor has no more samples; an empty
                            // buffer flagged end of stream lets the codec flush and signal end of
                            // stream on its output side.
                            if (size < 0)
                            {
                                codec.QueueInputBuffer(
                                    inputIndex, 0, 0, 0,
                                    MediaCodecBufferFlags.EndOfStream);
                                inputEos = true;
                            }
                            else
                            {
                                codec.QueueInputBuffer(
                                    inputIndex, 0, size, extractor.SampleTime, MediaCodecBufferFlags.None);
                                extractor.Advance();
                            }
                        }
                    }
                }

                var outputIndex = codec.DequeueOutputBuffer(bufferInfo, CodecWaitUs);
                // A format change rebuilds the coefficients and hop buffer for the real output
                // rate and drops any partially filled hop.
                if (outputIndex == MediaCodec.InfoOutputFormatChanged)
                {
                    var newFormat = codec.OutputFormat;
                    if (newFormat is not null)
                    {
                        if (newFormat.ContainsKey(MediaFormat.KeySampleRate))
                            sampleRate = newFormat.GetInteger(MediaFormat.KeySampleRate);
                        if (newFormat.ContainsKey(MediaFormat.KeyChannelCount))
                            channelCount = Math.Max(1, newFormat.GetInteger(MediaFormat.KeyChannelCount));
                        if (newFormat.ContainsKey(MediaFormat.KeyPcmEncoding))
                            pcmFloat = newFormat.GetInteger(MediaFormat.KeyPcmEncoding) ==
                                (int)Encoding.PcmFloat;

                        goertzelCoeff = BuildGoertzelCoefficients(barCount, sampleRate);
                        hopFrames = Math.Max(1, sampleRate * HopMilliseconds / 1000);
                        hopMono = new float[hopFrames];
                        hopFill = 0;
                    }
                }
                else if (outputIndex >= 0)
                {
                    if (bufferInfo.Size > 0)
                    {
                        var outputBuffer = codec.GetOutputBuffer(outputIndex);
                        if (outputBuffer is not null)
                        {
                            // Byte order applies to the float view DrainFloat makes; Position and
                            // Limit confine reads to this buffer's valid bytes.
                            outputBuffer.Order(ByteOrder.LittleEndian);
                            outputBuffer.Position(bufferInfo.Offset);
                            outputBuffer.Limit(bufferInfo.Offset + bufferInfo.Size);

                            var hopsBefore = pendingHops;
                            if (pcmFloat)
                            {
                                DrainFloat(
                                    outputBuffer, channelCount,
                                    hopMono, ref hopFill, hopFrames,
                                    pending, goertzelCoeff, ref pendingHops);
                            }
                            else
                            {
                                DrainPcm16(
                                    outputBuffer, channelCount,
                                    hopMono, ref hopFill, hopFrames,
                                    pending, goertzelCoeff, ref pendingHops);
                            }

                            var coverEndMs = segmentStartMs + pendingHops * (double)HopMilliseconds;
                            var hasStats = pendingHops >= FirstPublishHops;
                            var fullyCovered = coverEndMs >= coverUntilMs + 200;

                            // The first publish computes fresh norms; later ones reuse them.
                            if (!firstPublished && hasStats)
                            {
                                PublishWithStableNorms(
                                    pending, pendingHops, barCount, segmentStartMs, version, computeNorms: true);
                                firstPublished = true;
                                firstReady.TrySetResult(true);
                            }
                            // One output buffer can add several hops, so a republish is due when the
                            // count passes a multiple, not only when it lands on one.
                            else if (firstPublished && pendingHops / RepublishEveryHops > hopsBefore / RepublishEveryHops)
                            {
                                PublishWithStableNorms(
                                    pending, pendingHops, barCount, segmentStartMs, version, computeNorms: false);
                            }
                            else if (firstPublished && fullyCovered && pendingHops / RepublishEveryHops > hopsBefore / RepublishEveryHops)
                                PublishWithStableNorms(
                                    pending, pendingHops, barCount, segmentStartMs, version, computeNorms: false);

                            // 135000 hops * 20 ms = 2700 s, i.e. 45 minutes, after which decoding
                            // stops.
                            if (pendingHops >= MaxHops)
                                done = true;
                        }
                    }

                    // Each dequeued buffer is handed back whether or not it held data; the
                    // end-of-stream flag ends the loop.
                    codec.ReleaseOutputBuffer(outputIndex, false);
                    if ((bufferInfo.Flags & MediaCodecBufferFlags.EndOfStream) != 0)
                        done = true;
                }
            }

            // A trailing partial hop is kept only if more than a fifth full, e.g. over 176 frames
            // at 882 frames per hop.
            if (hopFill > hopFrames / 5 && pendingHops < MaxHops)
            {
                FlushHop(hopMono, hopFill, pending, goertzelCoeff);
                pendingHops++;
            }

            if (pendingHops == 0)
            {
                firstReady.TrySetResult(false);
                return false;
            }

            // The final publish includes the tail; norms are computed here only when the stream
            // ended before a first publish.
            PublishWithStableNorms(
                pending, pendingHops, barCount, segmentStartMs, version, computeNorms: !firstPublished);
            firstReady.TrySetResult(true);
            return true;
        }
        finally
        {
            // Runs on every exit, including exceptions; each release step swallows its own errors.
            SafeStopReleaseCodec(codec);
            try { extractor?.Release(); } catch { }
            try { extractor?.Dispose(); } catch { }
        }
    }

    private static void SafeStopReleaseCodec(MediaCodec? codec)
    {
        if (codec is null)
            return;
        try { codec.Stop(); } catch { }
        try { codec.Release(); } catch { }
        try { codec.Dispose(); } catch { }
    }

    /// <summary>
    /// Copies the first hopCount * barCount values, so later appends to pending cannot change what
    /// readers see.
    /// </summary>
    private void PublishWithStableNorms(
        List<float> pending,
        int hopCount,
        int barCount,
        double coverageStartMs,
        int version,
        bool computeNorms)
    {
        if (hopCount <= 0 || barCount <= 0)
            return;

        var full = hopCount * barCount;
        if (pending.Count < full)
            return;

        var displayBands = new float[full];
        pending.CopyTo(0, displayBands, 0, full);
        // The length check forces a computation when no norms exist yet for this bar count.
        var norms = computeNorms || _stableNorm.Length != barCount
            ? ComputeBandNorms(displayBands, hopCount, barCount)
            : _stableNorm;
        ApplyNorms(displayBands, hopCount, barCount, norms, SilenceThreshold);

        lock (_gate)
        {
            // A newer preparation or a Stop bumped the version: this decode's data is stale.
            if (version != _prepareVersion)
                return;
            _stableNorm = norms;
            _bands = displayBands;
            _hopCount = hopCount;
            _coverageStartMs = coverageStartMs;
        }
    }

    // --- Goertzel helpers ---

    /// <summary>Goertzel coefficients per band: 2cos(ω).</summary>
    private static float[] BuildGoertzelCoefficients(int barCount, int sampleRate)
    {
        // E.g. at 44100 Hz: nyquist fraction 21168, high 4500, low 120; with 32 bars, bar 0 is 120
        // Hz, bar 31 is 4500 Hz, and t = 0.5 gives about sqrt(120 * 4500) ≈ 735 Hz. At 8000 Hz
        // high drops to 3840.
        var coeff = new float[barCount];
        var nyquist = sampleRate * 0.48f;
        var high = Math.Min(MaxBandHz, nyquist);
        var low = Math.Min(MinBandHz, high * 0.5f);

        for (var bar = 0; bar < barCount; bar++)
        {
            // Log pitch spacing up to ~4.5 kHz.
            var t = barCount == 1 ? 0f : bar / (float)(barCount - 1);
            var freq = low * MathF.Pow(high / low, t);
            var omega = 2f * MathF.PI * freq / sampleRate;
            coeff[bar] = 2f * MathF.Cos(omega);
        }

        return coeff;
    }

    private static void DrainPcm16(
        ByteBuffer buffer,
        int channelCount,
        float[] hopMono,
        ref int hopFill,
        int hopFrames,
        List<float> pending,
        float[] goertzelCoeff,
        ref int pendingHops)
    {
        // Two bytes per sample per channel; the scratch buffer holds up to 1024 frames.
        var bytesPerFrame = 2 * channelCount;
        var scratch = new byte[Math.Min(buffer.Remaining(), bytesPerFrame * 1024)];

        while (buffer.Remaining() >= bytesPerFrame && pendingHops < MaxHops)
        {
            var toCopy = Math.Min(buffer.Remaining(), scratch.Length);
            // Rounds down to whole frames so a frame is never split between reads.
            toCopy -= toCopy % bytesPerFrame;
            if (toCopy <= 0)
                break;

            buffer.Get(scratch, 0, toCopy);
            var frames = toCopy / bytesPerFrame;

            for (var f = 0; f < frames && pendingHops < MaxHops; f++)
            {
                var off = f * bytesPerFrame;
                var sum = 0;
                for (var ch = 0; ch < channelCount; ch++)
                {
                    var p = off + ch * 2;
                    // Little-endian signed 16-bit sample; the channel average is divided by 32768
                    // to reach about -1..1.
                    var s = (short)(scratch[p] | (scratch[p + 1] << 8));
                    sum += s;
                }

                hopMono[hopFill++] = sum / (float)channelCount / 32768f;

                if (hopFill < hopFrames)
                    continue;

                // A full hop yields one magnitude per bar, appended to pending in bar order.
                FlushHop(hopMono, hopFrames, pending, goertzelCoeff);
                pendingHops++;
                hopFill = 0;
            }
        }
    }

    private static void DrainFloat(
        ByteBuffer buffer,
        int channelCount,
        float[] hopMono,
        ref int hopFill,
        int hopFrames,
        List<float> pending,
        float[] goertzelCoeff,
        ref int pendingHops)
    {
        // The float view starts at the buffer's current position; each frame's channels are
        // averaged into one mono sample.
        var floats = buffer.AsFloatBuffer();
        while (floats.Remaining() >= channelCount && pendingHops < MaxHops)
        {
            float sum = 0f;
            for (var ch = 0; ch < channelCount; ch++)
                sum += floats.Get();

            hopMono[hopFill++] = sum / channelCount;

            if (hopFill < hopFrames)
                continue;

            FlushHop(hopMono, hopFrames, pending, goertzelCoeff);
            pendingHops++;
            hopFill = 0;
        }
    }

    /// <summary>
    /// Normalized Goertzel magnitude: sqrt(Re²+Im²) / count, in ~[0, 1] for [-1, 1] float.
    /// </summary>
    private static float GoertzelMagnitude(float[] samples, int count, float coeff)
    {
        var s1 = 0f;
        var s2 = 0f;
        for (var i = 0; i < count; i++)
        {
            // Second-order Goertzel recurrence over the hop; s1 and s2 hold the last two states.
            var s0 = samples[i] + coeff * s1 - s2;
            s2 = s1;
            s1 = s0;
        }

        var power = s1 * s1 + s2 * s2 - coeff * s1 * s2;
        // Also catches negative values from rounding and NaN.
        if (!(power > 0))
            return 0;

        // Divided by count so magnitudes do not grow with hop length.
        return MathF.Sqrt(power) / count;
    }

    /// <summary>
    /// Per bar, takes the 88th percentile of values at or above 0.015 (e.g. 100 such values give
    /// index 88), floored at 0.04; with fewer than 4 such values it uses the bar's maximum, floored
    /// at 0.04.
    /// </summary>
    private static float[] ComputeBandNorms(float[] bands, int hopCount, int barCount)
    {
        var norms = new float[barCount];
        var work = new List<float>(Math.Min(hopCount, 4096));

        for (var bar = 0; bar < barCount; bar++)
        {
            work.Clear();
            for (var h = 0; h < hopCount; h++)
            {
                var v = bands[h * barCount + bar];
                if (v >= 0.015f)
                    work.Add(v);
            }

            if (work.Count < 4)
            {
                var max = 0.04f;
                for (var h = 0; h < hopCount; h++)
                    max = Math.Max(max, bands[h * barCount + bar]);
                norms[bar] = max;
                continue;
            }

            work.Sort();
            var idx = (int)(work.Count * 0.88f);
            idx = Math.Clamp(idx, 0, work.Count - 1);
            norms[bar] = Math.Max(0.04f, work[idx]);
        }

        return norms;
    }

    /// <summary>
    /// Divides by the norm, clamps to 0..1, zeroes values below silenceCut and raises the rest to
    /// 0.72, which lifts mid values: 0.5 becomes about 0.607.
    /// </summary>
    private static void ApplyNorms(float[] bands, int hopCount, int barCount, float[] norms, float silenceCut)
    {
        for (var bar = 0; bar < barCount; bar++)
        {
            var norm = Math.Max(0.04f, norms[bar]);
            for (var h = 0; h < hopCount; h++)
            {
                var idx = h * barCount + bar;
                var v = Math.Clamp(bands[idx] / norm, 0f, 1f);
                bands[idx] = v < silenceCut ? 0 : MathF.Pow(v, 0.72f);
            }
        }
    }

    /// <summary>
    /// Blends in 9% of each neighbour bar to soften jagged spectra; edge bars get only one
    /// neighbour's share, and the bar keeps the rest, so the weights always add up to one.
    /// </summary>
    private static float SampleBand(float[] bands, int baseIdx, int bar, int count)
    {
        var center = bands[baseIdx + bar];
        if (bar > 0)
            center = center * 0.91f + bands[baseIdx + bar - 1] * 0.09f;
        // Uses this bar's raw value, so a middle bar gets 0.82 of itself and 0.09 of each
        // neighbour; e.g. 1 between two zeros gives 0.82.
        if (bar + 1 < count)
            center += (bands[baseIdx + bar + 1] - bands[baseIdx + bar]) * 0.09f;
        return center;
    }
}
