using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using GarviRia.Operator.Helpers;
using GarviRia.Operator.Services;
using GarviRia.Operator.UI.Browser;

namespace GarviRia.Operator.UI
{
    public partial class MarketView : UserControl, IDisposable
    {
        /// <summary>
        /// A frame can be given a different message, so the brush is chosen again each time its
        /// data context changes.
        /// </summary>
        private void LotFrame_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ApplyLotFrameBrush(sender as Border);
        }

        /// <summary>
        /// Stops the forever-repeating colour animations once the frame leaves the tree.
        /// </summary>
        private void LotFrame_Unloaded(object sender, RoutedEventArgs e)
        {
            if (sender is Border frame)
                ClearLotFrameBrush(frame);
        }

        private void ApplyLotFrameBrush(Border frame)
        {
            if (frame == null) return;
            // A frame with no message, or with a message that is not a lot, gets no gradient; any
            // animation from an earlier lot is stopped first.
            if (!(frame.DataContext is MessageVm vm) || !vm.IsLot)
            {
                ClearLotFrameBrush(frame);
                frame.Background = Brushes.Transparent;
                return;
            }
            // A lot frame whose stops are already animating keeps its brush, so a second call does
            // not restart the colour cycle.
            if (frame.Background is LinearGradientBrush existing
                && existing.GradientStops.Count >= 3
                && existing.GradientStops[0].HasAnimatedProperties)
                return;
            try
            {
                // Stops the animations on any earlier gradient before it is replaced.
                ClearLotFrameBrush(frame);
                var blue = Color.FromRgb(91, 190, 255);
                var purple = Color.FromRgb(167, 139, 250);
                var green = Color.FromRgb(61, 220, 151);
                var s1 = new GradientStop(blue, 0);
                var s2 = new GradientStop(purple, 0.5);
                var s3 = new GradientStop(green, 1);
                var brush = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(1, 1)
                };
                brush.GradientStops.Add(s1);
                brush.GradientStops.Add(s2);
                brush.GradientStops.Add(s3);
                frame.Background = brush;

                // Each stop fades to its neighbour's colour over 2.4 s and back, so one full cycle
                // takes 4.8 s and the three colours keep chasing each other.
                var half = TimeSpan.FromSeconds(2.4);
                s1.BeginAnimation(GradientStop.ColorProperty,
                    new System.Windows.Media.Animation.ColorAnimation(blue, purple, half)
                    {
                        AutoReverse = true,
                        RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
                    });
                s2.BeginAnimation(GradientStop.ColorProperty,
                    new System.Windows.Media.Animation.ColorAnimation(purple, green, half)
                    {
                        AutoReverse = true,
                        RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
                    });
                s3.BeginAnimation(GradientStop.ColorProperty,
                    new System.Windows.Media.Animation.ColorAnimation(green, blue, half)
                    {
                        AutoReverse = true,
                        RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
                    });
            }
            catch
            {
                // If building or animating the gradient throws, the lot still gets a plain solid
                // frame.
                frame.Background = MarketBrushes.BrushFrom(42, 64, 88);
            }
        }

        /// <summary>
        /// Static so that Unloaded can call it with only the frame.
        /// </summary>
        private static void ClearLotFrameBrush(Border frame)
        {
            if (frame.Background is LinearGradientBrush lgb)
            {
                // BeginAnimation with a null timeline removes the running animation from the stop.
                foreach (var stop in lgb.GradientStops)
                    stop.BeginAnimation(GradientStop.ColorProperty, null);
            }
            frame.Background = Brushes.Transparent;
        }

        /// <summary>
        /// Clears both avatar caches for the same login, so neither serves an image the other has
        /// dropped.
        /// </summary>
        public static void InvalidateAvatarCache(string login = null)
        {
            AvatarHelper.Invalidate(login);
            MessageVm.InvalidateAvatarCache(login);
        }
        /// <summary>
        /// Every overlay shown through ShowMarketOverlay must be listed here; otherwise closing
        /// another overlay would bring the chat's embeds back while this one is still open.
        /// </summary>
        private bool AnyMarketOverlayOpen()
        {
            return ImageViewerOverlay.Visibility == Visibility.Visible
                || MediaSendOverlay.Visibility == Visibility.Visible
                || ChatConfirmOverlay.Visibility == Visibility.Visible
                || ChatAlertOverlay.Visibility == Visibility.Visible
                || ScriptRenameOverlay.Visibility == Visibility.Visible
                || CreateLotOverlay.Visibility == Visibility.Visible
                || LotCardOverlay.Visibility == Visibility.Visible
                || LotEditOverlay.Visibility == Visibility.Visible
                || LotReviewOverlay.Visibility == Visibility.Visible
                || UserReviewsOverlay.Visibility == Visibility.Visible
                || ChatDropOverlay.Visibility == Visibility.Visible
                || GroupEditorOverlay.Visibility == Visibility.Visible
                || JoinGroupOverlay.Visibility == Visibility.Visible
                || MediaCropOverlay.Visibility == Visibility.Visible;
        }

        /// <summary>
        /// Overlays are shown and hidden only through these two methods, so the embed suspension
        /// follows every change.
        /// </summary>
        private void ShowMarketOverlay(FrameworkElement overlay)
        {
            overlay.Visibility = Visibility.Visible;
            SyncChatHwndAirspace();
        }

        private void HideMarketOverlay(FrameworkElement overlay)
        {
            overlay.Visibility = Visibility.Collapsed;
            SyncChatHwndAirspace();
        }

        private void SyncChatHwndAirspace()
        {
            if (AnyMarketOverlayOpen()) SuspendChatHwnds();
            else ResumeChatHwnds();
        }

        private void SuspendChatHwnds()
        {
            // Suspension happens once while overlays are open; a second pass would record nothing
            // new, and embeds created after the first pass stay visible. Nothing is done before
            // MessageList exists.
            if (_hwndSuspended.Count > 0 || MessageList == null) return;
            foreach (var fe in EnumerateVisualDescendants(MessageList))
            {
                // Only embeds that were visible are recorded, so resuming never shows one that was
                // collapsed for its own reason.
                if ((fe is LinkEmbedView || fe is ChatMediaPlayer)
                    && fe.Visibility == Visibility.Visible)
                {
                    _hwndSuspended.Add(fe);
                    fe.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void ResumeChatHwnds()
        {
            foreach (var fe in _hwndSuspended)
                fe.ClearValue(UIElement.VisibilityProperty);
            _hwndSuspended.Clear();
        }

        /// <summary>
        /// Walks the whole subtree depth-first and lazily. Nodes that are not FrameworkElements are
        /// searched through but not returned.
        /// </summary>
        private static IEnumerable<FrameworkElement> EnumerateVisualDescendants(DependencyObject root)
        {
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is FrameworkElement fe) yield return fe;
                foreach (var d in EnumerateVisualDescendants(child))
                    yield return d;
            }
        }

        private void OnMessageReceived(MarketMessageInfo msg)
        {
            string peer = "";
            // A message you sent from elsewhere into a DM channel is not an incoming DM. Without a
            // login no message counts as a DM.
            bool isDmToMe = !string.IsNullOrEmpty(_login) && TryGetDmPeer(msg.Channel, _login, out peer) &&
                            !string.Equals(msg.Sender, _login, StringComparison.OrdinalIgnoreCase);
            bool isReplyToMe = IsReplyToMyMessage(msg);
            bool isGlobalReply = string.Equals(msg.Channel, "global", StringComparison.OrdinalIgnoreCase);

            bool isActive = string.Equals(msg.Channel, _channel, StringComparison.OrdinalIgnoreCase);
            // The user sees a new message only when its channel is open, the view is shown, the
            // session is active and the newest page is loaded.
            bool isViewing = isActive && IsVisible && _sessionActive && !_hasMoreNewer;

            if (isDmToMe)
            {
                // A DM that is already in view needs only its tab; it gets no unread count and no
                // sound.
                if (!isViewing)
                {
                    RegisterIncomingDm(peer, incrementUnread: true);
                    ChatAlertSounds.PlayPrivateMessage();
                }
                else EnsureDmTab(peer, false, false);
            }
            else if (isReplyToMe && isGlobalReply)
            {
                // A global reply counts as seen only under the same conditions as isViewing,
                // applied to the global channel.
                if (!(string.Equals(_channel, "global", StringComparison.OrdinalIgnoreCase) && IsVisible && _sessionActive && !_hasMoreNewer))
                {
                    RegisterGlobalReplyAttention();
                    ChatAlertSounds.PlayAnswer();
                }
            }
            else if (!isViewing && msg.Channel.StartsWith("group:", StringComparison.OrdinalIgnoreCase)
                     && !string.Equals(msg.Sender, _login, StringComparison.OrdinalIgnoreCase)
                     && !string.Equals(msg.Kind, "system", StringComparison.OrdinalIgnoreCase))
            {
                var item = FindChatItem(msg.Channel);
                // A group that is missing from the chat list gets no unread count.
                if (item != null)
                {
                    item.NeedsAttention = true;
                    item.UnreadCount++;
                    ApplyChatsRailBlink();
                    NotifyUnreadAttention();
                }
            }

            // Preview обновлять ВСЕГДА (сообщение могло прийти в чат, который сейчас скрыт).
            // After the DM branch above, which adds the row of a new or removed peer.
            UpdateChatListPreview(msg.Channel, msg.Sender, msg.Body, msg.CreatedAt);

            // Messages for closed channels, or for the open channel while the view is hidden or
            // the session inactive, go to the channel cache, so reopening the channel shows them.
            if (!isActive)
            {
                AppendToChannelCache(msg.Channel, MessageVm.From(msg, _login, _settings));
                return;
            }

            if (!IsVisible || !_sessionActive)
            {
                AppendToChannelCache(msg.Channel, MessageVm.From(msg, _login, _settings));
                return;
            }

            // Skips a message already in the list. Ids of zero or below are never treated as
            // duplicates.
            if (_messages.Any(m => m.Id == msg.Id && msg.Id > 0)) return;

            // If TryAbsorbIntoPending takes the message, no new row is inserted; only the cache
            // snapshot is refreshed.
            if (TryAbsorbIntoPending(msg))
            {
                SnapshotChannelCache(_channel);
                return;
            }

            // While a newer page is not loaded, the message would fall outside the loaded range,
            // so only the count of unread messages below is raised.
            if (_hasMoreNewer)
            {
                if (!string.Equals(msg.Sender, _login, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(msg.Kind, "system", StringComparison.OrdinalIgnoreCase))
                {
                    _unreadBelow++;
                    UpdateJumpDownUi();
                    if (isDmToMe) UpdateCurrentDmTabUnread(false);
                }
                return;
            }

            var mvm = MessageVm.From(msg, _login, _settings);
            // Regrouping follows the sorted insert because a new message can change how its
            // neighbours group. The snapshot comes after, so the cache holds the grouped list.
            InsertMessageSorted(mvm);
            ApplyTelegramGrouping(_messages);
            SnapshotChannelCache(_channel);
            EnsureMediaPreviewAsync(mvm);
            EnsureLinkMetaAsync(mvm);
            UpgradeAvatarAsync(mvm);
            // When the list is pinned to the bottom the message is shown and read at once;
            // otherwise messages from others add to the unread count below.
            if (_stickToBottom)
            {
                ScrollMessagesToEnd();
                MarkChannelReadToEnd();
                if (isGlobalReply) ClearGlobalReplyAttention();
            }
            else
            {
                if (!mvm.IsMine && !mvm.IsSystem)
                {
                    _unreadBelow++;
                    UpdateJumpDownUi();
                    if (isDmToMe) UpdateCurrentDmTabUnread(false);
                }
            }
        }

        /// <summary>
        /// Uses the quoted sender the server sent when there is one. Otherwise it looks the parent
        /// up in the open list and then in the channel cache. A parent that cannot be found counts
        /// as not yours.
        /// </summary>
        private bool IsReplyToMyMessage(MarketMessageInfo msg)
        {
            if (string.IsNullOrEmpty(_login)) return false;
            if (string.Equals(msg.Sender, _login, StringComparison.OrdinalIgnoreCase)) return false;
            if (msg.ReplyToId == null || msg.ReplyToId <= 0L) return false;
            if (!string.IsNullOrEmpty(msg.ReplyTo?.Sender))
                return string.Equals(msg.ReplyTo.Sender, _login, StringComparison.OrdinalIgnoreCase);

            long parentId = msg.ReplyToId.Value;
            if (string.Equals(msg.Channel, _channel, StringComparison.OrdinalIgnoreCase))
            {
                var local = _messages.FirstOrDefault(m => m.Id == parentId);
                if (local != null) return local.IsMine;
            }
            if (_channelCache.TryGetValue(msg.Channel, out var cache))
            {
                var fromCache = cache.Messages.FirstOrDefault(m => m.Id == parentId);
                if (fromCache != null) return fromCache.IsMine;
            }
            return false;
        }

        private void OnReactionsUpdated(long messageId, string channel, IReadOnlyList<MarketReactionInfo> reactions)
        {
            // A channel that is not open is updated only if it is cached. The cached message is
            // changed in place, so no snapshot is taken.
            if (!string.Equals(channel, _channel, StringComparison.OrdinalIgnoreCase))
            {
                if (_channelCache.TryGetValue(channel, out var cache))
                {
                    var cached = cache.Messages.FirstOrDefault(m => m.Id == messageId);
                    if (cached == null) return;
                    cached.ApplyReactions(reactions, _login);
                }
                return;
            }
            var m = _messages.FirstOrDefault(x => x.Id == messageId);
            if (m == null) return;
            m.ApplyReactions(reactions, _login);
            SnapshotChannelCache(_channel);
            HydrateAvatarsAsync([m]);
            // Runs after the reactions are applied, since the reaction row can change the
            // message's height.
            MaybeScrollForReactionLayout(m);
        }

        private void OnMessageEdited(MarketMessageInfo msg)
        {
            if (!string.Equals(msg.Channel, _channel, StringComparison.OrdinalIgnoreCase))
            {
                if (_channelCache.TryGetValue(msg.Channel, out var cache))
                {
                    var cached = cache.Messages.FirstOrDefault(m => m.Id == msg.Id);
                    cached?.ApplyServer(msg);
                    // The chat list preview changes only when the edited message is the channel's
                    // last non-system message.
                    var last = cache.Messages.LastOrDefault(m => !m.IsSystem);
                    if (last != null && last.Id == msg.Id)
                        UpdateChatListPreview(msg.Channel, msg.Sender, msg.Body, msg.CreatedAt ?? msg.EditedAt);
                }
                return;
            }
            var m = _messages.FirstOrDefault(x => x.Id == msg.Id);
            m?.ApplyServer(msg);
            SnapshotChannelCache(_channel);
            SyncChatListPreviewFromOpenChannel();
        }

        private void OnMessageDeleted(long messageId, string channel)
        {
            // Messages are marked rather than removed, so list order and count stay the same.
            // Every entry with the id is marked.
            void SoftDeleteIn(IList<MessageVm> list)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].Id == messageId) list[i].MarkAsDeleted();
                }
            }

            if (!string.Equals(channel, _channel, StringComparison.OrdinalIgnoreCase))
            {
                if (_channelCache.TryGetValue(channel, out var cache))
                    SoftDeleteIn(cache.Messages);
                return;
            }
            SoftDeleteIn(_messages);
            // A reply or edit may not stay aimed at a message that is now deleted.
            if (_replyTarget?.Id == messageId) ClearReplyTarget();
            if (_editTarget?.Id == messageId) ClearEditTarget();
            SnapshotChannelCache(_channel);
        }

        private void ShowChatConfirm(string title, string okText, Action onOk)
        {
            // The action is held until OK. HideChatConfirm clears it, so closing through the
            // backdrop or Cancel drops it.
            _chatConfirmOkAction = onOk;
            TxtChatConfirmTitle.Text = title;
            BtnChatConfirmOk.Content = okText;
            ShowMarketOverlay(ChatConfirmOverlay);
        }

        private void HideChatConfirm()
        {
            HideMarketOverlay(ChatConfirmOverlay);
            _chatConfirmOkAction = null;
        }

        /// <summary>MOS-style чатовый пузырь ошибки (не системный MessageBox).</summary>
        private void ShowChatAlert(string body, string title = null)
        {
            TxtChatAlertTitle.Text = string.IsNullOrWhiteSpace(title) ? Loc.Get("StrErrorTitle") : title;
            TxtChatAlertBody.Text = body ?? "";
            ShowMarketOverlay(ChatAlertOverlay);
        }

        private void HideChatAlert()
        {
            HideMarketOverlay(ChatAlertOverlay);
        }

        private void ChatAlertOverlay_Backdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            HideChatAlert();
            e.Handled = true;
        }

        /// <summary>
        /// Marking the click as handled stops it from bubbling to the backdrop and closing the
        /// dialog.
        /// </summary>
        private void ChatAlertCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void ChatAlertOk_Click(object sender, RoutedEventArgs e)
        {
            HideChatAlert();
            e.Handled = true;
        }

        private void ChatConfirmOverlay_Backdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            HideChatConfirm();
            e.Handled = true;
        }

        private void ChatConfirmCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void ChatConfirmCancel_Click(object sender, RoutedEventArgs e)
        {
            HideChatConfirm();
            e.Handled = true;
        }

        private void ChatConfirmOk_Click(object sender, RoutedEventArgs e)
        {
            // The action is copied first because hiding clears the field. It runs after the
            // overlay is gone, so it may open another confirm.
            var act = _chatConfirmOkAction;
            HideChatConfirm();
            act?.Invoke();
            e.Handled = true;
        }

        private async Task LoadScriptsRootAsync(bool silent = false)
        {
            // Only one load runs at a time. A call made during a load returns at once and does not
            // queue another.
            if (_scripts == null || string.IsNullOrEmpty(_token) || _loadingScripts) return;
            _loadingScripts = true;
            // The selected script and folder are kept before the await, so they survive the
            // rebuild.
            string keepScript = _selectedScriptRel;
            string keepBrowse = _scriptsBrowsePath;
            try
            {
                var list = await _scripts.ListAsync(_token, "");
                string sig = BuildEntriesSignature(list, true);
                // The folder tree is rebuilt only when the listing's signature changes. Unchanged
                // refreshes keep the tree's items and state.
                bool treeChanged = !string.Equals(sig, _scriptsTreeSig, StringComparison.Ordinal);
                if (treeChanged)
                {
                    _scriptsTreeSig = sig;
                    // Expanded folders are recorded before the items are cleared and expanded
                    // again after the rebuild.
                    var expanded = CaptureExpandedFolderPaths();
                    ScriptsFoldersTree.Items.Clear();
                    var root = CreateFolderTreeItem("", Loc.Get("StrMarketScriptsRoot"), true, true);
                    ScriptsFoldersTree.Items.Add(root);
                    var dirEntries = list.Entries
                        .Where(e => e.Type == "dir")
                        .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    // The flags line up by index with dirEntries.
                    var hasSubdirFlags = await ProbeHasSubdirsAsync(
                        dirEntries.Select(e => e.Name));
                    for (int i = 0; i < dirEntries.Count; i++)
                    {
                        var e = dirEntries[i];
                        root.Items.Add(CreateFolderTreeItem(e.Name, e.Name, false, hasSubdirFlags[i]));
                    }
                    root.IsExpanded = true;
                    RestoreExpandedFolderPaths(expanded);
                }
                string browse = keepBrowse;
                // If the folder being browsed no longer exists, browsing falls back to the root.
                if (!await EnsureFolderPathVisibleAsync(browse))
                    browse = "";
                // Keeps the folder-selection handler from reacting to this selection made in code.
                _suppressScriptFolderSelect = true;
                try { SelectFolderInTree(browse); }
                finally { _suppressScriptFolderSelect = false; }
                // A changed tree forces the contents to reload even for the same folder.
                await LoadScriptContentsAsync(browse, force: treeChanged);
                if (!string.IsNullOrEmpty(keepScript) && _scriptContents.Any(i => string.Equals(i.RelPath, keepScript, StringComparison.OrdinalIgnoreCase)))
                {
                    ApplyScriptSelection(keepScript);
                    var item = _scriptContents.First(i => string.Equals(i.RelPath, keepScript, StringComparison.OrdinalIgnoreCase));
                    _suppressScriptContentSelect = true;
                    ScriptsContentsList.SelectedItem = item;
                    _suppressScriptContentSelect = false;
                }
                else if (!string.IsNullOrEmpty(keepScript))
                {
                    _selectedScriptRel = keepScript;
                    TxtSelectedScript.Text = keepScript;
                }
            }
            catch (Exception ex)
            {
                // Silent loads drop errors; other loads show them in a dialog.
                if (!silent) DarkMessageBox.Show(Window.GetWindow(this), ex.Message, Loc.Get("StrErrorTitle"));
            }
            finally { _loadingScripts = false; }
        }

        private TreeViewItem CreateFolderTreeItem(string relPath, string title, bool isRoot, bool hasSubdirs)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(CreateFolderGlyph(isRoot ? 14 : 15));
            panel.Children.Add(new TextBlock
            {
                Text = title,
                Margin = new Thickness(7, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = MarketBrushes.Freeze(232, 238, 247),
                FontSize = 12,
                FontWeight = isRoot ? FontWeights.SemiBold : FontWeights.Normal
            });

            var item = new TreeViewItem
            {
                Header = panel,
                Tag = new ScriptNode(relPath, true),
                FontSize = 12,
                ContextMenu = BuildFolderContextMenu(relPath, isRoot)
            };

            // The "…" placeholder makes the expander arrow appear; ScriptFolder_Expanded fills in
            // the real subfolders. The root gets none because its folders are added at once.
            if (!isRoot && hasSubdirs)
            {
                item.Items.Add(new TreeViewItem { Header = "…" });
                item.Expanded += ScriptFolder_Expanded;
            }

            return item;
        }

        /// <summary>
        /// The 24×24 drawing is scaled by the Viewbox to size, which is 14 for the root and 15 for
        /// other folders.
        /// </summary>
        private static FrameworkElement CreateFolderGlyph(double size)
        {
            var folder = new Canvas { Width = 24, Height = 24 };
            folder.Children.Add(new System.Windows.Shapes.Path
            {
                Fill = MarketBrushes.Freeze(245, 200, 76),
                Data = Geometry.Parse("M2,6.5 C2,5.1 3.1,4 4.5,4 L9.2,4 C9.7,4 10.2,4.2 10.5,4.6 L12,6.5 L19.5,6.5 C20.9,6.5 22,7.6 22,9 L22,18.5 C22,19.9 20.9,21 19.5,21 L4.5,21 C3.1,21 2,19.9 2,18.5 Z")
            });
            folder.Children.Add(new System.Windows.Shapes.Path
            {
                Fill = MarketBrushes.Freeze(255, 224, 138),
                Data = Geometry.Parse("M2,9 L22,9 L22,18.5 C22,19.9 20.9,21 19.5,21 L4.5,21 C3.1,21 2,19.9 2,18.5 Z")
            });
            return new Viewbox
            {
                Width = size,
                Height = size,
                Child = folder,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
    }
}
