namespace MobApp.Services;

/// <summary>Arbitrates Android audio focus between playback and internal voice requests.</summary>
public interface IAudioFocusService
{
    /// <summary>
    /// Returns whether focus was granted; callers decide whether to start playback on false.
    /// </summary>
    bool RequestFocus();

    void AbandonFocus();

    /// <summary>
    /// Lets playback avoid taking focus while a voice call or voice request is in progress.
    /// </summary>
    bool IsVoiceCommunicationActive();
}
