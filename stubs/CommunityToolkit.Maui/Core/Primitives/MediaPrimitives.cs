// Stand-in for CommunityToolkit.Maui.Core.Primitives: MediaElement states and event arguments.
namespace CommunityToolkit.Maui.Core.Primitives;

public enum MediaElementState
{
    None,
    Opening,
    Buffering,
    Playing,
    Paused,
    Stopped,
    Failed,
}

public sealed class MediaStateChangedEventArgs(MediaElementState previousState, MediaElementState newState) : EventArgs
{
    public MediaElementState PreviousState { get; } = previousState;
    public MediaElementState NewState { get; } = newState;
}

public sealed class MediaPositionChangedEventArgs(TimeSpan position) : EventArgs
{
    public TimeSpan Position { get; } = position;
}

public sealed class MediaFailedEventArgs(string errorMessage) : EventArgs
{
    public string ErrorMessage { get; } = errorMessage;
}
