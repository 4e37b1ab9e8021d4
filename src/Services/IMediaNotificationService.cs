using System;

namespace MobApp.Services;

/// <summary>
/// Interface for system Media notification (after exiting the app).
/// </summary>
public interface IMediaNotificationService
{
    /// <summary>
    /// Show the media notification.
    /// </summary>
    void Show(string title, string artist, bool isPlaying, string? coverImageUrl = null);

    /// <summary>
    /// Update playback state.
    /// </summary>
    void UpdatePlaybackState(bool isPlaying);

    /// <summary>
    /// Update position in the notification.
    /// </summary>
    void UpdatePosition(TimeSpan position, TimeSpan duration);

    /// <summary>
    /// Close the notification.
    /// </summary>
    void Dispose();
}
