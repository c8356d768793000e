using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GarviRia.Operator.Services;

namespace GarviRia.Operator.UI;

public partial class MarketView : UserControl, IDisposable
{
    // The push channel's last reported state, shown under the chat title while not connected.
    private MarketConnectionState _marketState = MarketConnectionState.Connected;
    // Set once the push channel has connected, so a later Connected is a reconnection.
    private bool _marketConnectedBefore;
    // The value UnreadAttentionChanged last reported, so it is raised only on a change.
    private bool _unreadAttentionRaised;

    /// <summary>
    /// Counterpart of OnActivated for when the Chat tab is left: the chat is no longer in view,
    /// and what drew attention counts as seen (see UnreadAttentionChanged).
    /// </summary>
    public void OnDeactivated()
    {
        if (!_sessionActive)
            return;
        SnapshotChannelCache(_channel);
        _sessionActive = false;
        _market?.SetFocused(false);
        _scriptsTimer?.Stop();
        // The tab's highlight goes out; the rows asking for attention keep blinking in the list,
        // and a new message lights the tab again.
        ClearGlobalReplyAttention();
        _unreadAttentionRaised = false;
        UnreadAttentionChanged?.Invoke(false);
    }

    public void Dispose()
    {
        _scriptsTimer?.Stop();
        _inboxTimer?.Stop();
        _groupSearchTimer?.Stop();
        _emojiCloseTimer?.Stop();
        _softRefreshCts?.Cancel();
        _prefetchGen++;
        _loadGen++;
        _sessionActive = false;
        CancelVoiceRecording();
        ChatPlaybackHub.PlaybackStarting -= OnChatPlaybackStarting;
        if (_messageScroll != null)
            _messageScroll.ScrollChanged -= MessageScroll_ScrollChanged;
        if (_market != null)
        {
            _market.MessageReceived -= OnMessageReceived;
            _market.LotUpdated -= OnLotUpdated;
            _market.PresenceChanged -= OnPresenceChanged;
            _market.StatusChanged -= OnMarketStatusChanged;
            _market.ReactionsUpdated -= OnReactionsUpdated;
            _market.MessageEdited -= OnMessageEdited;
            _market.MessageDeleted -= OnMessageDeleted;
            _market.RatingUpdated -= OnRatingUpdated;
            _market.GroupMemberJoined -= OnGroupMemberJoined;
            _market.GroupMemberLeft -= OnGroupMemberLeft;
            _market.Dispose();
            _market = null;
        }
    }

    // ── Внимание: подсветка вкладки «Чат» ────────────────────────────────
    /// <summary>
    /// Raises UnreadAttentionChanged when the attention state changes: a reply to me in Global
    /// not seen yet, or a chat row asking for attention.
    /// </summary>
    private void NotifyUnreadAttention()
    {
        bool on = _globalReplyAttention || _chatList.Any(c => c.NeedsAttention && !c.IsActive);
        if (on == _unreadAttentionRaised)
            return;
        _unreadAttentionRaised = on;
        UnreadAttentionChanged?.Invoke(on);
    }

    private void RegisterGlobalReplyAttention()
    {
        _globalReplyAttention = true;
        var global = FindChatItem("global");
        if (global != null && !global.IsActive)
            global.NeedsAttention = true;
        ApplyChatsRailBlink();
        NotifyUnreadAttention();
    }

    private void ClearGlobalReplyAttention()
    {
        if (!_globalReplyAttention)
            return;
        _globalReplyAttention = false;
        var global = FindChatItem("global");
        if (global != null)
            global.NeedsAttention = false;
        ApplyChatsRailBlink();
        NotifyUnreadAttention();
    }

    // ── Таймеры ───────────────────────────────────────────────────────────
    /// <summary>Refreshes the scripts panel every 30 s while the chat is shown.</summary>
    private void EnsureScriptsTimer()
    {
        if (_scriptsTimer == null)
        {
            _scriptsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _scriptsTimer.Tick += (_, _) =>
            {
                if (_sessionActive && IsVisible)
                    _ = LoadScriptsRootAsync(true);
            };
        }
        _scriptsTimer.Start();
    }

    /// <summary>
    /// Every 20 s checks the chats that are not open for messages the push channel did not
    /// deliver (for example while it was reconnecting).
    /// </summary>
    private void EnsureInboxTimer()
    {
        if (_inboxTimer == null)
        {
            _inboxTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            _inboxTimer.Tick += (_, _) => _ = PollInboxAsync();
        }
        _inboxTimer.Start();
    }

    /// <summary>
    /// For each DM and group row, compares the channel's newest message id on the server with
    /// the newest one known here. A newer one flags the row and updates its preview; a cache
    /// that missed messages is dropped so the chat loads afresh when opened. A hard reload
    /// cancels the round (_softRefreshCts).
    /// </summary>
    private async Task PollInboxAsync()
    {
        if (_market == null || string.IsNullOrEmpty(_login) || _softRefreshCts != null)
            return;
        var cts = new CancellationTokenSource();
        _softRefreshCts = cts;
        try
        {
            var channels = _chatList.Where(c => !c.IsGlobal)
                .Select(ChannelOfItem)
                .Where(c => !string.IsNullOrEmpty(c) && !string.Equals(c, _channel, StringComparison.OrdinalIgnoreCase))
                .Select(c => c!)
                .ToList();
            foreach (var channel in channels)
            {
                if (cts.IsCancellationRequested || _market == null) return;
                var (page, _, newestId) = await _market.GetMessagesPageAsync(channel, null, null, 1).ConfigureAwait(true);
                if (cts.IsCancellationRequested) return;
                if (newestId == null || string.Equals(channel, _channel, StringComparison.OrdinalIgnoreCase)) continue;

                // Without a read mark or loaded history there is nothing to compare with.
                bool hasMark = _lastReadByChannel.TryGetValue(channel, out var lastRead);
                _channelCache.TryGetValue(channel, out var cache);
                long known = cache?.Messages.LastOrDefault(m => m.Id > 0)?.Id ?? 0;
                if (!hasMark && (cache == null || !cache.HistoryLoaded)) continue;
                if (newestId.Value <= Math.Max(known, lastRead)) continue;

                if (cache != null && cache.HistoryLoaded)
                {
                    cache.Messages.Clear();
                    cache.HistoryLoaded = false;
                }
                var last = page.LastOrDefault();
                if (last != null)
                    UpdateChatListPreview(channel, last.Sender, last.Body, last.CreatedAt);
                var item = FindChatItemByChannel(channel);
                if (item != null && last != null && !(item.NeedsAttention && item.UnreadCount > 0)
                    && !string.Equals(last.Sender, _login, StringComparison.OrdinalIgnoreCase))
                {
                    item.UnreadCount = Math.Max(1, item.UnreadCount);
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
            if (ReferenceEquals(_softRefreshCts, cts))
                _softRefreshCts = null;
            cts.Dispose();
        }
    }

    // ── Живые события ─────────────────────────────────────────────────────
    /// <summary>
    /// Lot fields are init-only, so every row showing the lot (in the open list and in every
    /// cache) is replaced by a copy carrying the new state.
    /// </summary>
    private void OnLotUpdated(MarketLotInfo lot)
    {
        foreach (var cache in _channelCache.Values)
        {
            var list = cache.Messages;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].IsLot && list[i].LotId == lot.Id)
                    list[i] = list[i].WithLot(lot);
            }
        }
    }

    private void OnPresenceChanged(IReadOnlyList<MarketPresenceUser> users)
    {
        ApplyPresence(users);
    }

    /// <summary>
    /// Shows the push channel's state under the chat title. When it comes back after a drop,
    /// messages missed meanwhile are fetched: the open chat is reloaded if it follows the
    /// bottom, otherwise its window is marked as not the newest so scrolling down fetches them.
    /// This holds while the tab is hidden too: returning to it reuses the open chat's cache.
    /// </summary>
    private void OnMarketStatusChanged(MarketConnectionState state)
    {
        var previous = _marketState;
        _marketState = state;
        ApplyMarketStatus();
        if (state != MarketConnectionState.Connected || previous == MarketConnectionState.Connected)
            return;
        bool reconnected = _marketConnectedBefore;
        _marketConnectedBefore = true;
        if (reconnected)
        {
            if (_stickToBottom)
                _ = HardReloadActiveChannelAsync("reconnect");
            else
            {
                _hasMoreNewer = true;
                UpdateJumpDownUi();
            }
            _ = PollInboxAsync();
        }
    }

    /// <summary>UpdateChatTitle clears the subtitle, so the state is re-applied after it.</summary>
    private void ApplyMarketStatus()
    {
        if (TxtChatSubtitle == null) return;
        TxtChatSubtitle.Text = _marketState switch
        {
            MarketConnectionState.Connecting => "Подключение…",
            MarketConnectionState.Disconnected => "Нет соединения с сервером",
            _ => "",
        };
    }

    // ── Участники и список чатов ──────────────────────────────────────────
    /// <summary>
    /// Choosing a participant opens the DM with them; the selection is cleared again so the same
    /// participant can be chosen twice. Refills of the list (_suppressPresenceSelect) are ignored.
    /// </summary>
    private void PresenceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressPresenceSelect) return;
        if (PresenceList.SelectedItem is not PresenceVm p) return;
        _suppressPresenceSelect = true;
        try { PresenceList.SelectedItem = null; }
        finally { _suppressPresenceSelect = false; }
        if (string.IsNullOrEmpty(p.Login) || string.Equals(p.Login, _login, StringComparison.OrdinalIgnoreCase))
            return;
        _activeGroupId = null;
        OpenDm(p.Login);
    }

    /// <summary>
    /// Removes a DM row and remembers the peer in _closedDmPeers, so the row is not added back
    /// until a new message from them arrives. An open conversation falls back to Global.
    /// </summary>
    private void MenuRemoveDm_Click(object sender, RoutedEventArgs e)
    {
        var item = ChatList.SelectedItem as ChatListItemVm
            ?? (sender as FrameworkElement)?.DataContext as ChatListItemVm
            ?? _contextChatItem;
        if (item == null || item.IsGlobal || item.IsGroup || string.IsNullOrEmpty(item.Peer)) return;
        var peer = item.Peer;
        _closedDmPeers.Add(peer);
        SaveClosedDmPeers();
        if (_pinnedChatKeys.Remove(item.Key))
            SavePinnedChats();
        _chatList.Remove(item);

        bool open = !string.IsNullOrEmpty(_login)
                    && string.Equals(_channel, MarketService.DmChannel(_login, peer), StringComparison.OrdinalIgnoreCase);
        if (string.Equals(_dmPeer, peer, StringComparison.OrdinalIgnoreCase))
            _dmPeer = null;
        if (open)
            OpenGlobalChatTab();
        ApplyChatsRailBlink();
        NotifyUnreadAttention();
        e.Handled = true;
    }
}
