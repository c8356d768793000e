using System.Windows;
using System.Windows.Controls;
using GarviRia.Operator.Services;

namespace GarviRia.Operator.UI;

public partial class MarketView : UserControl, IDisposable
{
    // How many channels _recentChannels remembers.
    private const int RecentChannelsMax = 8;

    /// <summary>
    /// Binds the channel's cache collection to the list (no copying), restores that channel's
    /// paging and scroll state, and loads the newest page only when the cache has no history or
    /// a reload is forced. Switching to the channel already shown (or already being loaded)
    /// without forceReload only refreshes the title and the active row.
    /// </summary>
    private void SwitchToChannel(string channel, string? peer = null, bool forceReload = false)
    {
        if (string.IsNullOrEmpty(channel))
            channel = "global";

        bool same = string.Equals(channel, _channel, StringComparison.OrdinalIgnoreCase)
                    && ReferenceEquals(_messages, GetOrCreateChannelCache(channel).Messages);
        // A repeated switch to the channel whose first page is still loading is ignored, so
        // double clicks do not start a second load.
        if (same && !forceReload
            && string.Equals(_pendingSwitchKey, channel, StringComparison.OrdinalIgnoreCase))
            return;

        // The scroll and paging state of the channel being left is kept in its cache, so coming
        // back shows the same place.
        if (!same)
            SnapshotChannelCache(_channel);

        int switchGen = ++_channelSwitchGen;
        _channel = channel;
        if (channel.StartsWith("dm:", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrEmpty(peer) && !string.IsNullOrEmpty(_login)
                && TryGetDmPeer(channel, _login, out var resolved))
                peer = resolved;
            if (!string.IsNullOrEmpty(peer))
            {
                _dmPeer = peer;
                EnsureDmTab(peer, false, false);
            }
            _activeGroupId = null;
            _deferredDmOpenPeer = null;
        }
        else if (channel.StartsWith("group:", StringComparison.OrdinalIgnoreCase)
                 && long.TryParse(channel.AsSpan(6), out var gid))
        {
            _activeGroupId = gid;
        }

        _recentChannels.RemoveAll(c => string.Equals(c, channel, StringComparison.OrdinalIgnoreCase));
        _recentChannels.Insert(0, channel);
        if (_recentChannels.Count > RecentChannelsMax)
            _recentChannels.RemoveRange(RecentChannelsMax, _recentChannels.Count - RecentChannelsMax);

        var cache = GetOrCreateChannelCache(channel);
        if (!same)
        {
            // A pending loads of the old channel see a new generation and drop their page; their
            // finally then leaves _loadingMessages alone, so it is cleared here.
            _loadGen++;
            _loadingMessages = false;
            _loadingOlder = false;
            _loadingNewer = false;
            // Reply and edit bars belong to a message of the channel being left.
            ClearReplyTarget();
            ClearEditTarget();
            BindMessageList(cache.Messages);
            _hasMoreOlder = cache.HasMoreOlder;
            _hasMoreNewer = cache.HasMoreNewer;
            _stickToBottom = cache.StickToBottom;
            _unreadBelow = cache.UnreadBelow;
        }

        UpdateChatTitle();
        ApplyMarketStatus();
        var active = FindChatItemForChannel(channel);
        foreach (var item in _chatList)
            item.IsActive = ReferenceEquals(item, active);
        if (active != null)
            active.NeedsAttention = false;
        _ = UpdatePresenceScopeForChannelAsync();
        EnsureMessageScroll();

        bool needsLoad = forceReload || !cache.HistoryLoaded;
        if (needsLoad && _market != null)
        {
            _scrollPagingEnabled = false;
            _pendingSwitchKey = channel;
            _ = LoadFirstPageAsync(channel, forceReload, switchGen);
            return;
        }

        _ = RestoreChannelScrollAsync(cache, switchGen);
    }

    /// <summary>
    /// Puts the list back where the channel was left: at the bottom when it was stuck there,
    /// otherwise at the saved offset. Read marks are not synced while the offset settles.
    /// </summary>
    private async Task RestoreChannelScrollAsync(ChannelCache cache, int switchGen)
    {
        _scrollPagingEnabled = false;
        _suppressReadSync = true;
        try
        {
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
            if (switchGen != _channelSwitchGen) return;
            var sv = EnsureMessageScroll();
            if (_stickToBottom || sv == null)
            {
                ScrollMessagesToEnd();
                MarkChannelReadToEnd();
            }
            else
            {
                _suppressScrollHandler = true;
                try { sv.ScrollToVerticalOffset(Math.Min(cache.ScrollOffset, sv.ScrollableHeight)); }
                finally { _suppressScrollHandler = false; }
            }
            RecalcUnreadBelow();
        }
        finally
        {
            if (switchGen == _channelSwitchGen)
            {
                _suppressReadSync = false;
                _scrollPagingEnabled = true;
            }
        }
    }

    private void OpenDm(string peer)
    {
        if (string.IsNullOrWhiteSpace(peer) || string.IsNullOrEmpty(_login))
            return;
        // Opening a conversation on purpose brings a removed peer back into the list.
        if (_closedDmPeers.Remove(peer))
            SaveClosedDmPeers();
        EnsureDmTab(peer, false, true);
        _dmPeer = peer;
        // While the tab is not shown the peer is only remembered; OnActivated opens it with the
        // history it already has.
        if (!_sessionActive)
        {
            _deferredDmOpenPeer = peer;
            return;
        }
        SwitchToChannel(MarketService.DmChannel(_login, peer), peer, false);
    }

    /// <summary>
    /// Makes sure the DM row with <paramref name="peer"/> is in the chat list. A peer the user
    /// removed stays out unless <paramref name="incoming"/> (a new message from them) brings the
    /// conversation back; <paramref name="select"/> also selects the row in the list.
    /// </summary>
    private void EnsureDmTab(string peer, bool incoming, bool select)
    {
        if (string.IsNullOrWhiteSpace(peer))
            return;
        if (_closedDmPeers.Contains(peer))
        {
            if (!incoming)
                return;
            _closedDmPeers.Remove(peer);
            SaveClosedDmPeers();
        }

        var item = FindChatItem(peer);
        if (item == null)
        {
            item = new ChatListItemVm { Peer = peer, Title = peer };
            item.IsPinned = _pinnedChatKeys.Contains(item.Key);
            var presence = _presence.FirstOrDefault(p => string.Equals(p.Login, peer, StringComparison.OrdinalIgnoreCase));
            item.StatusBrush = presence?.StatusBrush ?? MarketBrushes.OfflineBrush;
            if (presence?.AvatarImage != null)
                item.AvatarImage = presence.AvatarImage;
            _chatList.Add(item);

            // The row's preview comes from the last cached message of the conversation, if any.
            if (!string.IsNullOrEmpty(_login)
                && _channelCache.TryGetValue(MarketService.DmChannel(_login, peer), out var cache))
            {
                var last = cache.Messages.LastOrDefault(m => !m.IsSystem);
                if (last != null)
                    item.SetLastActivity(last.Sender, string.IsNullOrEmpty(last.RawBody) ? last.BodyText : last.RawBody,
                        _login, last.CreatedAt ?? DateTime.Now);
            }
        }

        if (select)
            ChatList.SelectedItem = item;
    }

    /// <summary>
    /// A DM channel is "dm:" followed by the two logins joined by ':' (see MarketService.DmChannel);
    /// the peer is the one that is not <paramref name="login"/> (a DM with oneself gives oneself).
    /// </summary>
    private static bool TryGetDmPeer(string channel, string login, out string peer)
    {
        peer = "";
        if (string.IsNullOrEmpty(channel) || !channel.StartsWith("dm:", StringComparison.OrdinalIgnoreCase))
            return false;
        var parts = channel.Substring(3).Split(':');
        if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
            return false;
        if (string.Equals(parts[0], login, StringComparison.OrdinalIgnoreCase))
            peer = parts[1];
        else if (string.Equals(parts[1], login, StringComparison.OrdinalIgnoreCase))
            peer = parts[0];
        else
            return false;
        return true;
    }

    /// <summary>
    /// Fills the chat list (groups from the server, DM rows for the conversations with a read
    /// mark), then loads the newest page of every other chat in the background, at most two at
    /// a time (_prefetchGate). A newer call (_prefetchGen) drops what an older one still fetches.
    /// </summary>
    private async Task WarmChatListThenPrefetchAsync()
    {
        if (_market == null || string.IsNullOrEmpty(_login))
            return;
        int gen = ++_prefetchGen;
        await LoadGroupsAsync(false).ConfigureAwait(true);
        if (gen != _prefetchGen)
            return;

        foreach (var channel in _lastReadByChannel.Keys.ToList())
        {
            if (TryGetDmPeer(channel, _login, out var peer) && !string.IsNullOrEmpty(peer))
                EnsureDmTab(peer, false, false);
        }
        SyncChatListPresence();
        ApplyChatsRailBlink();
        // The open chat's header was set before the groups came: the Global or group title
        // colour and the edit button (CanEdit) follow the server's rows.
        UpdateChatTitle();
        ApplyMarketStatus();

        // Recently opened chats are fetched first.
        var channels = _chatList
            .Select(ChannelOfItem)
            .Where(c => !string.IsNullOrEmpty(c))
            .Select(c => c!)
            .OrderBy(c =>
            {
                int i = _recentChannels.FindIndex(r => string.Equals(r, c, StringComparison.OrdinalIgnoreCase));
                return i < 0 ? int.MaxValue : i;
            })
            .ToList();
        await Task.WhenAll(channels.Select(c => PrefetchChannelAsync(c, gen))).ConfigureAwait(true);
    }

    private string? ChannelOfItem(ChatListItemVm item)
    {
        if (item.IsGlobal) return "global";
        if (item.IsGroup) return item.Channel;
        if (string.IsNullOrEmpty(_login) || string.IsNullOrEmpty(item.Peer)) return null;
        return MarketService.DmChannel(_login, item.Peer);
    }

    private async Task PrefetchChannelAsync(string channel, int gen)
    {
        await _prefetchGate.WaitAsync().ConfigureAwait(true);
        try
        {
            if (gen != _prefetchGen || _market == null) return;
            var cache = GetOrCreateChannelCache(channel);
            // The open channel loads through SwitchToChannel; a channel with history needs nothing.
            if (cache.HistoryLoaded || string.Equals(channel, _channel, StringComparison.OrdinalIgnoreCase))
                return;

            var (page, hasMore, _) = await _market.GetMessagesPageAsync(channel, null, null, PageSize).ConfigureAwait(true);
            if (gen != _prefetchGen || cache.HistoryLoaded
                || string.Equals(channel, _channel, StringComparison.OrdinalIgnoreCase))
                return;

            var added = new List<MessageVm>();
            foreach (var info in page.OrderBy(m => m.Id))
            {
                if (cache.Messages.Any(m => m.Id == info.Id)) continue;
                var vm = MessageVm.From(info, _login!, _settings!);
                InsertSorted(cache.Messages, vm);
                added.Add(vm);
            }
            ApplyTelegramGrouping(cache.Messages);
            cache.HistoryLoaded = true;
            cache.HasMoreOlder = hasMore;
            cache.HasMoreNewer = false;
            cache.StickToBottom = true;
            // As after every other page, the new rows' previews and link cards are loaded; a later
            // switch to the cached channel does not load them.
            _ = LoadMediaPreviewsAsync(added);

            var last = page.LastOrDefault(m => !string.Equals(m.Kind, "system", StringComparison.OrdinalIgnoreCase));
            if (last != null)
                UpdateChatListPreview(channel, last.Sender, last.Body, last.CreatedAt);

            // Messages newer than the read mark count as unread; a chat never opened has no mark
            // and is not flagged.
            var item = FindChatItemByChannel(channel);
            if (item != null && _lastReadByChannel.TryGetValue(channel, out var lastRead))
            {
                int unread = page.Count(m => m.Id > lastRead
                                             && !string.Equals(m.Sender, _login, StringComparison.OrdinalIgnoreCase)
                                             && !string.Equals(m.Kind, "system", StringComparison.OrdinalIgnoreCase));
                if (unread > 0 && !item.IsGlobal)
                {
                    item.UnreadCount = Math.Max(item.UnreadCount, unread);
                    item.NeedsAttention = true;
                    ApplyChatsRailBlink();
                    NotifyUnreadAttention();
                }
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            _prefetchGate.Release();
        }
    }

    /// <summary>
    /// Unlike FindChatItemForChannel, a DM channel is resolved by its own peer rather than the
    /// open one.
    /// </summary>
    private ChatListItemVm? FindChatItemByChannel(string channel)
    {
        if (channel.StartsWith("dm:", StringComparison.OrdinalIgnoreCase))
            return !string.IsNullOrEmpty(_login) && TryGetDmPeer(channel, _login, out var peer)
                ? FindChatItem(peer) : null;
        return FindChatItem(channel);
    }

    /// <summary>
    /// Reloads the open channel's newest page, replacing the cached server messages (local
    /// pending ones stay). Only one reload runs at a time (_hardReloadGate); it cancels the
    /// background inbox refresh and any prefetch in flight.
    /// </summary>
    private async Task HardReloadActiveChannelAsync(string reason)
    {
        if (_market == null || Interlocked.Exchange(ref _hardReloadGate, 1) == 1)
            return;
        try
        {
            ++_initEpoch;
            _softRefreshCts?.Cancel();
            _prefetchGen++;
            int switchGen = ++_channelSwitchGen;
            _loadGen++;
            _scrollPagingEnabled = false;
            _pendingSwitchKey = _channel;
            await LoadFirstPageAsync(_channel, true, switchGen).ConfigureAwait(true);
        }
        finally
        {
            _hardReloadGate = 0;
        }
    }
}
