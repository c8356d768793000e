namespace GarviRia.Operator.UI;

/// <summary>
/// One channel's loaded history and where the user was in it, so returning to the channel neither
/// reloads the history nor loses the scroll position and the jump-down counter.
/// </summary>
internal sealed class ChannelCache
{
    /// <summary>Bound directly as the message list's ItemsSource while the channel is open.</summary>
    public BulkObservableCollection<MessageVm> Messages { get; } = new();

    /// <summary>The first page came from the server (the channel may still be empty).</summary>
    public bool HistoryLoaded { get; set; }

    /// <summary>Older messages remain on the server (paging up).</summary>
    public bool HasMoreOlder { get; set; } = true;

    /// <summary>Messages newer than the cached ones remain on the server (paging down).</summary>
    public bool HasMoreNewer { get; set; }

    /// <summary>The list was at its bottom when the channel was left, so it returns there.</summary>
    public bool StickToBottom { get; set; } = true;

    /// <summary>The list's vertical offset when the channel was left.</summary>
    public double ScrollOffset { get; set; }

    /// <summary>Unread messages below the view, shown on the jump-down button.</summary>
    public int UnreadBelow { get; set; }
}
