using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GarviRia.Operator.Core;
using GarviRia.Operator.UI.Browser;

namespace GarviRia.Operator.UI;

public partial class MarketView : UserControl, IDisposable
{
    // Distance from an edge of the list, in scroll units, that still counts as being at it.
    private const double ScrollEdgeTolerance = 2.0;

    /// <summary>
    /// The message list's ScrollViewer comes from its template, so it is found on first use and
    /// its ScrollChanged hooked once. Null until the template has been applied.
    /// </summary>
    private ScrollViewer? EnsureMessageScroll()
    {
        if (_messageScroll != null) return _messageScroll;
        if (MessageList == null) return null;
        MessageList.ApplyTemplate();
        var sv = FindScrollViewer(MessageList);
        if (sv == null) return null;
        _messageScroll = sv;
        sv.ScrollChanged += MessageScroll_ScrollChanged;
        return sv;
    }

    private bool IsMessageScrollAtBottom()
    {
        var sv = _messageScroll;
        return sv == null || sv.ScrollableHeight - sv.VerticalOffset <= ScrollEdgeTolerance;
    }

    /// <summary>
    /// Scrolling by the user decides whether the list follows new messages (_stickToBottom);
    /// content growing under a stuck list does not unstick it. At the top the older page is
    /// loaded, at the bottom the newer one while the loaded window is not the newest; reaching
    /// the real end reads the channel to its end.
    /// </summary>
    private void MessageScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (_suppressScrollHandler || sender is not ScrollViewer sv) return;
        // While a channel is being bound, loaded or restored, the offset jumps on its own and
        // says nothing about where the user wants to be.
        if (!_scrollPagingEnabled || !_initialHistoryReady)
            return;
        bool atBottom = sv.ScrollableHeight - sv.VerticalOffset <= ScrollEdgeTolerance;
        if (e.VerticalChange != 0 || e.ViewportHeightChange != 0)
            _stickToBottom = atBottom && !_hasMoreNewer;

        if (e.VerticalChange < 0 && sv.VerticalOffset <= ScrollEdgeTolerance && _hasMoreOlder)
            _ = LoadOlderMessagesAsync();
        if (atBottom && _hasMoreNewer)
            _ = LoadNewerFromScrollAsync();

        if (atBottom && !_suppressReadSync)
        {
            if (_loadingOlder || _loadingNewer || _hasMoreNewer)
                _markReadAfterLoad = true;
            else if (IsVisible && _sessionActive)
            {
                MarkChannelReadToEnd();
                if (string.Equals(_channel, "global", StringComparison.OrdinalIgnoreCase))
                    ClearGlobalReplyAttention();
            }
        }
        RecalcUnreadBelow();
        if (e.VerticalChange != 0)
            DeactivateOffscreenLinkEmbeds();
    }

    private void ScrollMessagesToEnd()
    {
        var sv = EnsureMessageScroll();
        if (_messages.Count > 0)
            MessageList.ScrollIntoView(_messages[^1]);
        sv?.ScrollToEnd();
        UpdateJumpDownUi();
    }

    /// <summary>
    /// Waits for the layout of what was just added (images, previews) and then scrolls to the
    /// end, unless the user has left the bottom meanwhile. Only the latest of several calls in
    /// flight scrolls (_scrollToEndGen).
    /// </summary>
    private async Task ScrollMessagesToEndAfterLayoutAsync()
    {
        int gen = ++_scrollToEndGen;
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
        if (gen != _scrollToEndGen || !_stickToBottom) return;
        ScrollMessagesToEnd();
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
        if (gen != _scrollToEndGen || !_stickToBottom) return;
        // Rows measured in the first pass can change the extent once more.
        _messageScroll?.ScrollToEnd();
    }

    /// <summary>Top of the message's row in the list's scroll coordinates; 0 when not realised.</summary>
    private double GetItemOffset(MessageVm vm)
    {
        var sv = EnsureMessageScroll();
        if (sv == null || MessageList.ItemContainerGenerator.ContainerFromItem(vm) is not FrameworkElement container)
            return 0;
        try
        {
            return container.TransformToAncestor(sv).Transform(new Point(0, 0)).Y + sv.VerticalOffset;
        }
        catch (InvalidOperationException)
        {
            return 0;
        }
    }

    private static bool IsFullyInsideHost(FrameworkElement element, FrameworkElement host)
    {
        try
        {
            var b = element.TransformToAncestor(host)
                .TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
            return b.Top >= 0 && b.Left >= 0 && b.Bottom <= host.ActualHeight && b.Right <= host.ActualWidth;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Turns off an active inline player once its row has left the visible part of the chat
    /// (or is no longer realised). Skipped during the grace period after an embed was started,
    /// while the list is still scrolling it into view.
    /// </summary>
    private void DeactivateOffscreenLinkEmbeds()
    {
        if (Environment.TickCount64 < _embedActivateGraceUntil || ChatMessagesHost == null) return;
        foreach (var vm in _messages)
        {
            if (!vm.LinkEmbedActive) continue;
            if (MessageList.ItemContainerGenerator.ContainerFromItem(vm) is not FrameworkElement container)
            {
                vm.SetLinkEmbedActive(false);
                continue;
            }
            var media = FindVisualChild<LinkEmbedView>(container) ?? container;
            try
            {
                var b = media.TransformToAncestor(ChatMessagesHost)
                    .TransformBounds(new Rect(0, 0, media.ActualWidth, media.ActualHeight));
                if (b.Bottom <= 0 || b.Top >= ChatMessagesHost.ActualHeight)
                    vm.SetLinkEmbedActive(false);
            }
            catch (InvalidOperationException)
            {
                vm.SetLinkEmbedActive(false);
            }
        }
    }

    /// <summary>Depth-first search of the root's descendants (the root itself excluded).</summary>
    private static T? FindVisualChild<T>(DependencyObject root) where T : DependencyObject
    {
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T hit) return hit;
            var deeper = FindVisualChild<T>(child);
            if (deeper != null) return deeper;
        }
        return null;
    }

    /// <summary>
    /// Walks up from the element itself; content elements (runs in a text block) have no visual
    /// parent and go up through the logical tree.
    /// </summary>
    private T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
    {
        for (DependencyObject? cur = child; cur != null;
             cur = cur is Visual or System.Windows.Media.Media3D.Visual3D
                 ? VisualTreeHelper.GetParent(cur)
                 : LogicalTreeHelper.GetParent(cur))
        {
            if (cur is T hit) return hit;
        }
        return null;
    }

    /// <summary>
    /// Unread below = messages from others newer than the channel's read mark. Nothing is unread
    /// at the real end; while the loaded window stops short of the newest messages, the count
    /// of live messages already counted for it is kept.
    /// </summary>
    private void RecalcUnreadBelow()
    {
        if (!_hasMoreNewer && (_stickToBottom || IsMessageScrollAtBottom()))
        {
            _unreadBelow = 0;
        }
        else
        {
            _lastReadByChannel.TryGetValue(_channel, out var lastRead);
            int count = _messages.Count(m => m.Id > lastRead && !m.IsMine && !m.IsSystem);
            _unreadBelow = _hasMoreNewer ? Math.Max(_unreadBelow, count) : count;
        }
        UpdateJumpDownUi();
        UpdateCurrentDmTabUnread(_unreadBelow == 0);
    }

    /// <summary>
    /// The jump-to-bottom button shows while the list is away from the real end, with the
    /// number of unread messages below when there are any.
    /// </summary>
    private void UpdateJumpDownUi()
    {
        if (BtnJumpDown == null) return;
        bool away = _hasMoreNewer || (!_stickToBottom && !IsMessageScrollAtBottom());
        BtnJumpDown.Visibility = away ? Visibility.Visible : Visibility.Collapsed;
        if (TxtJumpDownCount != null)
        {
            TxtJumpDownCount.Text = _unreadBelow > 99 ? "99+" : _unreadBelow.ToString();
            TxtJumpDownCount.Visibility = _unreadBelow > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Goes to the newest message: a loaded window that stops short of it is replaced by the
    /// newest page, otherwise the list is scrolled down and read to its end.
    /// </summary>
    private void BtnJumpDown_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (_hasMoreNewer)
        {
            _ = HardReloadActiveChannelAsync("jump");
            return;
        }
        _stickToBottom = true;
        ScrollMessagesToEnd();
        MarkChannelReadToEnd();
        if (string.Equals(_channel, "global", StringComparison.OrdinalIgnoreCase))
            ClearGlobalReplyAttention();
        RecalcUnreadBelow();
    }

    /// <summary>
    /// The open DM's row shows the messages below that the user has not reached yet;
    /// <paramref name="clear"/> resets it once they have.
    /// </summary>
    private void UpdateCurrentDmTabUnread(bool clear)
    {
        if (!_channel.StartsWith("dm:", StringComparison.OrdinalIgnoreCase)) return;
        var item = FindChatItemByChannel(_channel);
        if (item == null) return;
        int count = clear ? 0 : _unreadBelow;
        // Called on every scroll step; the rail blink restarts only when the row changed.
        if (item.UnreadCount == count && !(clear && item.NeedsAttention)) return;
        item.UnreadCount = count;
        if (clear)
            item.NeedsAttention = false;
        ApplyChatsRailBlink();
    }

    /// <summary>
    /// Moves the open channel's read mark to its newest loaded server message (never back),
    /// saves the marks and clears the channel's unread state in the chat list.
    /// </summary>
    private void MarkChannelReadToEnd()
    {
        var last = _messages.LastOrDefault(m => m.Id > 0);
        if (last != null
            && (!_lastReadByChannel.TryGetValue(_channel, out var prev) || last.Id > prev))
        {
            _lastReadByChannel[_channel] = last.Id;
            SaveReadPositions();
        }
        if (!_hasMoreNewer)
            _unreadBelow = 0;
        UpdateJumpDownUi();
        var item = FindChatItemByChannel(_channel);
        if (item != null && (item.UnreadCount != 0 || item.NeedsAttention))
        {
            item.UnreadCount = 0;
            item.NeedsAttention = false;
            ApplyChatsRailBlink();
            NotifyUnreadAttention();
        }
    }

    private void LoadReadPositions()
    {
        try
        {
            var path = ReadPositionsPath();
            if (!File.Exists(path)) return;
            var map = JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(path));
            if (map == null) return;
            foreach (var kv in map)
            {
                if (!string.IsNullOrWhiteSpace(kv.Key))
                    _lastReadByChannel[kv.Key] = kv.Value;
            }
        }
        catch { }
    }

    private string ReadPositionsPath() => Path.Combine(AppPaths.DataDirectory, "market_read_positions.json");
}
