namespace MobApp.Platforms.Android;

public sealed partial class AndroidPlaybackWaveformProbe
{
    /// <summary>
    /// Appends one hop's band magnitudes to pending: one Goertzel magnitude per bar, in bar order.
    /// </summary>
    private static void FlushHop(float[] hop, int count, List<float> pending, float[] goertzelCoeff)
    {
        for (var bar = 0; bar < goertzelCoeff.Length; bar++)
            pending.Add(GoertzelMagnitude(hop, count, goertzelCoeff[bar]));
    }
}
