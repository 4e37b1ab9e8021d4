/*
 * Declares a waveform probe that decodes levels from a file once for a given bar count. It then
 * reports the time span it covers and fills bar levels for a playback position.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MobApp.Services;

/// <summary>
/// One-shot PCM/amplitude decode for waveform UI only (never replaces MediaPlayer/ExoPlayer).
/// </summary>
public interface IPlaybackWaveformProbe : IDisposable
{
    bool IsReady { get; }

    bool IsPreparing { get; }

    TimeSpan CoverageStart { get; }

    TimeSpan CoverageEnd { get; }

    Task<bool> PrepareFromFileAsync(
        string filePath,
        int barCount,
        TimeSpan startPosition = default,
        TimeSpan coverPosition = default,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Fills the caller-supplied levels array and returns whether levels were available for that
    /// position.
    /// </summary>
    bool TryGetLevels(TimeSpan position, float[] levels);

    void ResetSmoothing();

    bool Covers(TimeSpan position);

    void Stop();
}
