/*
 * Partial part of the market view covering the chat list and the compose box. It loads newer
 * message pages below the last server message and drops any page that arrives after the channel or
 * load generation has moved on. It shows the chat list through a filtered, live-sorted collection
 * view, with pinned keys kept in the settings as a comma-separated string. Rows are opened by
 * click and flash while they need attention, using a handler tracked per row border. Enter sends
 * the text, Ctrl+V can send clipboard media, and the emoji popup closes on a short timer once the
 * pointer leaves it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GarviRia.Operator.Services;

namespace GarviRia.Operator.UI;

public partial class MarketView : System.Windows.Controls.UserControl, IDisposable
{
    // ── Окно загрузки новее ───────────────────────────────────────────────
    private async Task LoadNewerMessagesAsync()
    {
        // Returns early while a load is already running, once the server has said nothing newer
        // exists, or when nothing is loaded to page from.
        if (_market == null || _loadingNewer || !_hasMoreNewer || _messages.Count == 0)
            return;
        // Если последнее отображаемое сообщение ещё не дошло до сервера (pending/failed),
        // используем последний серверный (Id > 0) как курсор — иначе пагинация сломается.
        long anchorId = _messages.LastOrDefault(m => m.Id > 0)?.Id ?? 0;
        // With no server message loaded there is no cursor, so paging cannot start.
        if (anchorId <= 0) return;

        // The flag, generation and channel are captured before the await. This lets a reply that
        // lands after a channel switch or reload be recognised as stale and thrown away.
        _loadingNewer = true;
        int gen = _loadGen;
        string channel = _channel;
        try
        {
            // The anchor is passed as the third argument, and the third element of the returned
            // tuple is ignored.
            var (page, hasMore, _) = await _market.GetMessagesPageAsync(channel, null, anchorId, PageSize);
            if (gen != _loadGen || !string.Equals(channel, _channel, StringComparison.OrdinalIgnoreCase))
                return;

            // An empty page means the end has been reached. No further newer loads happen for this
            // list until _hasMoreNewer is set again elsewhere.
            if (page.Count == 0)
            {
                _hasMoreNewer = false;
                RecalcUnreadBelow();
                return;
            }

            _hasMoreNewer = hasMore;
            var added = new List<MessageVm>();
            // Rows are inserted in ascending id order. Ids already shown are skipped, so
            // overlapping pages do not duplicate rows.
            foreach (var info in page.OrderBy(m => m.Id))
            {
                if (_messages.Any(m => m.Id == info.Id)) continue;
                // A message that TryAbsorbIntoPending accepts does not get a new row.
                if (TryAbsorbIntoPending(info)) continue;
                // Relies on _login and _settings being set once a market is present.
                var vm = MessageVm.From(info, _login!, _settings!);
                InsertMessageSorted(vm);
                added.Add(vm);
            }
            // Grouping is recomputed over the whole list, because new rows can change how their
            // neighbours are grouped.
            ApplyTelegramGrouping(_messages);
            RecalcUnreadBelow();
            // Media previews and avatars are fetched only for the rows just added.
            LoadMediaPreviewsAsync(added);
            HydrateAvatarsAsync(added);
            SnapshotChannelCache(channel);
        }
        catch (Exception)
        {
        }
        finally
        {
            // Cleared even after an error or an early stale return, so the next scroll can try
            // again.
            _loadingNewer = false;
        }
    }

    // ── ViewSource ────────────────────────────────────────────────────────
    private void InitChatListView()
    {
        // The global row is ensured before the view is built, so it exists from the first render.
        EnsureGlobalChatItem();
        _chatListView = System.Windows.Data.CollectionViewSource.GetDefaultView(_chatList);
        _chatListView.Filter = ChatListFilter;
        _chatListView.SortDescriptions.Clear();
        // Sort order is pin rank ascending, then most recent activity first, then title. With live
        // sorting on, a row moves as soon as one of these properties changes, without a manual
        // Refresh.
        _chatListView.SortDescriptions.Add(new SortDescription(nameof(ChatListItemVm.PinRank), ListSortDirection.Ascending));
        _chatListView.SortDescriptions.Add(new SortDescription(nameof(ChatListItemVm.LastActivityTicks), ListSortDirection.Descending));
        _chatListView.SortDescriptions.Add(new SortDescription(nameof(ChatListItemVm.TitleSort), ListSortDirection.Ascending));
        if (_chatListView is ICollectionViewLiveShaping live)
        {
            live.IsLiveSorting = true;
            live.LiveSortingProperties.Clear();
            live.LiveSortingProperties.Add(nameof(ChatListItemVm.PinRank));
            live.LiveSortingProperties.Add(nameof(ChatListItemVm.LastActivityTicks));
            live.LiveSortingProperties.Add(nameof(ChatListItemVm.TitleSort));
        }

        ChatList.ItemsSource = _chatListView;
        if (GroupSearchList != null)
            GroupSearchList.ItemsSource = _groupSearchHits;
    }

    /// <summary>
    /// Matches titles case-insensitively against the trimmed search text. For example, a query of "
    /// ab " matches "Tabby". Empty text shows every row.
    /// </summary>
    private bool ChatListFilter(object obj)
    {
        if (obj is not ChatListItemVm vm) return false;
        var q = (TxtChatsSearch?.Text ?? "").Trim();
        if (string.IsNullOrEmpty(q)) return true;
        return vm.Title.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    private void TxtChatsSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Refresh is needed because the filter reads the text box directly and has no binding that
        // would re-run it.
        _chatListView?.Refresh();
        ScheduleGroupSearch();
    }

    // ── Закреп чатов (persist) ────────────────────────────────────────────
    private void LoadPinnedChats()
    {
        _pinnedChatKeys.Clear();
        // For example, "a, b,,c " yields the keys a, b and c, because empty parts are dropped and
        // the rest trimmed.
        foreach (var key in (_settings?.MarketPinnedChats ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!string.IsNullOrWhiteSpace(key)) _pinnedChatKeys.Add(key);
        }

        // Reapplies the pin flag to rows that already exist. Rows created later must check
        // _pinnedChatKeys themselves, as EnsureGlobalChatItem does.
        foreach (var item in _chatList)
            item.IsPinned = _pinnedChatKeys.Contains(item.Key);
        _chatListView?.Refresh();
    }

    private void SavePinnedChats()
    {
        if (_settings == null) return;
        // Persists the whole set on every call, in the same comma-separated form that
        // LoadPinnedChats parses.
        _settings.MarketPinnedChats = string.Join(",", _pinnedChatKeys);
        _settings.Save();
    }

    // ── СПИСОК ЧАТОВ ──────────────────────────────────────────────────────
    private void EnsureGlobalChatItem()
    {
        // Keeps a single global row. Calling this again is a no-op.
        if (_chatList.Any(c => c.IsGlobal)) return;
        var g = ChatListItemVm.Global();
        g.IsPinned = _pinnedChatKeys.Contains(g.Key);
        _chatList.Insert(0, g);
    }

    private ChatListItemVm? FindChatItem(string peerOrChannel)
    {
        // An empty value or "global" maps to the global row. "group:42" maps through
        // FindGroupItem(42). Anything else, including "group:" followed by non-numeric text, is
        // matched case-insensitively against DM peers only.
        if (string.IsNullOrEmpty(peerOrChannel)
            || string.Equals(peerOrChannel, "global", StringComparison.OrdinalIgnoreCase))
            return _chatList.FirstOrDefault(c => c.IsGlobal);
        if (peerOrChannel.StartsWith("group:", StringComparison.OrdinalIgnoreCase)
            && long.TryParse(peerOrChannel.AsSpan(6), out var gid))
            return FindGroupItem(gid);
        return _chatList.FirstOrDefault(c => !c.IsGlobal && !c.IsGroup
                                           && string.Equals(c.Peer, peerOrChannel, StringComparison.OrdinalIgnoreCase));
    }

    private void UpdateChatTitle()
    {
        if (TxtChatTitle == null) return;
        var item = FindChatItemForChannel(_channel);
        // Group and global rows take their title and brush from the list item. Otherwise the
        // global title is shown for the global channel or when no DM peer is set, and the peer
        // name in the remaining case.
        if (item != null && (item.IsGroup || item.IsGlobal))
        {
            TxtChatTitle.Text = item.IsGlobal ? Loc.Get("StrMarketGlobal") : item.Title;
            TxtChatTitle.Foreground = item.TitleBrush ?? System.Windows.Media.Brushes.White;
        }
        else if (string.Equals(_channel, "global", StringComparison.OrdinalIgnoreCase)
                 || string.IsNullOrEmpty(_dmPeer))
        {
            TxtChatTitle.Text = Loc.Get("StrMarketGlobal");
            TxtChatTitle.Foreground = System.Windows.Media.Brushes.White;
        }
        else
        {
            TxtChatTitle.Text = _dmPeer;
            TxtChatTitle.Foreground = System.Windows.Media.Brushes.White;
        }
        if (TxtChatSubtitle != null) TxtChatSubtitle.Text = "";
        if (BtnEditGroup != null)
        {
            // The edit button is shown only when a matching item exists and allows editing.
            var can = item?.CanEdit == true;
            BtnEditGroup.Visibility = can ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
    }

    // ── Выбор в списке (без авто-перехода) ─────────────────────────────────
    private void ChatList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Намеренно пусто: выбор остаётся в списке до явного открытия по ЛКМ (OpenChatListItem).
    }

    private void ChatList_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Opening happens on button release of the already selected item, so the click has updated
        // the selection first.
        if (e.ChangedButton != System.Windows.Input.MouseButton.Left) return;

        if (ChatList.SelectedItem is ChatListItemVm item)
            OpenChatListItem(item);
    }

    private void ChatList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (ChatList.SelectedItem is ChatListItemVm item)
            OpenChatListItem(item);
    }

    private void OpenChatListItem(ChatListItemVm item)
    {
        // Keys used to detect a repeated open: "global", the group's channel or "group:{id}", or
        // "dm:{peer}".
        var key = item.IsGlobal ? "global"
            : item.IsGroup ? (item.Channel ?? $"group:{item.GroupId}")
            : $"dm:{item.Peer}";

        // Игнорируем только быстрый повтор открытия того же чата.
        var tick = Environment.TickCount64;
        // A second open of the same key within 80 ms is ignored. An open at tick 1000 followed by
        // one at tick 1050 returns early, while one at tick 1090 reopens. This absorbs the
        // mouse-up and double-click handlers both firing.
        if (string.Equals(key, _lastOpenedChatKey, StringComparison.OrdinalIgnoreCase)
            && tick - _lastOpenedChatTick < 80)
            return;
        _lastOpenedChatKey = key;
        _lastOpenedChatTick = tick;

        if (item.IsGlobal)
        {
            // The global row can carry a group id. Any positive value becomes the active group,
            // and otherwise the active group is cleared.
            _activeGroupId = item.GroupId > 0 ? item.GroupId : null;
            OpenGlobalChatTab(false);
        }
        else if (item.IsGroup)
        {
            _activeGroupId = item.GroupId;
            SwitchToChannel(item.Channel, null, false);
        }
        else
        {
            _activeGroupId = null;
            OpenDm(item.Peer);
        }
    }

    private void ChatListItem_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Only bordered rows whose Tag holds a chat item take part in blinking.
        if (sender is not System.Windows.Controls.Border b || b.Tag is not ChatListItemVm item) return;
        // Containers can be loaded again or recycled, so any earlier handler is removed first.
        // Otherwise handlers would pile up on the item.
        DetachChatItemBlink(b);
        PropertyChangedEventHandler handler = (_, args) =>
        {
            // Reacts only to the three properties that affect the highlight, and only while the
            // border still holds a chat item in its Tag. The rail and unread state are updated as
            // well.
            if (args.PropertyName is nameof(ChatListItemVm.NeedsAttention)
                or nameof(ChatListItemVm.IsActive)
                or nameof(ChatListItemVm.IsPinned)
                && b.Tag is ChatListItemVm current)
            {
                ApplyChatListItemBlink(b, current);
                ApplyChatsRailBlink();
                NotifyUnreadAttention();
            }
        };
        item.PropertyChanged += handler;
        // The handler is stored per border so DetachChatItemBlink can unsubscribe the exact
        // delegate later.
        _chatItemBlinkHandlers[b] = handler;
        // Removing before adding keeps at most one Unloaded subscription per border.
        b.Unloaded -= ChatListItemBorder_Unloaded;
        b.Unloaded += ChatListItemBorder_Unloaded;
        ApplyChatListItemBlink(b, item);
    }

    private void ChatListItemBorder_Unloaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Border b)
            DetachChatItemBlink(b);
    }

    private void DetachChatItemBlink(System.Windows.Controls.Border border)
    {
        border.Unloaded -= ChatListItemBorder_Unloaded;
        if (_chatItemBlinkHandlers.TryGetValue(border, out var old))
        {
            if (border.Tag is ChatListItemVm item)
                item.PropertyChanged -= old;
            _chatItemBlinkHandlers.Remove(border);
        }
        // Passing null to BeginAnimation stops any running animation on these properties. Frozen
        // brushes are skipped because they cannot be animated.
        border.BeginAnimation(System.Windows.Controls.Border.OpacityProperty, null);
        if (border.BorderBrush is System.Windows.Media.SolidColorBrush bb && !bb.IsFrozen)
            bb.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, null);
        if (border.Background is System.Windows.Media.SolidColorBrush bg && !bg.IsFrozen)
            bg.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, null);
    }

    private static void ApplyChatListItemBlink(System.Windows.Controls.Border border, ChatListItemVm item)
    {
        // Clears any previous opacity and border-colour animation so the state can be reapplied
        // from scratch after any property change.
        border.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
        border.Opacity = 1;
        if (border.BorderBrush is System.Windows.Media.SolidColorBrush bb && !bb.IsFrozen)
            bb.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, null);
        if (item.NeedsAttention && !item.IsActive)
        {
            // A fresh brush is created per border because the animated brush must be unfrozen and
            // must not be shared. The colour swings over 550 ms and reverses, so one full cycle
            // takes 1.1 s and repeats forever.
            var bg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1a, 0x2a, 0x3d));
            border.Background = bg;
            var anim = new System.Windows.Media.Animation.ColorAnimation(
                System.Windows.Media.Color.FromRgb(0x1a, 0x2a, 0x3d),
                System.Windows.Media.Color.FromRgb(0x3a, 0x2a, 0x18),
                TimeSpan.FromMilliseconds(550))
            {
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            bg.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, anim);
        }
        else
        {
            // Without attention, the active row gets a static background and every other row is
            // transparent.
            border.Background = item.IsActive
                ? MarketBrushes.BrushFrom(0x1a, 0x2a, 0x3d)
                : System.Windows.Media.Brushes.Transparent;
        }
    }

    // ── Контекстное меню: закрепить ───────────────────────────────────────
    private void MenuPinChat_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The target row is resolved in order: the selected list item, the sender's DataContext,
        // the context menu's placement target, and finally the row captured when the menu opened.
        var item = ChatList.SelectedItem as ChatListItemVm
            ?? (sender as System.Windows.FrameworkElement)?.DataContext as ChatListItemVm;
        if (item == null
            && sender is System.Windows.Controls.MenuItem mi
            && mi.Parent is System.Windows.Controls.ContextMenu cm)
        {
            item = cm.PlacementTarget is System.Windows.FrameworkElement fe
                ? fe.DataContext as ChatListItemVm : null;
        }
        item ??= _contextChatItem;
        if (item == null) return;
        ToggleChatPinned(item);
    }

    private void ChatList_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
    {
        _contextChatItem = null;
        if (e.OriginalSource is System.Windows.DependencyObject src)
        {
            // Walks up the visual tree from the clicked element to the first element whose
            // DataContext is a chat item. That row is selected and the menu entries are shaped for
            // it.
            for (var cur = src; cur != null; cur = System.Windows.Media.VisualTreeHelper.GetParent(cur))
            {
                if (cur is System.Windows.FrameworkElement fe && fe.DataContext is ChatListItemVm item)
                {
                    _contextChatItem = item;
                    ChatList.SelectedItem = item;
                    if (MenuPinChat != null)
                    {
                        // The global row cannot be pinned, so its pin entry is hidden.
                        MenuPinChat.Visibility = item.IsGlobal ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                        MenuPinChat.Header = item.PinMenuLabel;
                    }
                    if (MenuEditGroup != null)
                        MenuEditGroup.Visibility = item.CanEdit ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    // Link and code copy need edit rights, a group row and a non-blank invite
                    // code.
                    var canCopyLink = item.CanEdit && item.IsGroup && !item.IsGlobal
                                      && !string.IsNullOrWhiteSpace(item.InviteCode);
                    var vis = canCopyLink ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    if (MenuCopyGroupLink != null) MenuCopyGroupLink.Visibility = vis;
                    if (MenuCopyGroupCode != null) MenuCopyGroupCode.Visibility = vis;
                    // Only DM rows can be removed from the list.
                    if (MenuRemoveDm != null)
                        MenuRemoveDm.Visibility = !item.IsGlobal && !item.IsGroup ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    var leaveVis = item.CanLeave ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    if (MenuLeaveGroup != null) MenuLeaveGroup.Visibility = leaveVis;
                    if (MenuLeaveGroupSep != null) MenuLeaveGroupSep.Visibility = leaveVis;
                    return;
                }
            }
        }
        // A right-click outside any row cancels the menu entirely.
        e.Handled = true;
        if (ChatList.ContextMenu != null)
            ChatList.ContextMenu.IsOpen = false;
    }

    private void ToggleChatPinned(ChatListItemVm item)
    {
        // The global row is never pinned. Every other toggle is saved straight away.
        if (item.IsGlobal) return;
        if (item.IsPinned)
        {
            item.IsPinned = false;
            _pinnedChatKeys.Remove(item.Key);
        }
        else
        {
            item.IsPinned = true;
            _pinnedChatKeys.Add(item.Key);
        }
        SavePinnedChats();
    }

    private async void TxtCompose_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter without Shift sends the message. Shift+Enter is left to the text box.
        if (e.Key == System.Windows.Input.Key.Enter
            && !System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift))
        {
            e.Handled = true;
            await SendComposeAsync();
        }
    }

    private async void MarketView_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Escape closes only the first visible overlay, checked in this order, so each press
        // closes one layer.
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            if (ImageViewerOverlay.Visibility == System.Windows.Visibility.Visible)
            {
                HideImageViewer();
                e.Handled = true;
                return;
            }
            if (MediaCropOverlay.Visibility == System.Windows.Visibility.Visible)
            {
                HideMarketOverlay(MediaCropOverlay);
                e.Handled = true;
                return;
            }
            if (GroupEditorOverlay.Visibility == System.Windows.Visibility.Visible)
            {
                HideMarketOverlay(GroupEditorOverlay);
                e.Handled = true;
                return;
            }
            if (JoinGroupOverlay.Visibility == System.Windows.Visibility.Visible)
            {
                HideMarketOverlay(JoinGroupOverlay);
                e.Handled = true;
                return;
            }
        }

        if (e.Key != System.Windows.Input.Key.V)
            return;
        // Only exactly Ctrl+V is handled. Ctrl+Shift+V, Ctrl+Alt+V and similar combinations are
        // ignored.
        if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control)
            != System.Windows.Input.ModifierKeys.Control)
            return;
        if ((System.Windows.Input.Keyboard.Modifiers & (System.Windows.Input.ModifierKeys.Alt
            | System.Windows.Input.ModifierKeys.Shift)) != 0)
            return;
        if (!CanAcceptChatMediaDrop())
            return;

        // The key is marked handled only when media was taken. Otherwise normal text paste into
        // the compose box still happens. Handled counts only while the key is still routing, so it
        // is set before the send is awaited: a paste still running has taken media, since its
        // only awaits are the sends.
        var paste = TryPasteClipboardMediaAsync();
        // Reading Result here does not block, because the task has already completed.
        if (!paste.IsCompleted || paste.Result)
            e.Handled = true;
        await paste.ConfigureAwait(true);
    }

    private async Task<bool> TryPasteClipboardMediaAsync()
    {
        try
        {
            // Only the first existing file that counts as media is sent from a file-drop list. If
            // none qualifies, a bitmap image on the clipboard is tried next.
            if (System.Windows.Clipboard.ContainsFileDropList())
            {
                foreach (var line in System.Windows.Clipboard.GetFileDropList())
                {
                    if (!string.IsNullOrWhiteSpace(line) && File.Exists(line)
                        && MediaSendWindow.IsMediaPath(line))
                    {
                        await TryBeginMediaSendAsync(line).ConfigureAwait(true);
                        return true;
                    }
                }
            }

            if (!System.Windows.Clipboard.ContainsImage())
                return false;

            var bmp = System.Windows.Clipboard.GetImage();
            if (bmp == null)
                return false;

            // A GUID keeps each pasted image's temp path unique. This method does not delete the
            // file.
            var path = Path.Combine(Path.GetTempPath(), $"garviria-paste-{Guid.NewGuid():N}.png");
            SaveBitmapSourceAsPng(bmp, path);
            await TryBeginMediaSendAsync(path).ConfigureAwait(true);
            return true;
        }
        catch (Exception)
        {
            // Any clipboard or file error returns false, so Ctrl+V falls back to a normal text
            // paste.
            return false;
        }
    }

    private static void SaveBitmapSourceAsPng(System.Windows.Media.Imaging.BitmapSource source, string path)
    {
        // Images in any other pixel format are converted to Bgra32 before PNG encoding.
        var converted = source.Format == System.Windows.Media.PixelFormats.Bgra32
            ? source
            : new System.Windows.Media.Imaging.FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32,
                null, 0);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(converted));
        using var fs = File.Create(path);
        encoder.Save(fs);
    }

    private void BtnEmoji_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        CancelEmojiClose();
        EmojiPopup.IsOpen = true;
    }

    private void BtnEmoji_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        ScheduleEmojiClose();
    }

    private void EmojiPopup_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        CancelEmojiClose();
    }

    private void EmojiPopup_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        ScheduleEmojiClose();
    }

    private void CancelEmojiClose()
    {
        _emojiCloseTimer?.Stop();
    }

    private void ScheduleEmojiClose()
    {
        // The timer is created once and reused. Removing and re-adding Tick keeps exactly one
        // handler attached.
        _emojiCloseTimer ??= new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(220)
        };
        _emojiCloseTimer.Tick -= EmojiCloseTimer_Tick;
        _emojiCloseTimer.Tick += EmojiCloseTimer_Tick;
        // Stopping before starting restarts the 220 ms countdown, so each leave event begins a
        // fresh delay.
        _emojiCloseTimer.Stop();
        _emojiCloseTimer.Start();
    }

    private void EmojiCloseTimer_Tick(object? sender, EventArgs e)
    {
        _emojiCloseTimer?.Stop();
        // The popup stays open if the pointer has moved onto the button or the popup during the
        // delay.
        if (BtnEmoji.IsMouseOver || EmojiPopup.IsMouseOver) return;
        EmojiPopup.IsOpen = false;
    }

    private void EmojiItem_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        string? emoji = null;
        if (sender is System.Windows.Controls.Button b)
        {
            // The emoji text is taken from the first non-null string among Tag, DataContext,
            // Content and ToolTip.
            emoji = (b.Tag as string)
                    ?? (b.DataContext as string)
                    ?? (b.Content as string)
                    ?? (b.ToolTip as string);
        }
        if (string.IsNullOrEmpty(emoji)) return;

        // Insert at caret.
        var caret = TxtCompose.CaretIndex;
        // An out-of-range caret is clamped to the end of the text.
        if (caret < 0 || caret > TxtCompose.Text.Length) caret = TxtCompose.Text.Length;
        TxtCompose.Text = TxtCompose.Text.Insert(caret, emoji);
        // The caret moves past the inserted text in UTF-16 units. For example, caret 3 in "abcdef"
        // plus a two-unit emoji puts the caret at 5.
        TxtCompose.CaretIndex = caret + emoji.Length;
        TxtCompose.Focus();

        CancelEmojiClose();
        // The popup stays open so several emoji can be picked in a row.
        EmojiPopup.IsOpen = true;
    }
}
