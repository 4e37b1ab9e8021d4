namespace MobApp.Services;

/// <summary>No-op audio focus for platforms that do not duck external media.</summary>
public sealed class NoOpAudioFocusService : IAudioFocusService
{
    /// <summary>
    /// Reports that focus was granted so playback goes on with no focus handling.
    /// </summary>
    public bool RequestFocus() => true;

    public void AbandonFocus()
    {
    }

    public bool IsVoiceCommunicationActive() => false;
}
