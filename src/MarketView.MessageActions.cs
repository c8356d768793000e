/*
 * Sends attached files into the market chat and runs the per-message action menu: reply, copy,
 * download, edit, delete and reactions. An upload takes the outbound gate, remembers the channel
 * it started in, posts the file, and then either updates a message already in the open list,
 * inserts a new one there, or appends it to the cache of the chat it came from. A right-click on a
 * bubble or link embed stores the message in _contextMessage and opens the shared
 * MessageActionPopup. The menu button handlers read that field and close the popup through
 * CloseMessageActionPopup. Reactions and deletes change the view model first, snapshot the channel
 * cache, and only then call the server. Setting a reply target clears the edit target, and
 * starting an edit clears the reply target, so only one of the two bars is shown at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using GarviRia.Operator.Helpers;
using GarviRia.Operator.Services;
using GarviRia.Operator.UI.Browser;

namespace GarviRia.Operator.UI
{
    public partial class MarketView : UserControl, IDisposable
    {
        #region Media panel + send/upload
        private void MediaSendCancel_Click(object sender, RoutedEventArgs e)
        {
            // Marking the click handled keeps it from bubbling on to parent handlers once the
            // overlay is hidden.
            HideMediaSendOverlay();
            e.Handled = true;
        }

        private void TxtMediaSendCaption_KeyDown(object sender, KeyEventArgs e)
        {
            // Plain Enter sends the caption. Shift+Enter is left unhandled, so the caption box
            // receives the key as it normally would.
            if (e.Key == Key.Enter
                && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                e.Handled = true;
                // The key event is passed on as the routed args, so the OK handler runs exactly as
                // it does for a button click.
                MediaSendOk_Click(sender, e);
            }
        }

        /// <summary>Send file + optional caption.</summary>
        private async Task UploadAttachedFileAsync(string path, string? caption = null)
        {
            if (_market == null) return;
            // The channel is captured before any await, so a switch while the file waits or
            // uploads still posts it to the chat it was sent from.
            string channel = _channel;
            // Uploads wait their turn behind any other holder of the gate. ConfigureAwait(true)
            // keeps the continuations on the UI thread, which the message list and control updates
            // below need.
            await _outboundSendGate.WaitAsync().ConfigureAwait(true);
            try
            {
                // The captured channel is passed here and not _channel, so the post and everything
                // after it refer to the chat the file was sent from.
                MarketMessageInfo msg = await _market.PostFileAsync(
                    channel, path, caption);
                // The local source file is registered against the server's relative path for the
                // attachment. This step is skipped when the server returned no relative path.
                if (!string.IsNullOrEmpty(msg.FileRel))
                {
                    _market.SeedLocalAttachment(msg.FileRel, msg.FileName, path);
                }
                // Null when the file is not a loadable image, in which case the message simply has
                // no preview.
                ImageSource preview = TryCreateLocalImagePreview(path);
                // The chat list preview is chosen in this order: caption, server file name, local
                // file name, then a paperclip. For example, no caption and a server name of
                // "a.zip" gives "a.zip".
                string listPreview = !string.IsNullOrEmpty(caption)
                    ? caption
                    : (msg.FileName ?? Path.GetFileName(path) ?? "📎");
                UpdateChatListPreview(channel, msg.Sender ?? _login, listPreview, msg.CreatedAt);
                // Only a positive id can match, so a message without a server id is never treated
                // as a duplicate. When a match is found, only the local path and a missing preview
                // are filled in, and nothing is inserted.
                MessageVm existing = _messages.FirstOrDefault(m =>
                    m.Id == msg.Id && msg.Id > 0);
                if (existing != null)
                {
                    existing.LocalMediaPath = path;
                    if (preview != null && existing.MediaPreview == null)
                        existing.MediaPreview = preview;
                    // This return, like the one below, still runs the finally block, so the gate
                    // is released on every path.
                    return;
                }
                MessageVm vm = MessageVm.From(msg, _login, _settings);
                vm.LocalMediaPath = path;
                if (preview != null) vm.MediaPreview = preview;
                // After a switch the open list is another chat's, so the message goes to the list
                // of the chat it was sent from.
                if (!string.Equals(channel, _channel, StringComparison.OrdinalIgnoreCase))
                {
                    AppendToChannelCache(channel, vm);
                    return;
                }
                // The new message is inserted in sort order, not appended, and then Telegram-style
                // grouping is recomputed over the whole list so neighbouring bubbles regroup
                // around it.
                InsertMessageSorted(vm);
                ApplyTelegramGrouping(_messages);
                // Setting the pin before scrolling lets later layout-driven scrolls, such as
                // MaybeScrollForReactionLayout, keep following the end.
                _stickToBottom = true;
                ScrollMessagesToEnd();
                MarkChannelReadToEnd();
                // Both of these calls are started without awaiting, so the upload returns while
                // the preview and link metadata are still loading.
                EnsureMediaPreviewAsync(vm);
                EnsureLinkMetaAsync(vm);
            }
            catch (Exception ex)
            {
                // Any failure from posting or from the UI updates is shown in a dialog instead of
                // propagating out of the upload.
                DarkMessageBox.Show(
                    Window.GetWindow(this),
                    ex.Message,
                    Loc.Get("StrErrorTitle"));
            }
            finally
            {
                _outboundSendGate.Release();
            }
        }

        /// <summary>
        /// GIFs yield only their first frame. Other files go through the avatar image loader. Any
        /// exception, such as a non-image or unreadable file, returns null.
        /// </summary>
        private static ImageSource TryCreateLocalImagePreview(string path)
        {
            try
            {
                if (ChatImagePreview.IsGifName(path))
                    return ChatImagePreview.LoadFirstFrame(path);
                return AvatarHelper.LoadLocalImage(path, 640);
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Uses 1024-based steps, and the "0.#" format keeps at most one decimal. For example, 500
        /// gives "500 B", 1536 gives "1.5 KB", 2048 gives "2 KB", and 1572864 gives "1.5 MB". The
        /// decimal separator follows the current culture.
        /// </summary>
        private static string FormatAttachmentSize(long bytes)
        {
            if (bytes >= 1024L * 1024L)
                return (bytes / 1024.0 / 1024.0).ToString("0.#") + " MB";
            if (bytes >= 1024L)
                return (bytes / 1024.0).ToString("0.#") + " KB";
            return bytes + " B";
        }

        /// <summary>
        /// Hours are not zero-padded and are not wrapped at 24, because TotalHours is used. For
        /// example, 3725 s gives "1:02:05" and 125 s gives "2:05".
        /// </summary>
        private static string FormatMediaDuration(TimeSpan t)
        {
            if (t.TotalHours >= 1.0)
                return (int)t.TotalHours + ":" + t.Minutes.ToString("D2") + ":" + t.Seconds.ToString("D2");
            return (int)t.TotalMinutes + ":" + t.Seconds.ToString("D2");
        }
        #endregion

        #region Message actions: context menu, reactions, reply, edit, delete
        private void BtnCreateLot_Click(object sender, RoutedEventArgs e)
        {
            if (_market == null) return;
            // A lot can only be created for the currently selected script. Without one, the user
            // gets an alert and nothing else happens.
            if (string.IsNullOrEmpty(_selectedScriptRel))
            {
                ShowChatAlert(
                    Loc.Get("StrMarketSelectScript"),
                    Loc.Get("StrMarketTitle"));
                return;
            }
            BeginCreateLotForScript(_selectedScriptRel);
        }

        private void Bubble_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            if (fe == null) return;
            MessageVm msg = fe.DataContext as MessageVm;
            if (msg == null) return;
            // Preview events tunnel from the root down, so this bubble handler runs before the
            // chip's own handler. Returning unhandled when the click is inside a reaction chip
            // lets ReactionChip_PreviewMouseRightButtonUp show the list of reacting users instead
            // of this menu.
            DependencyObject src = e.OriginalSource as DependencyObject;
            if (src != null)
            {
                DependencyObject walk = src;
                while (walk != null)
                {
                    FrameworkElement el = walk as FrameworkElement;
                    if (el != null && el.DataContext is ReactionChipVm)
                        return;
                    walk = VisualTreeHelper.GetParent(walk);
                }
            }
            if (!TryOpenMessageContextMenu(msg, fe)) return;
            // The event is marked handled only when the menu actually opened. Right-clicks on
            // system or deleted messages keep routing.
            e.Handled = true;
        }

        /// <summary>Right-click on inner link embed (stamp/thumb) — same menu as message bubble.</summary>
        private void LinkEmbed_HostContextMenuRequested(object sender, EventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            if (fe == null) return;
            MessageVm msg = fe.DataContext as MessageVm;
            // The embed element can carry its own data context. In that case the nearest visual
            // ancestor whose DataContext is a MessageVm supplies the message.
            if (msg == null)
            {
                DependencyObject walk = fe;
                while (walk != null)
                {
                    FrameworkElement el = walk as FrameworkElement;
                    if (el != null)
                    {
                        msg = el.DataContext as MessageVm;
                        if (msg != null) break;
                    }
                    walk = VisualTreeHelper.GetParent(walk);
                }
            }
            if (msg == null) return;
            TryOpenMessageContextMenu(msg, fe);
        }

        private bool TryOpenMessageContextMenu(MessageVm msg, FrameworkElement placementTarget)
        {
            // Store the message once. Menu buttons use it and close through CloseMessageActionPopup.
            if (msg.IsSystem || msg.IsDeleted) return false;
            _contextMessage = msg;
            // The reaction panel and StaysOpen are reset each time. With StaysOpen false, the
            // popup closes itself on an outside click, so the window-level close handler is not
            // needed and is detached.
            ContextPopups.ReactionExpandPanel.Visibility = Visibility.Collapsed;
            ContextPopups.MessageActionPopup.StaysOpen = false;
            DetachPopupOutsideClose();
            // The download button and its separator appear or disappear together.
            ContextPopups.BtnMsgDownload.Visibility = msg.DownloadVisibilityEffective;
            ContextPopups.MsgMenuSepDownload.Visibility = msg.DownloadVisibilityEffective;
            // This counts as plain text only for your own messages with no lot, media or file
            // attachment. Such messages show the Edit button even outside the edit window, but
            // disabled.
            bool isPlainText =
                msg.IsMine
                && !msg.IsSystem
                && !msg.IsLot
                && !msg.IsImageFile
                && !msg.IsVideoFile
                && !msg.IsAudioFile
                && string.IsNullOrEmpty(msg.FileRel);
            bool withinEditWindow = msg.IsWithinEditWindow();
            bool canEdit = isPlainText && withinEditWindow;
            // Deletion is offered for your own non-lot messages regardless of time. Below, the
            // button is enabled only within the edit window.
            bool canDelete = msg.IsMine
                && !msg.IsSystem
                && !msg.IsLot;
            // Own lot: trade listings have no edit-message window.
            bool canEditLot =
                msg.IsLot
                && msg.LotId > 0
                && (msg.IsMine
                    || string.Equals(
                        msg.LotSeller, _login, StringComparison.OrdinalIgnoreCase))
                && !string.Equals(msg.LotStatus, "sold", StringComparison.OrdinalIgnoreCase);
            // For example, your own text message older than the edit window shows Edit and Delete,
            // both dimmed to 0.45 opacity. Your own unsold lot shows an enabled "edit lot" button,
            // and Delete is hidden because canDelete excludes lots.
            ContextPopups.BtnMsgEdit.Visibility =
                (isPlainText || canEditLot) ? Visibility.Visible : Visibility.Collapsed;
            ContextPopups.BtnMsgDelete.Visibility = canDelete
                ? Visibility.Visible
                : Visibility.Collapsed;
            ContextPopups.BtnMsgEdit.IsEnabled = canEditLot || canEdit;
            ContextPopups.BtnMsgDelete.IsEnabled = canDelete && withinEditWindow;
            ContextPopups.BtnMsgEdit.Opacity = ContextPopups.BtnMsgEdit.IsEnabled ? 1.0 : 0.45;
            ContextPopups.BtnMsgDelete.Opacity = ContextPopups.BtnMsgDelete.IsEnabled ? 1.0 : 0.45;
            ContextPopups.TxtMsgEdit.SetResourceReference(
                TextBlock.TextProperty,
                canEditLot ? "StrMarketEditLot" : "StrMarketEdit");
            ContextPopups.MessageActionPopup.PlacementTarget = placementTarget;
            // The reacting-users popup is closed so that only one of the two popups is visible at
            // a time.
            ContextPopups.ReactionUsersPopup.IsOpen = false;
            ContextPopups.MessageActionPopup.IsOpen = true;
            return true;
        }

        internal void BtnExpandReactions_Click(object sender, RoutedEventArgs e)
        {
            // Opening the emoji panel sets StaysOpen, so the popup no longer closes itself on
            // outside clicks. The window-level PreviewMouseDown handler takes over closing until
            // the panel is collapsed again.
            bool open = ContextPopups.ReactionExpandPanel.Visibility != Visibility.Visible;
            ContextPopups.ReactionExpandPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            ContextPopups.MessageActionPopup.StaysOpen = open;
            if (open)
                AttachPopupOutsideClose();
            else
                DetachPopupOutsideClose();
            e.Handled = true;
        }

        private void AttachPopupOutsideClose()
        {
            Window win = Window.GetWindow(this);
            if (win == null) return;
            // Removing before adding keeps the handler attached only once, even if this runs
            // repeatedly. Removing a delegate that was never added has no effect.
            win.PreviewMouseDown -= MessageActionPopup_OutsideMouseDown;
            win.PreviewMouseDown += MessageActionPopup_OutsideMouseDown;
        }

        private void DetachPopupOutsideClose()
        {
            Window win = Window.GetWindow(this);
            if (win != null)
                win.PreviewMouseDown -= MessageActionPopup_OutsideMouseDown;
        }

        private void MessageActionPopup_OutsideMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A popup that is already closed just unsubscribes, so the handler does not linger on
            // the window.
            if (!ContextPopups.MessageActionPopup.IsOpen)
            {
                DetachPopupOutsideClose();
                return;
            }
            DependencyObject popupRoot = ContextPopups.MessageActionPopup.Child;
            if (popupRoot == null) return;
            DependencyObject src = e.OriginalSource as DependencyObject;
            // Clicks inside the popup's own tree leave it open. Any other click closes it. The
            // click is not marked handled, so it still reaches its target.
            if (src != null && IsVisualDescendant(src, popupRoot))
                return;
            CloseMessageActionPopup();
        }

        private void CloseMessageActionPopup()
        {
            ContextPopups.ReactionExpandPanel.Visibility = Visibility.Collapsed;
            ContextPopups.MessageActionPopup.StaysOpen = false;
            ContextPopups.MessageActionPopup.IsOpen = false;
            DetachPopupOutsideClose();
        }

        /// <summary>
        /// Walks visual parents from the child upward. A node counts as its own descendant, so
        /// child == ancestor returns true.
        /// </summary>
        private static bool IsVisualDescendant(DependencyObject child, DependencyObject ancestor)
        {
            DependencyObject walk = child;
            while (walk != null)
            {
                if (ReferenceEquals(walk, ancestor)) return true;
                walk = VisualTreeHelper.GetParent(walk);
            }
            return false;
        }

        internal async void QuickReaction_Click(object sender, RoutedEventArgs e)
        {
            string emoji = null;
            FrameworkElement btn = sender as FrameworkElement;
            if (btn != null)
            {
                // The emoji comes from the button's Tag when that is a string. Otherwise it comes
                // from a string DataContext, as in a templated list of emoji.
                string t = btn.Tag as string;
                if (t != null)
                    emoji = t;
                else
                {
                    string dc = btn.DataContext as string;
                    if (dc != null) emoji = dc;
                }
            }
            if (string.IsNullOrEmpty(emoji) || _contextMessage == null) return;
            // The popup is closed before the network call, so the menu disappears at once. The
            // message was already read from _contextMessage by the time the await starts.
            CloseMessageActionPopup();
            await ToggleReactionAsync(_contextMessage, emoji);
            e.Handled = true;
        }

        private async void ReactionOverlay_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DependencyObject src = e.OriginalSource as DependencyObject;
            if (src == null) return;
            ReactionChipVm chip = null;
            DependencyObject walk = src;
            while (walk != null)
            {
                FrameworkElement fe = walk as FrameworkElement;
                if (fe != null)
                {
                    // The chip is found by walking up from the clicked element to the first
                    // ancestor whose DataContext is a ReactionChipVm. Its Owner is the message the
                    // reaction belongs to.
                    chip = fe.DataContext as ReactionChipVm;
                    if (chip != null) break;
                }
                walk = VisualTreeHelper.GetParent(walk);
            }
            if (chip == null || chip.Owner == null
                || string.IsNullOrEmpty(chip.Emoji)) return;
            // Handled is set before the await, while the event is still routing, so parent
            // handlers such as the lot card click do not also act.
            e.Handled = true;
            await ToggleReactionAsync(chip.Owner, chip.Emoji);
        }

        private void ReactionChip_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            DependencyObject src = e.OriginalSource as DependencyObject;
            if (src == null) return;
            ReactionChipVm chip = null;
            FrameworkElement chipEl = null;
            DependencyObject walk = src;
            while (walk != null)
            {
                FrameworkElement fe = walk as FrameworkElement;
                if (fe != null)
                {
                    chip = fe.DataContext as ReactionChipVm;
                    if (chip != null)
                    {
                        chipEl = fe;
                        break;
                    }
                }
                walk = VisualTreeHelper.GetParent(walk);
            }
            // Chips with no users are ignored and left unhandled.
            if (chip == null || chip.Users.Count == 0) return;
            e.Handled = true;
            // Closing first makes a users popup that is already showing for another chip reopen at
            // this chip with the new list.
            ContextPopups.ReactionUsersPopup.IsOpen = false;
            ContextPopups.ReactionUsersList.ItemsSource = chip.Users;
            ContextPopups.ReactionUsersPopup.PlacementTarget = chipEl;
            ContextPopups.ReactionUsersPopup.IsOpen = true;
        }

        private async Task ToggleReactionAsync(MessageVm msg, string emoji)
        {
            // Needs a saved message (positive id) that is not deleted, plus a logged-in user,
            // because the optimistic change is recorded under _login.
            if (_market == null || msg.Id <= 0 || string.IsNullOrEmpty(emoji) || msg.IsDeleted) return;
            if (string.IsNullOrEmpty(_login)) return;
            // At most one own reaction per message; picking a different one is ignored.
            string prevMine = msg.Reactions.FirstOrDefault(c => c.Mine)?.Emoji;
            // For example, if your reaction is 👍, clicking 👍 removes it, while clicking ❤ does
            // nothing until 👍 is removed.
            if (!string.IsNullOrEmpty(prevMine)
                && !string.Equals(prevMine, emoji, StringComparison.Ordinal))
                return;
            // Instant UI; revert only on server error.
            IReadOnlyList<MarketReactionInfo> rollback = msg.CaptureReactions();
            msg.ToggleOwnReactionOptimistic(emoji, _login);
            SnapshotChannelCache(_channel);
            HydrateAvatarsAsync(new[] { msg });
            MaybeScrollForReactionLayout(msg);
            // Yielding at Render priority lets WPF paint the optimistic chip before the network
            // await begins.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            try
            {
                IReadOnlyList<MarketReactionInfo> list = await _market
                    .ToggleReactionAsync(msg.Id, emoji);
                // The server's list replaces the optimistic state, so counts and users from other
                // people are brought up to date as well.
                msg.ApplyReactions(list, _login);
                SnapshotChannelCache(_channel);
                HydrateAvatarsAsync(new[] { msg });
                MaybeScrollForReactionLayout(msg);
            }
            catch (Exception)
            {
                msg.ApplyReactions(rollback, _login);
                SnapshotChannelCache(_channel);
                MaybeScrollForReactionLayout(msg);
            }
        }

        private void MaybeScrollForReactionLayout(MessageVm msg)
        {
            // Scrolls only while the view is pinned to the bottom and the message is among the
            // last three. With 10 messages, indexes 7 to 9 scroll and index 6 does not. The scroll
            // waits for layout because the reaction row changes the bubble's height.
            if (!_stickToBottom || _messages.Count == 0) return;
            int idx = _messages.IndexOf(msg);
            if (idx < 0 || idx < _messages.Count - 3) return;
            _ = ScrollMessagesToEndAfterLayoutAsync();
        }

        internal void MsgReply_Click(object sender, RoutedEventArgs e)
        {
            if (_contextMessage == null) return;
            SetReplyTarget(_contextMessage);
            CloseMessageActionPopup();
            TxtCompose.Focus();
            e.Handled = true;
        }

        internal void MsgCopy_Click(object sender, RoutedEventArgs e)
        {
            if (_contextMessage == null) return;
            // The popup closes whether or not anything was copied. Clipboard failures are
            // swallowed, and the toast appears only after a successful SetText.
            string t = _contextMessage.GetCopyableText();
            if (!string.IsNullOrEmpty(t))
            {
                try
                {
                    Clipboard.SetText(t);
                    ShowToast(
                        Loc.Get("StrMarketTextCopied"),
                        ToastKind.Success);
                }
                catch
                {
                    // ignore clipboard race
                }
            }
            CloseMessageActionPopup();
            e.Handled = true;
        }

        internal async void MsgDownload_Click(object sender, RoutedEventArgs e)
        {
            if (_contextMessage == null) return;
            // The popup is closed before the save dialog opens, so it does not stay over the
            // dialog.
            CloseMessageActionPopup();
            await DownloadFileAsync(_contextMessage);
            e.Handled = true;
        }

        internal void MsgEdit_Click(object sender, RoutedEventArgs e)
        {
            if (_contextMessage == null) return;
            MessageVm target = _contextMessage;
            // Lots skip the edit-window check and open the lot editor without awaiting it. Plain
            // messages outside the window leave the popup open and do nothing.
            if (target.IsLot)
            {
                CloseMessageActionPopup();
                _ = EditOwnLotFromMenuAsync(target);
                e.Handled = true;
                return;
            }
            if (!target.IsWithinEditWindow()) return;
            CloseMessageActionPopup();
            StartEdit(target);
            e.Handled = true;
        }

        /// <summary>
        /// Fetches fresh lot details. Server values win and the message's own values fill any blank
        /// ones. The merged values are written back into the card. Editing then goes ahead only for
        /// an unsold lot whose seller is the logged-in user or whose message is your own.
        /// </summary>
        private async Task EditOwnLotFromMenuAsync(MessageVm vm)
        {
            if (vm == null || !vm.IsLot || vm.LotId <= 0 || _market == null) return;
            MarketLotDetail detail;
            try
            {
                detail = await _market.GetLotDetailAsync(vm.LotId)
                    .ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                ShowChatAlert(ex.Message);
                return;
            }
            MarketLotInfo lot = detail.Lot;
            // Status falls back only on null, not on blank. A server status of "Sold" in any
            // letter case counts as sold.
            string status = lot.Status ?? vm.LotStatus ?? "";
            string curTitle = !string.IsNullOrWhiteSpace(lot.Title)
                ? lot.Title
                : (vm.LotTitle ?? "");
            string curDesc = !string.IsNullOrWhiteSpace(lot.Description)
                ? lot.Description
                : (vm.LotDescription ?? "");
            string curSeller = !string.IsNullOrWhiteSpace(lot.Seller)
                ? lot.Seller
                : (vm.LotSeller ?? "");
            string curPrice = !string.IsNullOrWhiteSpace(lot.Price)
                ? lot.Price
                : (vm.LotPrice ?? "");
            vm.LotTitle = curTitle;
            vm.LotDescription = curDesc;
            vm.LotPrice = curPrice;
            vm.LotSeller = curSeller;
            vm.LotStatus = status;
            // The displayed price is overwritten only when a price is known, so an empty value
            // does not blank out the existing display.
            if (!string.IsNullOrEmpty(curPrice))
                vm.LotPriceDisplay = curPrice;

            bool sold = string.Equals(status, "sold", StringComparison.OrdinalIgnoreCase);
            bool isSeller = string.Equals(
                    curSeller, _login, StringComparison.OrdinalIgnoreCase)
                || vm.IsMine;
            if (sold || !isSeller)
            {
                ShowChatAlert(
                    sold ? Loc.Get("StrMarketSold") : Loc.Get("StrUnknownError"));
                return;
            }
            await ShowLotEditOverlayAsync(vm.LotId, curTitle, curDesc, curPrice)
                .ConfigureAwait(true);
        }

        private void StartEdit(MessageVm msg)
        {
            // Starting an edit drops any reply target. The compose box is loaded with the raw body
            // and the caret is placed at the end, so the user continues typing after the existing
            // text.
            ClearReplyTarget();
            _editTarget = msg;
            TxtEditBarPreview.Text = MessageVm.TruncatePreview(msg.RawBody, 48);
            EditBar.Visibility = Visibility.Visible;
            TxtCompose.Text = msg.RawBody ?? "";
            TxtCompose.CaretIndex = TxtCompose.Text.Length;
            TxtCompose.Focus();
        }

        private void ClearEditTarget()
        {
            _editTarget = null;
            EditBar.Visibility = Visibility.Collapsed;
            TxtEditBarPreview.Text = "";
        }

        private void EditBarCancel_Click(object sender, RoutedEventArgs e)
        {
            // Unlike cancelling a reply, cancelling an edit also empties the compose box, which
            // was holding the message being edited.
            ClearEditTarget();
            TxtCompose.Clear();
            e.Handled = true;
        }

        internal void MsgDelete_Click(object sender, RoutedEventArgs e)
        {
            if (_contextMessage == null || _market == null) return;
            // The edit-window and deleted checks are repeated on click, not only when the menu is
            // built.
            if (!_contextMessage.IsWithinEditWindow()) return;
            if (_contextMessage.IsDeleted) return;
            // The message is captured before the popup closes, and the confirmation callback uses
            // this copy. Opening the menu on another message before confirming therefore does not
            // change what gets deleted.
            MessageVm target = _contextMessage;
            CloseMessageActionPopup();
            ShowChatConfirm(
                Loc.Get("StrMarketConfirmDelete"),
                Loc.Get("StrMarketDelete"),
                () => _ = ConfirmDeleteMessageAsync(target));
            e.Handled = true;
        }

        private async Task ConfirmDeleteMessageAsync(MessageVm msg)
        {
            if (_market == null) return;
            if (msg.IsDeleted) return;
            // The channel is read before any await, so the snapshot below is taken for the chat
            // the delete started in.
            string channel = _channel;
            // Instant tombstone; server sync is background.
            msg.MarkAsDeleted();
            // Reply and edit bars pointing at the deleted message are cleared, so neither a reply
            // nor an edit can target a tombstone.
            if (_replyTarget?.Id == msg.Id) ClearReplyTarget();
            if (_editTarget?.Id == msg.Id) ClearEditTarget();
            // Persist tombstone before the network call so a crash/close mid-delete
            // does not bring the message back from the local cache.
            SnapshotChannelCache(channel);
            // Let WPF paint the tombstone before the server call.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            try
            {
                await _market.DeleteMessageAsync(msg.Id);
            }
            catch (Exception)
            {
                // Keep tombstone locally.
            }
        }

        private void SetReplyTarget(MessageVm msg)
        {
            // Only saved messages that are neither system nor deleted can be replied to. Setting a
            // reply ends any edit in progress.
            if (msg.IsSystem || msg.IsDeleted || msg.Id <= 0) return;
            ClearEditTarget();
            _replyTarget = msg;
            TxtReplyBarSender.Text = msg.Sender;
            TxtReplyBarSender.Foreground = AvatarHelper.BrushFor(msg.Sender);
            TxtReplyBarPreview.Text = MessageVm.TruncatePreview(msg.GetCopyableText(), 48);
            ReplyBar.Visibility = Visibility.Visible;
        }

        private void ClearReplyTarget()
        {
            _replyTarget = null;
            ReplyBar.Visibility = Visibility.Collapsed;
            TxtReplyBarSender.Text = "";
            TxtReplyBarPreview.Text = "";
        }

        private void ReplyBarCancel_Click(object sender, RoutedEventArgs e)
        {
            ClearReplyTarget();
            e.Handled = true;
        }

        private void ReplyPreview_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            if (fe == null) return;
            MessageVm msg = fe.DataContext as MessageVm;
            // The click does nothing unless the message replies to a positive id. The target must
            // also be in the currently loaded list, otherwise ScrollToMessage returns without
            // scrolling.
            if (msg == null || !msg.ReplyToId.HasValue || msg.ReplyToId.Value <= 0) return;
            ScrollToMessage(msg.ReplyToId.Value);
            e.Handled = true;
        }

        private void ScrollToMessage(long messageId)
        {
            MessageVm target = _messages.FirstOrDefault(m => m.Id == messageId);
            if (target == null) return;
            // Layout is updated before ScrollIntoView so the list is current, and after it so the
            // virtualized container exists and its offset can be read.
            MessageList.UpdateLayout();
            MessageList.ScrollIntoView(target);
            MessageList.UpdateLayout();
            ScrollViewer sv = EnsureMessageScroll();
            if (sv != null)
            {
                FrameworkElement container =
                    MessageList.ItemContainerGenerator.ContainerFromItem(target)
                        as FrameworkElement;
                if (container != null)
                {
                    double top = GetItemOffset(target);
                    double height = Math.Max(container.ActualHeight, 1);
                    // Centres the message in the viewport. For example, top 1200, height 80 and
                    // viewport 600 give 1200 + 40 − 300 = 940, which is then clamped to the
                    // scrollable range.
                    double offset = top + height / 2 - sv.ViewportHeight / 2;
                    if (sv.ScrollableHeight > 0)
                        offset = Math.Clamp(offset, 0, sv.ScrollableHeight);
                    else
                        offset = Math.Max(0, offset);
                    sv.ScrollToVerticalOffset(offset);
                }
            }
            _ = FlashMessageAsync(target);
        }

        private async Task FlashMessageAsync(MessageVm msg)
        {
            FrameworkElement container =
                MessageList.ItemContainerGenerator.ContainerFromItem(msg) as FrameworkElement;
            // When no container exists yet, one layout pass is forced and the lookup is retried.
            // If there is still no container, the message is not flashed.
            if (container == null)
            {
                MessageList.UpdateLayout();
                container = MessageList.ItemContainerGenerator.ContainerFromItem(msg)
                    as FrameworkElement;
            }
            if (container == null) return;
            // The opacity goes from 1 to 0.45 in 360 ms and back again, which is 720 ms per cycle.
            // Two cycles take 1440 ms, so the 1600 ms delay outlasts the animation.
            DoubleAnimation anim = new DoubleAnimation(
                fromValue: 1.0,
                toValue: 0.45,
                duration: new Duration(TimeSpan.FromMilliseconds(360)))
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(2)
            };
            container.BeginAnimation(UIElement.OpacityProperty, anim);
            await Task.Delay(1600);
            // Clearing the animation and setting the opacity to 1 makes sure the container does
            // not stay dimmed.
            container.BeginAnimation(UIElement.OpacityProperty, null);
            container.Opacity = 1.0;
        }

        private async Task DownloadFileAsync(MessageVm vm)
        {
            if (_market == null) return;
            // Link preview without an attachment opens externally; otherwise prefer the resolved file.
            if (vm.IsLinkPreview && !string.IsNullOrEmpty(vm.LinkUrl)
                && string.IsNullOrEmpty(vm.FileRel))
            {
                BrowserEnvironment.OpenExternal(vm.LinkUrl);
                return;
            }
            // A file resolved from a link takes priority over the message's own attachment.
            string fileRel = !string.IsNullOrEmpty(vm.LinkResolvedFileRel)
                ? vm.LinkResolvedFileRel
                : vm.FileRel;
            if (string.IsNullOrEmpty(fileRel)) return;
            // The suggested name falls back in this order: resolved name, file name, last segment
            // of the relative path, then "download.bin".
            string suggested = vm.LinkResolvedFileName ?? vm.FileName ?? Path.GetFileName(fileRel) ?? "download.bin";
            if (!string.IsNullOrEmpty(vm.LinkTitle))
            {
                // Characters that are invalid in file names become "_". For example, "My: clip"
                // becomes "My_ clip.mp4". Titles of two characters or fewer after this keep the
                // earlier name.
                string safe = string.Join("_", vm.LinkTitle.Split(Path.GetInvalidFileNameChars()));
                if (safe.Length > 2) suggested = safe + ".mp4";
            }
            else if (suggested.Contains('_') && suggested == Path.GetFileName(fileRel))
            {
                // When the name is just the stored path's last segment, everything up to the first
                // underscore is dropped. For example, "abc_report.pdf" becomes "report.pdf". Names
                // with a leading or trailing underscore only are kept as they are.
                int us = suggested.IndexOf('_');
                if (us > 0 && us < suggested.Length - 1)
                    suggested = suggested.Substring(us + 1);
            }
            SaveFileDialog dlg = new SaveFileDialog
            {
                Title = Loc.Get("StrMarketDownload"),
                FileName = suggested,
                Filter = "Video (*.mp4)|*.mp4|All files (*.*)|*.*"
            };
            // Nothing is downloaded unless the user confirms a target path. Download failures are
            // shown in a dialog.
            if (dlg.ShowDialog() != true) return;
            try
            {
                await _market.DownloadAttachmentAsync(fileRel, dlg.FileName);
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show(Window.GetWindow(this), ex.Message, Loc.Get("StrErrorTitle"));
            }
        }

        private async void MessageList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click opens the lot for whatever item is currently selected in the list.
            await TryOpenLotAsync(MessageList.SelectedItem as MessageVm);
        }

        private async void MessageList_PreviewMouseLeftButtonUp(
            object sender, MouseButtonEventArgs e)
        {
        }

        private async void LotCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicks already handled, for example by the reaction overlay, do not open the lot.
            if (e.Handled) return;
            // Let reaction chips/buttons handle their own clicks.
            DependencyObject hit = e.OriginalSource as DependencyObject;
            if (hit != null)
            {
                DependencyObject walk = hit;
                while (walk != null)
                {
                    FrameworkElement el = walk as FrameworkElement;
                    if (el != null && el.DataContext is ReactionChipVm)
                        return;
                    walk = VisualTreeHelper.GetParent(walk);
                }
            }
            FrameworkElement fe = sender as FrameworkElement;
            if (fe == null) return;
            // The message is read from the card's Tag, not its DataContext, and only lot messages
            // open a lot.
            MessageVm vm = fe.Tag as MessageVm;
            if (vm == null || !vm.IsLot) return;
            e.Handled = true;
            await TryOpenLotAsync(vm);
        }

        private void LotFrame_Loaded(object sender, RoutedEventArgs e)
        {
            // The lot frame brush is applied once the border has loaded.
            ApplyLotFrameBrush(sender as Border);
        }
        #endregion
    }
}
