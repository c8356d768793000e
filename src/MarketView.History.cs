using System.Windows.Controls;
using System.Windows.Threading;
using GarviRia.Operator.Services;

namespace GarviRia.Operator.UI;

public partial class MarketView : UserControl, IDisposable
{
    /// <summary>
    /// Loads the channel's newest page into its cache. With <paramref name="replace"/> the
    /// server messages already cached are replaced by the page (local pending and failed ones,
    /// and those newer than the page, stay at the end); otherwise the page is merged in by id.
    /// The result is dropped when the channel was switched or reloaded meanwhile (_loadGen,
    /// _initEpoch).
    /// </summary>
    private async Task LoadFirstPageAsync(string channel, bool replace, int switchGen)
    {
        if (_market == null) return;
        int gen = _loadGen;
        int epoch = _initEpoch;
        _loadingMessages = true;
        try
        {
            var (page, hasMore, newestId) = await _market.GetMessagesPageAsync(channel, null, null, PageSize).ConfigureAwait(true);
            if (gen != _loadGen || epoch != _initEpoch
                || !string.Equals(channel, _channel, StringComparison.OrdinalIgnoreCase))
                return;

            var cache = GetOrCreateChannelCache(channel);
            var added = new List<MessageVm>();
            if (replace)
            {
                var rows = page.OrderBy(m => m.Id)
                    .Select(info => MessageVm.From(info, _login!, _settings!))
                    .ToList();
                added.AddRange(rows);
                // Optimistic rows that the server has not confirmed yet are not in the page, nor
                // are the ones pushed live (or confirmed) after the page was taken.
                long newest = newestId ?? 0;
                rows.AddRange(_messages.Where(m => m.IsLocalOnly || m.Id > newest));
                _messages.ReplaceAll(rows);
                ReorderMessagesInPlace();
            }
            else
            {
                foreach (var info in page.OrderBy(m => m.Id))
                {
                    if (_messages.Any(m => m.Id == info.Id)) continue;
                    if (TryAbsorbIntoPending(info)) continue;
                    var vm = MessageVm.From(info, _login!, _settings!);
                    InsertMessageSorted(vm);
                    added.Add(vm);
                }
            }
            ApplyTelegramGrouping(_messages);
            cache.HistoryLoaded = true;
            _hasMoreOlder = hasMore;
            _hasMoreNewer = false;
            _stickToBottom = true;
            _initialHistoryReady = true;
            SyncChatListPreviewFromOpenChannel();

            _suppressReadSync = true;
            try
            {
                await ScrollMessagesToEndAfterLayoutAsync().ConfigureAwait(true);
                // A switch meanwhile owns the read mark and the jump-down state; the page's
                // previews and avatars below are still loaded.
                if (switchGen == _channelSwitchGen)
                {
                    if (IsVisible && _sessionActive)
                        MarkChannelReadToEnd();
                    RecalcUnreadBelow();
                }
            }
            finally
            {
                _suppressReadSync = false;
            }
            SnapshotChannelCache(channel);
            _ = LoadMediaPreviewsAsync(added);
            _ = HydrateAvatarsAsync(added);
        }
        catch (Exception)
        {
        }
        finally
        {
            if (gen == _loadGen)
            {
                _loadingMessages = false;
                // A restore cut short by this load's switch left read syncing off for it.
                _suppressReadSync = false;
                if (string.Equals(_pendingSwitchKey, channel, StringComparison.OrdinalIgnoreCase))
                    _pendingSwitchKey = null;
                _scrollPagingEnabled = true;
            }
        }
    }

    /// <summary>
    /// Loads the page just older than the oldest server message shown (scrolled to the top),
    /// and keeps the rows in view where they were by moving the offset by the added height.
    /// </summary>
    private async Task LoadOlderMessagesAsync()
    {
        if (_market == null || _loadingOlder || _loadingMessages || !_hasMoreOlder || _messages.Count == 0)
            return;
        long anchorId = _messages.FirstOrDefault(m => m.Id > 0)?.Id ?? 0;
        if (anchorId <= 0) return;

        _loadingOlder = true;
        int gen = _loadGen;
        string channel = _channel;
        try
        {
            var (page, hasMore, _) = await _market.GetMessagesPageAsync(channel, anchorId, null, PageSize).ConfigureAwait(true);
            if (gen != _loadGen || !string.Equals(channel, _channel, StringComparison.OrdinalIgnoreCase))
                return;

            _hasMoreOlder = hasMore && page.Count > 0;
            var sv = EnsureMessageScroll();
            double extentBefore = sv?.ExtentHeight ?? 0;
            double offsetBefore = sv?.VerticalOffset ?? 0;
            var added = new List<MessageVm>();
            foreach (var info in page.OrderBy(m => m.Id))
            {
                if (_messages.Any(m => m.Id == info.Id)) continue;
                var vm = MessageVm.From(info, _login!, _settings!);
                InsertMessageSorted(vm);
                added.Add(vm);
            }
            if (added.Count == 0)
                return;
            ApplyTelegramGrouping(_messages);

            if (sv != null)
            {
                MessageList.UpdateLayout();
                _suppressScrollHandler = true;
                try { sv.ScrollToVerticalOffset(offsetBefore + sv.ExtentHeight - extentBefore); }
                finally { _suppressScrollHandler = false; }
            }
            SnapshotChannelCache(channel);
            _ = LoadMediaPreviewsAsync(added);
            _ = HydrateAvatarsAsync(added);
        }
        catch (Exception)
        {
        }
        finally
        {
            _loadingOlder = false;
            ReadAfterPagingIfAtEnd();
        }
    }

    /// <summary>Newer pages are loaded by the scroll handler when the bottom is reached.</summary>
    private async Task LoadNewerFromScrollAsync()
    {
        await LoadNewerMessagesAsync().ConfigureAwait(true);
        ReadAfterPagingIfAtEnd();
        UpdateJumpDownUi();
    }

    /// <summary>
    /// Reaching the bottom while a page was loading only set _markReadAfterLoad; the read mark is
    /// moved once paging has finished and the list is still at the real end.
    /// </summary>
    private void ReadAfterPagingIfAtEnd()
    {
        if (!_markReadAfterLoad || _loadingOlder || _loadingNewer) return;
        _markReadAfterLoad = false;
        if (!_hasMoreNewer && IsMessageScrollAtBottom())
            MarkChannelReadToEnd();
    }

    /// <summary>
    /// Server messages are ordered by id; local rows without a server id yet (negative temporary
    /// ids) come after them, in the order they were sent (LocalSeq).
    /// </summary>
    private static int CompareMessageOrder(MessageVm a, MessageVm b)
    {
        bool aLocal = a.Id <= 0, bLocal = b.Id <= 0;
        if (aLocal != bLocal) return aLocal ? 1 : -1;
        return aLocal ? a.LocalSeq.CompareTo(b.LocalSeq) : a.Id.CompareTo(b.Id);
    }

    private static void InsertSorted(IList<MessageVm> list, MessageVm vm)
    {
        // New rows are nearly always the newest, so the place is searched from the end.
        int i = list.Count;
        while (i > 0 && CompareMessageOrder(list[i - 1], vm) > 0)
            i--;
        list.Insert(i, vm);
    }

    private void InsertMessageSorted(MessageVm vm)
    {
        InsertSorted(_messages, vm);
    }

    /// <summary>
    /// Re-sorts the open list after rows changed their ids (a pending row confirmed by the
    /// server), moving only the rows out of place so the list keeps its containers.
    /// </summary>
    private void ReorderMessagesInPlace()
    {
        var sorted = _messages.ToList();
        // List.Sort is not stable; the index breaks ties so equal rows keep their order.
        var index = new Dictionary<MessageVm, int>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < sorted.Count; i++) index[sorted[i]] = i;
        sorted.Sort((a, b) =>
        {
            int c = CompareMessageOrder(a, b);
            return c != 0 ? c : index[a].CompareTo(index[b]);
        });
        for (int i = 0; i < sorted.Count; i++)
        {
            if (ReferenceEquals(_messages[i], sorted[i])) continue;
            int from = _messages.IndexOf(sorted[i]);
            _messages.Move(from, i);
        }
    }

    /// <summary>
    /// The open list is the cache's own collection, so the messages are always current; this
    /// keeps the channel's paging state and scroll position with it for when it is shown again.
    /// Only the open channel has a view state to keep.
    /// </summary>
    private void SnapshotChannelCache(string channel)
    {
        if (!string.Equals(channel, _channel, StringComparison.OrdinalIgnoreCase)) return;
        var cache = GetOrCreateChannelCache(channel);
        if (!ReferenceEquals(cache.Messages, _messages)) return;
        cache.HasMoreOlder = _hasMoreOlder;
        cache.HasMoreNewer = _hasMoreNewer;
        cache.StickToBottom = _stickToBottom;
        cache.UnreadBelow = _unreadBelow;
        if (_messageScroll != null)
            cache.ScrollOffset = _messageScroll.VerticalOffset;
    }

    /// <summary>
    /// Adds a live message to a channel that is not being viewed. A cache whose window stops
    /// short of the newest messages takes nothing, since the message would sit after a gap; it
    /// comes with the next newer page.
    /// </summary>
    private void AppendToChannelCache(string channel, MessageVm vm)
    {
        var cache = GetOrCreateChannelCache(channel);
        bool open = ReferenceEquals(cache.Messages, _messages);
        if (open ? _hasMoreNewer : cache.HasMoreNewer) return;
        if (vm.Id > 0 && cache.Messages.Any(m => m.Id == vm.Id)) return;
        InsertSorted(cache.Messages, vm);
        ApplyTelegramGrouping(cache.Messages);
        // The row's preview and link card load now, as for a message shown live; showing the
        // cached channel later loads nothing.
        _ = EnsureMediaPreviewAsync(vm);
        _ = EnsureLinkMetaAsync(vm);
    }
}
