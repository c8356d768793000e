namespace GarviRia.Operator.UI;

/// <summary>
/// One player at a time: a player that starts announces itself, and every other player,
/// link embed and pop-out window pauses when it hears of a source other than itself.
/// </summary>
public static class ChatPlaybackHub
{
    public static event Action<object>? PlaybackStarting;

    public static void NotifyStarting(object source) => PlaybackStarting?.Invoke(source);
}
