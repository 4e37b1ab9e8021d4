/*
 * Turns an audio file into a loudness envelope with one value per 20 ms and maps it to animated
 * bar levels for a playback visualiser. PrepareFromFileAsync resets state and starts
 * BuildEnvelopeProgressive on a background thread. It returns once the first 1.6 s of hops is
 * published or the decode fails, while decoding continues and republishes longer prefixes. Decoded
 * PCM is mixed down to mono, reduced to one RMS value per hop, and mapped to 0..1 against a noise
 * floor calibrated from the quietest early hops. _gate guards the envelope, hop count and coverage
 * start, and _prepareVersion lets Stop or a newer preparation make any older decode discard its
 * results.
 */
using Android.Media;
using MediaFormat = Android.Media.MediaFormat;

namespace MobApp.Platforms.Android;

public sealed class AndroidLoudnessWaveformProbe : MobApp.Services.IPlaybackWaveformProbe
{
    /// <summary>
    /// Each envelope entry covers 20 ms. At 44100 Hz a hop is 44100 * 20 / 1000 = 882 frames.
    /// </summary>
    private const int HopMilliseconds = 20;
    /// <summary>
    /// 80 hops (1.6 s) must be decoded before the first publish unblocks PrepareFromFileAsync.
    /// After that, a republish happens each time the hop count crosses a multiple of 50 (1 s).
    /// </summary>
    private const int FirstPublishHops = 80;
    private const int RepublishEveryHops = 50;
    /// <summary>
    /// Decoding stops at 135000 hops, which is 2,700,000 ms or 45 minutes of audio.
    /// </summary>
    private const int MaxHops = 135000;
    /// <summary>
    /// Timeout in microseconds for each codec dequeue call, so an idle codec delays the loop's
    /// cancellation check by at most this much per dequeue.
    /// </summary>
    private const int CodecWaitUs = 50000;
    /// <summary>
    /// The first 55 hops (1.1 s) supply the noise floor, taken from their quietest 35%.
    /// </summary>
    private const int CalibrationHops = 55;
    private const float NoiseFloorMin = 0.000010f;
    private const float NoiseFloorQuietFraction = 0.35f;
    /// <summary>
    /// Decibel window of the net RMS, mapped linearly onto 0..1: -38 dB and below gives 0, and -20
    /// dB and above gives 1.
    /// </summary>
    private const float DbMin = -38f, DbMax = -20f;

    private const float RmsEpsilon = 0.00000001f;

    /// <summary>
    /// One-pole follower coefficients for a 16 ms call step. Attack is 1 - e^(-16/30), about 0.41,
    /// used when loudness rises; release is 1 - e^(-16/80), about 0.18, used when it falls. So bars
    /// rise faster than they decay.
    /// </summary>
    private const float AttackMs = 30f, ReleaseMs = 80f, SampleDtMs = 16f;
    private static readonly float AttackAlpha = 1f - MathF.Exp(-SampleDtMs / AttackMs);
    private static readonly float ReleaseAlpha = 1f - MathF.Exp(-SampleDtMs / ReleaseMs);
    /// <summary>
    /// Smoothed loudness below this zeroes every bar.
    /// </summary>
    private const float SilenceUi = 0.03f;
    /// <summary>
    /// Fixed per-bar gains, used with VariationAmp22 only when exactly 22 bars are requested. Other
    /// counts get a shape computed in BuildBarShape.
    /// </summary>
    private static readonly float[] SpatialGain22 =
    {
        0.72f, 0.76f, 0.80f, 0.85f, 0.90f, 0.94f, 0.97f,
        1f, 1f, 0.98f, 0.96f, 0.96f, 0.98f, 1f, 1f,
        0.97f, 0.94f, 0.90f, 0.85f, 0.80f, 0.76f, 0.72f
    };

    private static readonly float[] VariationAmp22 =
    {
        0.15f, 0.32f, 0.20f, 0.38f, 0.24f, 0.15f, 0.36f,
        0.18f, 0.30f, 0.40f, 0.17f, 0.34f, 0.22f, 0.28f,
        0.15f, 0.38f, 0.20f, 0.32f, 0.15f, 0.36f, 0.24f, 0.18f
    };

    /// <summary>
    /// Locks the envelope, hop count and coverage start together, so a reader never pairs a new
    /// array with an old count.
    /// </summary>
    private readonly object _gate = new();
    private CancellationTokenSource? _prepareCts;
    private float[] _envelope = Array.Empty<float>(), _spatialGain = Array.Empty<float>(), _variationAmp = Array.Empty<float>();
    private int _hopCount;
    private double _coverageStartMs;
    private float _smoothedLoudness;
    private int _barCount;
    /// <summary>
    /// Bumped by every Stop and every preparation. A decode whose captured version no longer
    /// matches stops early, and its publishes are dropped.
    /// </summary>
    private int _prepareVersion;

    public bool IsReady
    {
        get { lock (_gate) return _hopCount > 0 && _envelope.Length > 0; }
    }

    /// <summary>
    /// Cleared by Stop, and by a finishing decode only if no newer preparation has started.
    /// </summary>
    public bool IsPreparing { get; private set; }

    public TimeSpan CoverageStart
    {
        get { lock (_gate) return TimeSpan.FromMilliseconds(_coverageStartMs); }
    }

    /// <summary>
    /// Start plus hop count times 20 ms; for example, a start of 12000 ms with 300 hops ends at
    /// 18000 ms.
    /// </summary>
    public TimeSpan CoverageEnd
    {
        get
        {
            lock (_gate)
                return TimeSpan.FromMilliseconds(_coverageStartMs + _hopCount * (double)HopMilliseconds);
        }
    }

    /// <summary>
    /// Half-open range: the end instant itself is not covered.
    /// </summary>
    public bool Covers(TimeSpan position)
    {
        lock (_gate)
        {
            if (_hopCount <= 0)
                return false;
            var ms = position.TotalMilliseconds;
            var start = _coverageStartMs;
            var end = start + _hopCount * (double)HopMilliseconds;
            return ms >= start && ms < end;
        }
    }

    /// <summary>
    /// Cancels any earlier preparation, then decodes in the background from startPosition, clamped
    /// to zero; coverPosition, raised to at least that start, becomes the coverage target. Returns
    /// true once a first envelope is published. Returns false for bad input, for files under 32
    /// KiB, on decode failure, on cancellation before any publish, or when a newer preparation
    /// superseded this one during the wait.
    /// </summary>
    public async Task<bool> PrepareFromFileAsync(
        string filePath,
        int barCount,
        TimeSpan startPosition = default,
        TimeSpan coverPosition = default,
        CancellationToken cancellationToken = default)
    {
        Stop();
        if (barCount <= 0 || string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return false;

        var info = new FileInfo(filePath);
        if (info.Length < 32 * 1024)
            return false;

        // The bar shape is rebuilt for the new count before any envelope exists, so TryGetLevels
        // can index both shape arrays by bar.
        _barCount = barCount;
        _smoothedLoudness = 0f;
        BuildBarShape(barCount, out _spatialGain, out _variationAmp);

        IsPreparing = true;
        // The linked source lets either the caller's token or Stop cancel the decode.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _prepareCts = cts;
        var version = Interlocked.Increment(ref _prepareVersion);
        // Completed by whichever comes first: the first publish, a decode failure or end, or
        // cancellation; later TrySetResult calls have no effect. Continuations run asynchronously,
        // so the decode thread does not run the awaiting caller's code.
        var firstReady = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        var analyzeFrom = startPosition < TimeSpan.Zero ? TimeSpan.Zero : startPosition;
        var coverUntil = coverPosition > analyzeFrom ? coverPosition : analyzeFrom;

        _ = Task.Run(() =>
        {
            try { BuildEnvelopeProgressive(filePath, analyzeFrom, coverUntil, version, cts.Token, firstReady); }
            catch (OperationCanceledException) { firstReady.TrySetResult(false); }
            catch (Exception) { firstReady.TrySetResult(false); }
            finally
            {
                // Only the current preparation clears the flag, so a stale decode that finishes
                // late does not mark a newer one as done.
                if (version == _prepareVersion)
                    IsPreparing = false;
                // Releases the awaiting caller even when the decode returned without completing
                // firstReady.
                firstReady.TrySetResult(false);
            }
        }, CancellationToken.None);

        try
        {
            // Cancellation releases the wait with false at once, without waiting for the decode
            // loop to notice.
            using var reg = cts.Token.Register(() => firstReady.TrySetResult(false));
            await firstReady.Task.ConfigureAwait(false);
            // A Stop or newer preparation during the wait makes this call report false even if
            // hops exist.
            if (version != _prepareVersion)
                return false;
            lock (_gate)
                return _hopCount > 0;
        }
        catch (OperationCanceledException)
        {
            lock (_gate)
                return _hopCount > 0;
        }
    }

    /// <summary>
    /// Fills the first min(levels.Length, bar count) entries with 0..1 bar heights for a playback
    /// position. Returns false when no envelope covers that position. Each call advances the shared
    /// smoothed loudness, and the smoothing constants assume calls about 16 ms apart.
    /// </summary>
    public bool TryGetLevels(TimeSpan position, float[] levels)
    {
        if (levels.Length == 0 || _barCount <= 0 || _spatialGain.Length != _barCount)
            return false;

        float[] env;
        int n;
        double cov;
        // Snapshot taken under the lock. A publish replaces the array rather than changing it, so
        // the local copy stays consistent after unlocking.
        lock (_gate)
        {
            env = _envelope;
            n = _hopCount;
            cov = _coverageStartMs;
        }

        if (n <= 0 || env.Length < n)
            return false;

        // Hop centres sit at start + 10 ms + 20 ms * i, and levels are interpolated between
        // centres. With coverage starting at 0, position 10 ms gives index 0 and 40 ms gives 1.5,
        // halfway between hops 1 and 2.
        var fracIdx = (position.TotalMilliseconds - cov - HopMilliseconds / 2d) / HopMilliseconds;
        // Positions in the first half-hop or at the last hop centre or later return false, even
        // though Covers accepts them. The tiny negative slack allowed here is clamped to index 0.
        if (fracIdx < -0.001 || fracIdx >= n - 0.001)
            return false;
        if (fracIdx < 0d)
            fracIdx = 0d;

        var lo = (int)Math.Floor(fracIdx);
        lo = Math.Clamp(lo, 0, n - 1);
        // On the last hop, hi equals lo and blend is 0, so the read never passes the end.
        var hi = Math.Min(lo + 1, n - 1);
        var blend = lo == hi ? 0f : (float)(fracIdx - lo);
        blend = Math.Clamp(blend, 0f, 1f);
        var raw = env[lo] + (env[hi] - env[lo]) * blend;
        var envPrev = _smoothedLoudness;
        // For example, a previous value of 0.2 and raw 0.6 use attack ≈ 0.41, giving 0.2 + 0.4 *
        // 0.41 ≈ 0.36.
        var a = raw > envPrev ? AttackAlpha : ReleaseAlpha;
        var loudness = envPrev + (raw - envPrev) * a;
        // Soft knee near zero: values under 0.008 are multiplied by themselves / 0.008, so 0.004
        // becomes 0.002 and faint residue falls toward silence faster.
        if (loudness < 0.008f)
            loudness *= loudness / 0.008f;
        _smoothedLoudness = loudness;

        var barsToProcess = Math.Min(levels.Length, _barCount);
        // Returns true with all bars at zero, so the caller sees covered-but-silent rather than
        // uncovered.
        if (loudness < SilenceUi)
        {
            for (var i = 0; i < barsToProcess; i++)
                levels[i] = 0f;
            return true;
        }

        // Each bar is loudness times its spatial gain, raised by its variation amount scaled by
        // loudness, so louder passages spread the bars further apart. For example, loudness 0.5,
        // gain 0.9 and variation 0.3 give 0.45 * 1.15 = 0.5175, which is then clamped to 0..1.
        var transientBias = loudness;
        for (var i = 0; i < barsToProcess; i++)
        {
            var baseEnergy = loudness * _spatialGain[i];
            var variationAmp = _variationAmp[i];
            var lively = baseEnergy * (1.0f + variationAmp * transientBias);
            levels[i] = Math.Clamp(lively, 0f, 1f);
        }

        return true;
    }

    /// <summary>
    /// Drops the follower state, so the next TryGetLevels starts from zero instead of gliding from
    /// the previous level.
    /// </summary>
    public void ResetSmoothing()
    {
        _smoothedLoudness = 0f;
    }

    /// <summary>
    /// Bumping the version first makes a running decode exit on its next loop pass and makes any
    /// in-flight publish drop its envelope.
    /// </summary>
    public void Stop()
    {
        Interlocked.Increment(ref _prepareVersion);
        IsPreparing = false;
        // Exceptions from cancelling or disposing are ignored, so Stop always goes on to clear the
        // envelope.
        try { _prepareCts?.Cancel(); _prepareCts?.Dispose(); } catch { }
        _prepareCts = null;
        lock (_gate)
        {
            _envelope = Array.Empty<float>();
            _hopCount = 0;
            _coverageStartMs = 0;
        }

        _smoothedLoudness = 0f;
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Runs on a pool thread. It decodes the first audio track with MediaCodec, optionally seeking
    /// near the start position, turns the PCM output into hop RMS values, and publishes growing
    /// prefixes of the envelope. Every return completes firstReady and reports whether anything was
    /// published. Exceptions escape to the Task.Run wrapper in PrepareFromFileAsync, which
    /// completes firstReady in their place.
    /// </summary>
    private bool BuildEnvelopeProgressive(
        string filePath,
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
            try { extractor.SetDataSource(filePath); }
            catch (Exception) { firstReady.TrySetResult(false); return false; }

            var trackIndex = -1;
            MediaFormat? format = null;
            // Only the first track whose MIME type begins with audio/ is decoded; a file with none
            // fails.
            for (var i = 0; i < extractor.TrackCount; i++)
            {
                var f = extractor.GetTrackFormat(i);
                var trackMime = f.GetString(MediaFormat.KeyMime);
                if (trackMime != null && trackMime.StartsWith("audio/", StringComparison.Ordinal))
                {
                    trackIndex = i;
                    format = f;
                    break;
                }
            }

            if (trackIndex < 0 || format is null)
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

            extractor.SelectTrack(trackIndex);
            var sampleTimeBase = 0d;
            var startMs = Math.Max(0d, startPosition.TotalMilliseconds);
            // Starts within 400 ms are decoded from the beginning. Otherwise the extractor seeks
            // to the sync sample at or before the target, and if that lands more than 5 s away or
            // reports no time, decoding restarts at 0. sampleTimeBase then anchors hop 0; for
            // example, a 60000 ms target landing at 59200 ms puts hop 0 at 59200 ms.
            if (startMs > 400)
            {
                var seekUs = (long)(startMs * 1000d);
                extractor.SeekTo(seekUs, MediaExtractorSeekTo.PreviousSync);
                var got = extractor.SampleTime;
                var gotMs = got >= 0 ? got / 1000d : -1d;
                if (gotMs < 0 || Math.Abs(gotMs - startMs) > 5000)
                {
                    extractor.SeekTo(0, MediaExtractorSeekTo.ClosestSync);
                    sampleTimeBase = 0;
                }
                else
                {
                    sampleTimeBase = gotMs;
                }
            }

            // A superseded decode leaves the coverage of the preparation that replaced it alone.
            lock (_gate)
                if (version == _prepareVersion)
                    _coverageStartMs = sampleTimeBase;

            // Coverage target, never less than 1.6 s past the decode start.
            var coverUntilMs = Math.Max(coverUntil.TotalMilliseconds, sampleTimeBase + 1600d);

            codec = MediaCodec.CreateDecoderByType(mime);
            if (codec is null)
            {
                firstReady.TrySetResult(false);
                return false;
            }

            codec.Configure(format, null, null, MediaCodecConfigFlags.None);
            codec.Start();

            // Defaults used until the decoder reports its output format: 44100 Hz, mono, 16-bit
            // PCM.
            var sampleRate = format.ContainsKey(MediaFormat.KeySampleRate) ? format.GetInteger(MediaFormat.KeySampleRate) : 44100;
            var channels = format.ContainsKey(MediaFormat.KeyChannelCount) ? Math.Max(1, format.GetInteger(MediaFormat.KeyChannelCount)) : 1;
            var floatPcmOutput = false;
            var hopFrames = Math.Max(1, sampleRate * HopMilliseconds / 1000);
            var hopMono = new float[hopFrames];
            var hopFill = 0;
            // Every completed hop's RMS, in order; index i covers the 20 ms starting at
            // sampleTimeBase + 20 ms * i.
            var pendingRms = new List<float>(336);
            var pendingHops = 0;
            var published = false;
            var noiseFloor = NoiseFloorMin;
            var noiseCalibrated = false;

            var bufferInfo = new MediaCodec.BufferInfo();
            var inputDone = false;
            var outputDone = false;

            while (!outputDone)
            {
                // Cancellation or supersession ends the decode and reports whether a first
                // envelope was published.
                if (ct.IsCancellationRequested || version != _prepareVersion)
                {
                    firstReady.TrySetResult(published);
                    return published;
                }

                if (!inputDone)
                {
                    var inIndex = codec.DequeueInputBuffer(CodecWaitUs);
                    if (inIndex >= 0)
                    {
                        var inBuf = codec.GetInputBuffer(inIndex);
                        if (inBuf != null)
                        {
                            inBuf.Clear();
                            var size = extractor.ReadSampleData(inBuf, 0);
                            // A negative size means the extractor has no more samples. An empty
                            // end-of-stream buffer then tells the codec to flush.
                            if (size < 0)
                            {
                                codec.QueueInputBuffer(inIndex, 0, 0, 0, MediaCodecBufferFlags.EndOfStream);
                                inputDone = true;
                            }
                            else
                            {
                                codec.QueueInputBuffer(inIndex, 0, size, extractor.SampleTime, MediaCodecBufferFlags.None);
                                extractor.Advance();
                            }
                        }
                    }
                }

                var outIndex = codec.DequeueOutputBuffer(bufferInfo, CodecWaitUs);
                // The decoder's actual rate, channel count and sample encoding replace the track's
                // values. The hop buffer is resized, and any partly filled hop is dropped.
                if (outIndex == (int)MediaCodecInfoState.OutputFormatChanged)
                {
                    var outFmt = codec.OutputFormat;
                    if (outFmt is not null)
                    {
                        if (outFmt.ContainsKey(MediaFormat.KeySampleRate))
                            sampleRate = outFmt.GetInteger(MediaFormat.KeySampleRate);
                        if (outFmt.ContainsKey(MediaFormat.KeyChannelCount))
                            channels = Math.Max(1, outFmt.GetInteger(MediaFormat.KeyChannelCount));
                        if (outFmt.ContainsKey(MediaFormat.KeyPcmEncoding))
                            floatPcmOutput = outFmt.GetInteger(MediaFormat.KeyPcmEncoding) == (int)global::Android.Media.Encoding.PcmFloat;
                        hopFrames = Math.Max(1, sampleRate * HopMilliseconds / 1000);
                        hopMono = new float[hopFrames];
                        hopFill = 0;
                    }
                }
                else if (outIndex >= 0)
                {
                    if (bufferInfo.Size > 0)
                    {
                        var outBuf = codec.GetOutputBuffer(outIndex);
                        if (outBuf != null)
                        {
                            // Samples are read little-endian, and only from the region given by
                            // the buffer's offset and size.
                            var littleEndian = Java.Nio.ByteOrder.LittleEndian;
                            if (littleEndian != null)
                                outBuf.Order(littleEndian);
                            outBuf.Position(bufferInfo.Offset);
                            outBuf.Limit(bufferInfo.Offset + bufferInfo.Size);
                            var hopsBefore = pendingHops;
                            if (floatPcmOutput)
                                DrainFloat(outBuf, channels, hopMono, ref hopFill, hopFrames, pendingRms, ref pendingHops);
                            else
                                DrainPcm16(outBuf, channels, hopMono, ref hopFill, hopFrames, pendingRms, ref pendingHops);

                            // The noise floor is set once from the first 55 hops and never
                            // recalculated, so later loud passages do not raise it.
                            if (!noiseCalibrated && pendingHops >= CalibrationHops)
                            {
                                noiseFloor = CalibrateNoiseFloor(pendingRms, CalibrationHops);
                                noiseCalibrated = true;
                            }

                            var coveredEndMs = sampleTimeBase + pendingHops * (double)HopMilliseconds;
                            var enoughFirst = pendingHops >= FirstPublishHops;
                            var enoughCover = coveredEndMs >= coverUntilMs + 200d;
                            // The first publish happens once 1.6 s is decoded, calibrating the
                            // noise floor from fewer hops if needed. Later publishes copy the
                            // whole prefix only when the count passes a 50-hop multiple (a buffer
                            // can add several hops), which bounds the copy cost.
                            if (!published && enoughFirst)
                            {
                                if (!noiseCalibrated)
                                {
                                    noiseFloor = CalibrateNoiseFloor(pendingRms, Math.Min(CalibrationHops, pendingHops));
                                    noiseCalibrated = true;
                                }

                                PublishEnvelope(pendingRms, pendingHops, sampleTimeBase, noiseFloor, version);
                                published = true;
                                firstReady.TrySetResult(true);
                            }
                            else if (published && pendingHops / RepublishEveryHops > hopsBefore / RepublishEveryHops)
                            {
                                PublishEnvelope(pendingRms, pendingHops, sampleTimeBase, noiseFloor, version);
                            }
                            else if (published && enoughCover && pendingHops / RepublishEveryHops > hopsBefore / RepublishEveryHops)
                            {
                                PublishEnvelope(pendingRms, pendingHops, sampleTimeBase, noiseFloor, version);
                            }

                            // Reaching the hop limit ends decoding before end of stream.
                            if (pendingHops >= MaxHops)
                                outputDone = true;
                        }
                    }

                    // Every dequeued output buffer goes back to the codec, empty ones included.
                    codec.ReleaseOutputBuffer(outIndex, false);
                    if ((bufferInfo.Flags & MediaCodecBufferFlags.EndOfStream) != 0)
                        outputDone = true;
                }
            }

            // A trailing partial hop counts only if more than a fifth of a hop was filled, for
            // example more than 176 of 882 frames. Its RMS uses only the filled frames.
            if (hopFill > hopFrames / 5 && pendingHops < MaxHops)
            {
                pendingRms.Add(ComputeRms(hopMono, hopFill));
                pendingHops++;
            }

            if (pendingHops == 0)
            {
                firstReady.TrySetResult(false);
                return false;
            }

            // Files shorter than 80 hops are calibrated from the hops they have and published here
            // for the first time. Longer ones get a final full publish.
            if (!noiseCalibrated)
                noiseFloor = CalibrateNoiseFloor(pendingRms, Math.Min(CalibrationHops, pendingHops));
            PublishEnvelope(pendingRms, pendingHops, sampleTimeBase, noiseFloor, version);
            firstReady.TrySetResult(true);
            return true;
        }
        finally
        {
            // The codec and extractor are released on every exit, whether the decode succeeded or
            // failed.
            SafeStopReleaseCodec(codec);
            try { extractor?.Release(); } catch { }
            try { extractor?.Dispose(); } catch { }
        }
    }

    private static void SafeStopReleaseCodec(MediaCodec? codec)
    {
        if (codec is null)
            return;
        // Each teardown step is tried on its own, so a failed stop still lets release and dispose
        // run.
        try { codec.Stop(); } catch { }
        try { codec.Release(); } catch { }
        try { codec.Dispose(); } catch { }
    }

    /// <summary>
    /// Converts the first hopCount RMS values to 0..1 outside the lock, then swaps in a new array,
    /// so readers holding the old array are unaffected.
    /// </summary>
    private void PublishEnvelope(List<float> pendingRms, int hopCount, double coverageStartMs, float noiseFloor, int version)
    {
        if (hopCount <= 0 || pendingRms.Count < hopCount)
            return;
        var env = new float[hopCount];
        for (var i = 0; i < hopCount; i++)
            env[i] = RmsToUnit(pendingRms[i], noiseFloor);
        lock (_gate)
        {
            // A newer preparation or a Stop bumped the version: this decode's envelope is stale.
            if (version != _prepareVersion)
                return;
            _envelope = env;
            _hopCount = hopCount;
            _coverageStartMs = coverageStartMs;
        }
    }

    /// <summary>
    /// Averages the quietest 35% of the first hopCount RMS values and adds 20%; with 55 hops, the
    /// 19 lowest are averaged. The result never drops below 0.00001, so digital silence still has a
    /// floor.
    /// </summary>
    private static float CalibrateNoiseFloor(List<float> pendingRms, int hopCount)
    {
        var n = Math.Min(hopCount, pendingRms.Count);
        if (n <= 0)
            return NoiseFloorMin;

        var sorted = new float[n];
        for (var i = 0; i < n; i++)
            sorted[i] = pendingRms[i];
        Array.Sort(sorted);

        var quiet = Math.Max(1, (int)(n * NoiseFloorQuietFraction));
        double sum = 0;
        for (var i = 0; i < quiet; i++)
            sum += sorted[i];
        var avgQuiet = (float)(sum / quiet);
        return Math.Max(NoiseFloorMin, avgQuiet * 1.2f);
    }

    /// <summary>
    /// Subtracts the floor, converts the remainder to decibels and maps -38..-20 dB onto 0..1. For
    /// example, a net RMS of 0.05 is about -26 dB, giving (-26 + 38) / 18 ≈ 0.67. RMS at or below
    /// the floor gives 0.
    /// </summary>
    private static float RmsToUnit(float rms, float noiseFloor)
    {
        var net = Math.Max(0f, rms - noiseFloor);
        if (net <= 0f)
            return 0f;
        var db = 20f * MathF.Log10(Math.Max(net, RmsEpsilon));
        return Math.Clamp((db - DbMin) / (DbMax - DbMin), 0f, 1f);
    }

    /// <summary>
    /// Root mean square of the first count samples; a count of 0 gives 0.
    /// </summary>
    private static float ComputeRms(float[] hopMono, int count)
    {
        if (count <= 0)
            return 0f;
        double sum = 0;
        for (var i = 0; i < count; i++)
            sum += hopMono[i] * hopMono[i];
        return MathF.Sqrt((float)(sum / count));
    }

    /// <summary>
    /// Reads interleaved signed 16-bit frames in chunks of up to 1024 frames. It averages the
    /// channels into one sample scaled to -1..1 by 32768 and appends it to the current hop,
    /// emitting an RMS value each time a hop fills. hopFill carries a partial hop across buffers,
    /// and leftover bytes smaller than a frame stay unread.
    /// </summary>
    private static void DrainPcm16(
        Java.Nio.ByteBuffer buffer,
        int channelCount,
        float[] hopMono,
        ref int hopFill,
        int hopFrames,
        List<float> pendingRms,
        ref int pendingHops)
    {
        var bytesPerFrame = 2 * channelCount;
        var scratch = new byte[Math.Min(buffer.Remaining(), bytesPerFrame * 1024)];

        while (buffer.Remaining() >= bytesPerFrame && pendingHops < MaxHops)
        {
            var toRead = Math.Min(buffer.Remaining(), scratch.Length);
            toRead -= toRead % bytesPerFrame;
            if (toRead <= 0)
                break;

            buffer.Get(scratch, 0, toRead);
            var framesThisChunk = toRead / bytesPerFrame;
            for (var f = 0; f < framesThisChunk && pendingHops < MaxHops; f++)
            {
                var o = f * bytesPerFrame;
                var sample = 0;
                for (var ch = 0; ch < channelCount; ch++)
                {
                    var p = o + ch * 2;
                    // Low byte first; the short cast restores the sign of the combined 16-bit
                    // value.
                    var v = (short)(scratch[p] | (scratch[p + 1] << 8));
                    sample += v;
                }
                hopMono[hopFill++] = sample / (float)channelCount / 32768f;
                if (hopFill >= hopFrames)
                {
                    pendingRms.Add(ComputeRms(hopMono, hopFrames));
                    pendingHops++;
                    hopFill = 0;
                }
            }
        }
    }

    /// <summary>
    /// Same hop logic as DrainPcm16 for 32-bit float output. Channel values are averaged without
    /// scaling, since float PCM is already nominally in -1..1.
    /// </summary>
    private static void DrainFloat(
        Java.Nio.ByteBuffer buffer,
        int channelCount,
        float[] hopMono,
        ref int hopFill,
        int hopFrames,
        List<float> pendingRms,
        ref int pendingHops)
    {
        var fb = buffer.AsFloatBuffer();
        while (fb.Remaining() >= channelCount && pendingHops < MaxHops)
        {
            float sample = 0f;
            for (var ch = 0; ch < channelCount; ch++)
                sample += fb.Get();
            hopMono[hopFill++] = sample / channelCount;
            if (hopFill >= hopFrames)
            {
                pendingRms.Add(ComputeRms(hopMono, hopFrames));
                pendingHops++;
                hopFill = 0;
            }
        }
    }

    /// <summary>
    /// With 22 bars the fixed tables are copied. Otherwise the gain follows a half sine from 0.7 at
    /// the edges to 1.0 in the middle, and the variation runs from 0.05 to 0.18 in a fixed
    /// per-index pattern, so a given count always gets the same shape. For example, with 5 bars,
    /// bar 2 has t = 0.5 and gain 1.0, while bar 0 has seed 17 and variation 0.05 + 0.13 * 17 / 99
    /// ≈ 0.072.
    /// </summary>
    private static void BuildBarShape(int barCount, out float[] spatialGain, out float[] variationAmp)
    {
        spatialGain = new float[barCount];
        variationAmp = new float[barCount];

        for (var i = 0; i < barCount; i++)
        {
            if (barCount == SpatialGain22.Length)
            {
                spatialGain[i] = SpatialGain22[i];
                variationAmp[i] = VariationAmp22[i];
                continue;
            }

            var t = barCount == 1 ? 0.5f : (float)i / (barCount - 1);
            spatialGain[i] = 0.7f + 0.3f * MathF.Sin(MathF.PI * t);
            var seed = (i * 37 + 17) % 100;
            var r = seed / 99f;
            variationAmp[i] = 0.05f + 0.13f * r;
        }
    }
}
