/*
 * Implements the waveform probe as permanently unprepared: preparing always reports false, it
 * covers no position, both coverage bounds stay at zero, and it never yields levels.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MobApp.Services;

/// <summary>Placeholder for platforms without PCM wave extraction.</summary>
public sealed class NoOpPlaybackWaveformProbe : IPlaybackWaveformProbe, System.IDisposable
{
    public bool IsReady => false;
    public bool IsPreparing => false;
    public System.TimeSpan CoverageStart => System.TimeSpan.Zero;
    public System.TimeSpan CoverageEnd => System.TimeSpan.Zero;

    public Task<bool> PrepareFromFileAsync(
        string filePath,
        int barCount,
        System.TimeSpan startPosition = default,
        System.TimeSpan coverPosition = default,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(false);
    }

    /// <summary>
    /// Returns false without writing to the levels array, so the caller's buffer keeps its previous
    /// contents.
    /// </summary>
    public bool TryGetLevels(System.TimeSpan position, float[] levels) => false;

    public void ResetSmoothing()
    {
    }

    public bool Covers(System.TimeSpan position) => false;

    public void Stop()
    {
    }

    public void Dispose()
    {
    }
}
