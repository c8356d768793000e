/*
 * Fills in group icon and background media for chat list items, and handles the group chat menu,
 * the group editor overlay and its colour picker. LoadGroupMediaAsync first borrows visuals from
 * an already loaded invite item with the same group id, then from media remembered by relative
 * path, and downloads from the market server only when a usable local file and still image are
 * still missing. Downloaded videos become a .gif list file or a single frame, gifs stay animated,
 * and other files load as stills, with item properties set through the Dispatcher. Menu handlers
 * act on the context-menu item, falling back to the list selection, and the colour picker keeps
 * hue, saturation and value in fields that the OK button turns back into hex.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using GarviRia.Operator.Services;
using NAudio.Wave;

namespace GarviRia.Operator.UI;

public partial class MarketView
{
    /// <summary>
    /// Fills an item's missing icon and background without any network call. A loaded item with the
    /// same group id is copied first, then the remembered-media store is checked by IconRel or
    /// BgRel. Each remembered block runs only while the image or the local path is still missing,
    /// and a remembered still image wins over loading one from the remembered file.
    /// </summary>
    private void TryAdoptSharedGroupMedia(ChatListItemVm item)
    {
        // Only positive group ids are searched among loaded items; other items go straight to the
        // remembered-media checks below.
        if (item.GroupId > 0)
        {
            var src = FindLoadedGroupMediaSource(item.GroupId);
            if (src != null)
                CopyGroupMediaVisuals(src, item);
        }

        if (!string.IsNullOrEmpty(item.IconRel)
            && (item.AvatarImage == null || string.IsNullOrEmpty(item.IconLocalPath))
            && TryGetRememberedGroupMedia(item.IconRel, out var rmIconLocal, out var rmIcon))
        {
            if (!string.IsNullOrEmpty(rmIconLocal))
            {
                item.IconLocalPath = rmIconLocal;
                // Every path assignment in this file is followed by the matching
                // ClearIconAnimKeepPath or ClearBgAnimKeepPath call, so keep that pairing when
                // adding new assignments.
                item.ClearIconAnimKeepPath();
            }
            if (rmIcon != null && item.AvatarImage == null)
                item.AvatarImage = rmIcon;
            else if (item.AvatarImage == null && !string.IsNullOrEmpty(rmIconLocal))
            {
                // If the remembered file can't be decoded, the exception is swallowed and
                // AvatarImage stays null, leaving the later download step to fill it.
                try { item.AvatarImage = LoadBitmapForCrop(rmIconLocal); }
                catch { }
            }
        }

        if (!string.IsNullOrEmpty(item.BgRel)
            && (item.BackgroundImage == null || string.IsNullOrEmpty(item.BgLocalPath))
            && TryGetRememberedGroupMedia(item.BgRel, out var rmBgLocal, out var rmBg))
        {
            if (!string.IsNullOrEmpty(rmBgLocal))
            {
                item.BgLocalPath = rmBgLocal;
                item.ClearBgAnimKeepPath();
            }
            if (rmBg != null && item.BackgroundImage == null)
                item.BackgroundImage = rmBg;
            else if (item.BackgroundImage == null && !string.IsNullOrEmpty(rmBgLocal))
            {
                // Same fallback as the icon: a decode failure is ignored and BackgroundImage stays
                // null.
                try { item.BackgroundImage = LoadBitmapForCrop(rmBgLocal); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Looks in the open conversation's _messages first, then in every cached channel, and returns
    /// the first invite item for the group that has at least one of the four visuals. Items from
    /// the open chat are therefore preferred over cached ones. Returns null when no item qualifies.
    /// </summary>
    private ChatListItemVm? FindLoadedGroupMediaSource(long groupId)
    {
        foreach (var m in _messages)
        {
            var item = m.GroupInviteItem;
            if (item != null && item.GroupId == groupId
                && (item.AvatarImage != null || !string.IsNullOrEmpty(item.IconLocalPath)
                    || item.BackgroundImage != null || !string.IsNullOrEmpty(item.BgLocalPath)))
                return item;
        }

        foreach (var cache in _channelCache.Values)
        {
            foreach (var m in cache.Messages)
            {
                var item = m.GroupInviteItem;
                if (item != null && item.GroupId == groupId
                    && (item.AvatarImage != null || !string.IsNullOrEmpty(item.IconLocalPath)
                        || item.BackgroundImage != null || !string.IsNullOrEmpty(item.BgLocalPath)))
                    return item;
            }
        }
        return null;
    }

    /// <summary>
    /// Images are copied whenever the source has them, but paths only when the file still exists on
    /// disk. The entries are then re-remembered under the source's relative keys using the target's
    /// resulting values. For example, if the source's gif was deleted, the target keeps its own old
    /// IconLocalPath, and that path is what gets remembered together with the copied image.
    /// </summary>
    private static void CopyGroupMediaVisuals(ChatListItemVm from, ChatListItemVm to)
    {
        if (from.AvatarImage != null)
            to.AvatarImage = from.AvatarImage;
        if (!string.IsNullOrEmpty(from.IconLocalPath) && File.Exists(from.IconLocalPath))
        {
            to.IconLocalPath = from.IconLocalPath;
            to.ClearIconAnimKeepPath();
        }
        if (from.BackgroundImage != null)
            to.BackgroundImage = from.BackgroundImage;
        if (!string.IsNullOrEmpty(from.BgLocalPath) && File.Exists(from.BgLocalPath))
        {
            to.BgLocalPath = from.BgLocalPath;
            to.ClearBgAnimKeepPath();
        }
        if (!string.IsNullOrEmpty(from.IconRel))
            RememberGroupMediaLocal(from.IconRel, to.IconLocalPath, to.AvatarImage);
        if (!string.IsNullOrEmpty(from.BgRel))
            RememberGroupMediaLocal(from.BgRel, to.BgLocalPath, to.BackgroundImage);
    }

    /// <summary>
    /// Without _market or _settings nothing is loaded, not even the shared visuals. Any exception
    /// is swallowed by the outer catch, so a failure partway through leaves whatever was already
    /// set on the item.
    /// </summary>
    private async Task LoadGroupMediaAsync(ChatListItemVm item)
    {
        if (_market == null || _settings == null) return;
        TryAdoptSharedGroupMedia(item);
        try
        {
            if (!string.IsNullOrEmpty(item.IconRel))
            {
                // The download path is skipped only when the item already has both an existing
                // .gif file and an avatar. A .png local path together with an avatar still
                // proceeds to the remembered and download checks.
                bool iconHasAnim = !string.IsNullOrEmpty(item.IconLocalPath) && File.Exists(item.IconLocalPath)
                    && Path.GetExtension(item.IconLocalPath).Equals(".gif", StringComparison.OrdinalIgnoreCase);
                if (!iconHasAnim || item.AvatarImage == null)
                {
                    bool skipIconDownload = false;
                    if (TryGetRememberedGroupMedia(item.IconRel, out var cachedAnim, out var cachedStill))
                    {
                        // Remembered values are applied on the UI thread. The local path is taken
                        // only when the item has none, and the still image only when the avatar is
                        // empty.
                        await Dispatcher.InvokeAsync(() =>
                        {
                            if (!string.IsNullOrEmpty(cachedAnim) && string.IsNullOrEmpty(item.IconLocalPath))
                            {
                                item.IconLocalPath = cachedAnim;
                                item.ClearIconAnimKeepPath();
                            }
                            if (cachedStill != null && item.AvatarImage == null)
                                item.AvatarImage = cachedStill;
                        });
                        // Evaluated after the dispatcher call so that it sees the values just
                        // adopted. A download is avoided only if the file exists on disk and an
                        // avatar is present.
                        skipIconDownload = !string.IsNullOrEmpty(item.IconLocalPath) && File.Exists(item.IconLocalPath)
                            && item.AvatarImage != null;
                    }

                    if (!skipIconDownload)
                    {
                        string url = _market.GroupMediaUrl(item.IconRel);
                        string ext = Path.GetExtension(item.IconRel).ToLowerInvariant();
                        // The extension comes from the lowercased relative path, with ".bin" used
                        // when there is none. A null result, meaning a failed or empty download,
                        // skips the rest of the icon step.
                        string? local = await DownloadToTempAsync(url, string.IsNullOrEmpty(ext) ? ".bin" : ext)
                            .ConfigureAwait(true);
                        if (local != null)
                        {
                            string? animPath = null;
                            ImageSource? still = null;
                            // Video icons are converted at 256 by 256. If conversion returns
                            // nothing, a single extracted frame becomes the still image and no
                            // animation is set.
                            if (ext is ".mp4" or ".webm" or ".mov" or ".mkv")
                            {
                                var lst = await Task.Run(() => ConvertVideoToListGif(local, 256, 256)).ConfigureAwait(true);
                                if (!string.IsNullOrEmpty(lst))
                                {
                                    animPath = lst;
                                    // This decode runs on the current context, unlike the gif and
                                    // image branches below, which use Task.Run.
                                    still = LoadBitmapForCrop(lst);
                                }
                                else
                                    still = await Task.Run(() => ExtractVideoFrame(local)).ConfigureAwait(true);
                            }
                            else if (ext == ".gif")
                            {
                                animPath = local;
                                still = await Task.Run(() => LoadBitmapForCrop(local)).ConfigureAwait(true);
                            }
                            else
                                still = await Task.Run(() => LoadBitmapForCrop(local)).ConfigureAwait(true);

                            await Dispatcher.InvokeAsync(() =>
                            {
                                // Rechecked inside the dispatcher call because the awaits above
                                // allow the item to change while downloading. An existing gif is
                                // never replaced by a newly converted one.
                                bool hasAnimFile = !string.IsNullOrEmpty(item.IconLocalPath) && File.Exists(item.IconLocalPath)
                                    && Path.GetExtension(item.IconLocalPath).Equals(".gif", StringComparison.OrdinalIgnoreCase);
                                if (!hasAnimFile && !string.IsNullOrEmpty(animPath))
                                {
                                    // The cache key is "icon_global" for the global chat or
                                    // "icon_" plus the group id, for example "icon_42". The old
                                    // path's gif cache is invalidated before the item points at
                                    // the kept file.
                                    string keep = CacheGroupAnimFile(animPath, item.IconRel,
                                        item.IsGlobal ? "icon_global" : $"icon_{item.GroupId}");
                                    ChatListAnimImage.InvalidateGifCache(item.IconLocalPath);
                                    item.IconLocalPath = keep;
                                    item.ClearIconAnimKeepPath();
                                    RememberGroupMediaLocal(item.IconRel, keep, still);
                                }
                                else if (!hasAnimFile)
                                {
                                    // When there is no animation to keep, the old path's gif cache
                                    // is invalidated and the full ClearIconAnim is used instead of
                                    // the keep-path variant.
                                    ChatListAnimImage.InvalidateGifCache(item.IconLocalPath);
                                    item.ClearIconAnim();
                                }
                                if (still != null)
                                {
                                    // A new still image replaces the avatar only when there is
                                    // none yet or no gif is playing, so an existing animated icon
                                    // keeps its current avatar.
                                    if (item.AvatarImage == null || !hasAnimFile)
                                    {
                                        item.AvatarImage = still;
                                        RememberGroupMediaLocal(item.IconRel, item.IconLocalPath, still);
                                    }
                                }
                            });
                        }
                    }
                }
            }

            // The background follows the icon flow, with three differences. A remembered hit
            // returns from the method instead of setting a flag, the gif and image decodes run on
            // the current context, and there is no ClearBgAnim branch when nothing animated
            // arrives.
            if (!string.IsNullOrEmpty(item.BgRel))
            {
                bool bgHasAnim = !string.IsNullOrEmpty(item.BgLocalPath) && File.Exists(item.BgLocalPath)
                    && Path.GetExtension(item.BgLocalPath).Equals(".gif", StringComparison.OrdinalIgnoreCase);
                if (!bgHasAnim || item.BackgroundImage == null)
                {
                    if (TryGetRememberedGroupMedia(item.BgRel, out var cachedBg, out var cachedBgStill))
                    {
                        await Dispatcher.InvokeAsync(() =>
                        {
                            if (!string.IsNullOrEmpty(cachedBg) && string.IsNullOrEmpty(item.BgLocalPath))
                            {
                                item.BgLocalPath = cachedBg;
                                item.ClearBgAnimKeepPath();
                            }
                            if (cachedBgStill != null && item.BackgroundImage == null)
                                item.BackgroundImage = cachedBgStill;
                        });
                        // The background is the last step, so returning here simply skips the
                        // download.
                        if (!string.IsNullOrEmpty(item.BgLocalPath) && File.Exists(item.BgLocalPath)
                            && item.BackgroundImage != null)
                            return;
                    }

                    string url = _market.GroupMediaUrl(item.BgRel);
                    string ext = Path.GetExtension(item.BgRel).ToLowerInvariant();
                    string? local = await DownloadToTempAsync(url, string.IsNullOrEmpty(ext) ? ".bin" : ext)
                        .ConfigureAwait(true);
                    if (local != null)
                    {
                        string? animPath = null;
                        ImageSource? stillImg = null;
                        if (ext is ".mp4" or ".webm" or ".mov" or ".mkv")
                        {
                            // The background conversion passes 0 and 0 where the icon passes 256
                            // and 256.
                            var lst = await Task.Run(() => ConvertVideoToListGif(local, 0, 0)).ConfigureAwait(true);
                            if (!string.IsNullOrEmpty(lst))
                            {
                                animPath = lst;
                                stillImg = LoadBitmapForCrop(lst);
                            }
                            else
                                stillImg = await Task.Run(() => ExtractVideoFrame(local)).ConfigureAwait(true);
                        }
                        else if (ext == ".gif")
                        {
                            animPath = local;
                            stillImg = LoadBitmapForCrop(local);
                        }
                        else
                            stillImg = LoadBitmapForCrop(local);

                        await Dispatcher.InvokeAsync(() =>
                        {
                            bool hasAnim = !string.IsNullOrEmpty(item.BgLocalPath) && File.Exists(item.BgLocalPath)
                                && Path.GetExtension(item.BgLocalPath).Equals(".gif", StringComparison.OrdinalIgnoreCase);
                            if (!hasAnim && !string.IsNullOrEmpty(animPath))
                            {
                                string keep = CacheGroupAnimFile(animPath, item.BgRel,
                                    item.IsGlobal ? "bg_global" : $"bg_{item.GroupId}");
                                ChatListAnimImage.InvalidateGifCache(item.BgLocalPath);
                                item.BgLocalPath = keep;
                                item.ClearBgAnimKeepPath();
                                RememberGroupMediaLocal(item.BgRel, keep, stillImg);
                            }
                            if (stillImg != null)
                            {
                                // As with the icon, an existing gif background keeps its still
                                // image unless none was set.
                                if (item.BackgroundImage == null || !hasAnim)
                                {
                                    item.BackgroundImage = stillImg;
                                    RememberGroupMediaLocal(item.BgRel, item.BgLocalPath, stillImg);
                                }
                            }
                        });
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Creates a new HttpClient with a 20-second timeout for each call and sends the bearer token
    /// when one is set. An empty body or any exception yields null.
    /// </summary>
    private async Task<ImageSource?> DownloadImageAsync(string url)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            if (!string.IsNullOrEmpty(_token))
                http.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", _token);
            var bytes = await http.GetByteArrayAsync(url).ConfigureAwait(false);
            if (bytes.Length == 0) return null;
            var bmp = new BitmapImage();
            using var ms = new MemoryStream(bytes);
            bmp.BeginInit();
            // OnLoad decodes the whole stream during EndInit, so the MemoryStream can be disposed
            // afterwards. Freezing lets the bitmap be used from the UI thread even though
            // ConfigureAwait(false) may leave this code on a pool thread.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Downloads with a 2-minute timeout into a garviria_group_media folder under the temp path.
    /// Each download gets a fresh name of "dl_" plus 32 hex digits plus the given extension, so
    /// repeated downloads never overwrite each other. Returns null on an empty body or any failure,
    /// and the files are not deleted here.
    /// </summary>
    private async Task<string?> DownloadToTempAsync(string url, string ext)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
            if (!string.IsNullOrEmpty(_token))
                http.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", _token);
            var bytes = await http.GetByteArrayAsync(url).ConfigureAwait(false);
            if (bytes.Length == 0) return null;
            string dir = Path.Combine(Path.GetTempPath(), "garviria_group_media");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, $"dl_{Guid.NewGuid():N}{ext}");
            await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
            return path;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // ══ GROUP CHAT MENU ══

    private void BtnChatsMenu_Click(object sender, RoutedEventArgs e)
    {
        // Opens the button's own context menu anchored to the button. The click is marked handled
        // even when the button has no menu.
        if (sender is FrameworkElement fe && fe.ContextMenu != null)
        {
            fe.ContextMenu.PlacementTarget = fe;
            fe.ContextMenu.IsOpen = true;
        }

        e.Handled = true;
    }

    private void MenuCreateGroup_Click(object sender, RoutedEventArgs e)
    {
        OpenGroupEditor(true, null);
        e.Handled = true;
    }

    private void MenuJoinGroup_Click(object sender, RoutedEventArgs e)
    {
        ShowJoinGroupOverlay();
        e.Handled = true;
    }

    private void MenuEditGroup_Click(object sender, RoutedEventArgs e)
    {
        // The right-clicked item takes precedence over the list selection. When the item can't be
        // edited, the method returns before setting Handled.
        var item = _contextChatItem ?? ChatList.SelectedItem as ChatListItemVm;
        if (item == null || !item.CanEdit) return;
        OpenGroupEditor(false, item);
        e.Handled = true;
    }

    private void MenuCopyGroupLink_Click(object sender, RoutedEventArgs e)
    {
        var item = _contextChatItem ?? ChatList.SelectedItem as ChatListItemVm;
        // The copy handlers mark the event handled before the checks, unlike the edit handler
        // above.
        e.Handled = true;
        if (item == null || !item.CanEdit || string.IsNullOrWhiteSpace(item.InviteCode)) return;
        try
        {
            // Clipboard failures are swallowed, and the toast appears only when the copy
            // succeeded.
            Clipboard.SetText(MessageVm.BuildGroupInviteUrl(item.InviteCode));
            ShowToast(Loc.Get("StrMarketInviteCopied"), ToastKind.Success);
        }
        catch
        {
        }
    }

    private void MenuCopyGroupCode_Click(object sender, RoutedEventArgs e)
    {
        var item = _contextChatItem ?? ChatList.SelectedItem as ChatListItemVm;
        e.Handled = true;
        if (item == null || !item.CanEdit || string.IsNullOrWhiteSpace(item.InviteCode)) return;
        try
        {
            // The raw code is trimmed and uppercased, matching the form shown in the editor's
            // invite fields.
            Clipboard.SetText(item.InviteCode.Trim().ToUpperInvariant());
            ShowToast(Loc.Get("StrMarketInviteCopied"), ToastKind.Success);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Id, channel and title are captured before the await so that the toast and the active-chat
    /// check use the values from the moment of the click. If the server call throws, the alert
    /// shows its message and the list and pins are left as they were.
    /// </summary>
    private async void MenuLeaveGroup_Click(object sender, RoutedEventArgs e)
    {
        var item = _contextChatItem ?? ChatList.SelectedItem as ChatListItemVm;
        if (item == null || !item.CanLeave || _market == null) return;
        e.Handled = true;

        long groupId = item.GroupId;
        string channel = item.Channel;
        string title = item.Title;

        try
        {
            await _market.LeaveGroupAsync(groupId).ConfigureAwait(true);

            // Pinned chats are saved only when the item was actually pinned.
            if (_pinnedChatKeys.Remove(item.Key))
                SavePinnedChats();

            // The chat counts as active if its channel name matches case-insensitively or its id
            // equals the active group id. Only then does the view switch to the global tab after
            // the item is removed.
            bool wasActiveGroup = string.Equals(_channel, channel, StringComparison.OrdinalIgnoreCase)
                || _activeGroupId == groupId;
            _chatList.Remove(item);
            if (wasActiveGroup)
                OpenGlobalChatTab();
            ShowToast(Loc.Format("StrMarketLeftGroup", title), ToastKind.Success);
        }
        catch (Exception ex)
        {
            ShowChatAlert(ex.Message);
        }
    }

    private void BtnEditGroup_Click(object sender, RoutedEventArgs e)
    {
        // Edits the chat that is currently open rather than the right-clicked one.
        var item = FindChatItemForChannel(_channel);
        if (item == null || !item.CanEdit) return;
        OpenGroupEditor(false, item);
        e.Handled = true;
    }

    /// <summary>
    /// An empty channel or "global" maps to the global item, and "group:&lt;id&gt;" parses the
    /// digits after the six-character prefix, so "group:17" gives group 17. Anything else,
    /// including an unparsable "group:abc", falls back to the current DM peer's item, or null when
    /// there is no peer.
    /// </summary>
    private ChatListItemVm? FindChatItemForChannel(string channel)
    {
        if (string.IsNullOrEmpty(channel) || string.Equals(channel, "global", StringComparison.OrdinalIgnoreCase))
            return FindChatItem("global");
        if (channel.StartsWith("group:", StringComparison.OrdinalIgnoreCase)
            && long.TryParse(channel.AsSpan(6), out var gid))
            return FindGroupItem(gid);
        if (!string.IsNullOrEmpty(_dmPeer))
            return FindChatItem(_dmPeer);
        return null;
    }

    private void OpenGroupEditor(bool create, ChatListItemVm? group)
    {
        // Every pending field is reset first, so picks from a previous editor session can't leak
        // into this one.
        _editingGroup = null;
        _pendingGroupIconRel = null;
        _pendingGroupBgRel = null;
        _pendingGroupIconLocal = null;
        _pendingGroupBgLocal = null;
        _pendingGroupIconListPath = null;
        _pendingGroupBgListPath = null;
        _pendingGroupIconFrames = null;
        _pendingGroupIconDelays = null;
        _pendingGroupBgFrames = null;
        _pendingGroupBgDelays = null;
        _pendingGroupIconBorderColor = "#5BBEFF";
        _pendingGroupPreviewColor = "#8A9BB0";

        TxtGroupEditorTitle.Text = create ? Loc.Get("StrMarketCreateGroup") : Loc.Get("StrMarketEditGroup");
        // In create mode all fields start empty with default colours. In edit mode they are filled
        // from the group.
        TxtGroupName.Text = create ? "" : TruncateGroupTitle(group?.Title ?? "");
        TxtGroupName.Foreground = create ? Brushes.White : (group?.TitleBrush ?? Brushes.White);
        if (BtnGroupTitleColor != null)
            BtnGroupTitleColor.Background = create ? CreateFrozenBrush("#E8EEF7") : (group?.TitleBrush ?? CreateFrozenBrush("#E8EEF7"));
        TxtGroupDesc.Text = create ? "" : (group?.Description ?? "");
        // Each radio button is set by comparing strings, so an access value other than the three
        // known ones leaves all three unchecked.
        string access = create ? "open" : (group?.Access ?? "open");
        RbGroupOpen.IsChecked = access == "open";
        RbGroupInvite.IsChecked = access == "invite";
        RbGroupPassword.IsChecked = access == "password";
        // The password box is always cleared, and an existing password is never shown.
        TxtGroupPassword.Password = "";
        PanelGroupPassword.Visibility = access == "password" ? Visibility.Visible : Visibility.Collapsed;
        RefreshGroupInviteShareFields(create ? null : group?.InviteCode);
        // The invite panel is shown only when editing a real group that is not the global chat.
        PanelGroupInvite.Visibility = !create && group != null && group.IsGroup && !group.IsGlobal
            ? Visibility.Visible : Visibility.Collapsed;
        ImgGroupIconPreview.Source = create ? null : group?.AvatarImage;
        ImgGroupBgPreview.Source = create ? null : group?.BackgroundImage;
        UpdateGroupMediaPlaceholders();
        ApplyGroupIconBorderColor(create ? "#5BBEFF" : (group?.IconBorderColorHex ?? "#5BBEFF"));
        ApplyGroupPreviewColor(create ? "#8A9BB0" : (group?.PreviewColorHex ?? "#8A9BB0"));

        // _editingGroup stays null for create mode and for items that are neither a group nor
        // global. The pending relative paths are seeded from the current media, so saving without
        // new picks keeps the existing media.
        if (!create && group != null && group.IsGroup && !group.IsGlobal)
        {
            _editingGroup = new MarketGroupInfo
            {
                Id = group.GroupId,
                Channel = group.Channel,
                Title = group.Title,
                TitleColor = group.TitleColorHex,
                Description = group.Description,
                Access = group.Access,
                InviteCode = group.InviteCode,
                HasPassword = group.HasPassword,
                IconRel = group.IconRel,
                IconBorderColor = group.IconBorderColorHex,
                PreviewColor = group.PreviewColorHex,
                BgRel = group.BgRel,
                CreatorLogin = group.CreatorLogin,
                CanEdit = true
            };
            _pendingGroupIconRel = group.IconRel;
            _pendingGroupBgRel = group.BgRel;
        }
        else if (!create && group != null && group.IsGlobal)
        {
            // For the global chat, the channel, access and creator are fixed values and not taken
            // from the item.
            _editingGroup = new MarketGroupInfo
            {
                Id = group.GroupId,
                Channel = "global",
                ChannelKey = "global",
                Title = group.Title,
                TitleColor = group.TitleColorHex,
                Description = group.Description,
                Access = "open",
                IsGlobal = true,
                CreatorLogin = "chatadmin",
                CanEdit = true,
                IconRel = group.IconRel,
                IconBorderColor = group.IconBorderColorHex,
                PreviewColor = group.PreviewColorHex,
                BgRel = group.BgRel
            };
            _pendingGroupIconRel = group.IconRel;
            _pendingGroupBgRel = group.BgRel;
        }

        ShowMarketOverlay(GroupEditorOverlay);
        // Focus and select-all are deferred to Input priority so that they run after the overlay
        // has been shown.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            TxtGroupName.Focus();
            TxtGroupName.SelectAll();
        }), DispatcherPriority.Input);
    }

    private void GroupAccess_Changed(object sender, RoutedEventArgs e)
    {
        // Returns while any of these elements is still null. The invite panel is shown when
        // editing a non-global group, hidden in create mode, and left unchanged when editing the
        // global chat.
        if (RbGroupPassword == null || PanelGroupPassword == null || PanelGroupInvite == null) return;
        bool pwd = RbGroupPassword.IsChecked == true;
        PanelGroupPassword.Visibility = pwd ? Visibility.Visible : Visibility.Collapsed;
        if (_editingGroup != null && !_editingGroup.IsGlobal)
            PanelGroupInvite.Visibility = Visibility.Visible;
        else if (_editingGroup == null)
            PanelGroupInvite.Visibility = Visibility.Collapsed;
    }

    private void RefreshGroupInviteShareFields(string? inviteCode)
    {
        // A null code becomes empty, and the link box is left blank when there is no code.
        string code = (inviteCode ?? "").Trim().ToUpperInvariant();
        if (TxtGroupInviteCode != null)
            TxtGroupInviteCode.Text = code;
        if (TxtGroupInviteLink != null)
            TxtGroupInviteLink.Text = string.IsNullOrEmpty(code)
                ? ""
                : MessageVm.BuildGroupInviteUrl(code);
    }

    private void BtnCopyGroupInviteCode_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        string code = (TxtGroupInviteCode?.Text ?? "").Trim();
        if (string.IsNullOrEmpty(code)) return;
        try
        {
            Clipboard.SetText(code);
            ShowToast(Loc.Get("StrMarketInviteCopied"), ToastKind.Success);
        }
        catch
        {
        }
    }

    private void BtnCopyGroupInviteLink_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        string link = (TxtGroupInviteLink?.Text ?? "").Trim();
        // If the link box is empty, the link is rebuilt from the code box. When both are empty,
        // nothing is copied.
        if (string.IsNullOrEmpty(link))
        {
            string code = (TxtGroupInviteCode?.Text ?? "").Trim();
            if (string.IsNullOrEmpty(code)) return;
            link = MessageVm.BuildGroupInviteUrl(code);
        }
        try
        {
            Clipboard.SetText(link);
            ShowToast(Loc.Get("StrMarketInviteCopied"), ToastKind.Success);
        }
        catch
        {
        }
    }

    private void BtnGroupTitleColor_Click(object sender, RoutedEventArgs e)
    {
        // Falls back to the default title colour when the name's foreground isn't a solid brush.
        string hex = "#E8EEF7";
        if (TxtGroupName.Foreground is SolidColorBrush sb)
            hex = ColorToHex(sb.Color);
        OpenGroupColorPicker(GroupColorPickTarget.Title, hex, BtnGroupTitleColor);
        e.Handled = true;
    }

    private void BtnGroupIconBorderColor_Click(object sender, RoutedEventArgs e)
    {
        OpenGroupColorPicker(GroupColorPickTarget.IconBorder, _pendingGroupIconBorderColor, BtnGroupIconBorderColor);
        e.Handled = true;
    }

    private void BtnGroupPreviewColor_Click(object sender, RoutedEventArgs e)
    {
        OpenGroupColorPicker(GroupColorPickTarget.Preview, _pendingGroupPreviewColor, BtnGroupPreviewColor);
        e.Handled = true;
    }

    private void OpenGroupColorPicker(GroupColorPickTarget target, string hex, FrameworkElement? placement)
    {
        // The target is stored so that the OK handler knows which colour to apply. A hex string
        // that can't be parsed starts the picker at white.
        _groupColorPickTarget = target;
        if (TxtGroupColorPickerTitle != null)
            TxtGroupColorPickerTitle.Text = target switch
            {
                GroupColorPickTarget.IconBorder => Loc.Get("StrMarketGroupIconBorder"),
                GroupColorPickTarget.Preview => Loc.Get("StrMarketGroupPreviewColor"),
                _ => Loc.Get("StrMarketGroupTitleColor"),
            };

        var c = ParseColorOr(hex, Colors.White);
        RgbToHsv(c.R, c.G, c.B, out _groupColorHue, out _groupColorSat, out _groupColorVal);
        SyncGroupColorPickerUi();

        if (GroupColorPickerPopup != null)
        {
            GroupColorPickerPopup.PlacementTarget = placement ?? BtnGroupTitleColor;
            GroupColorPickerPopup.IsOpen = true;
            // The picker UI is synced once now and again at Loaded priority after the popup opens,
            // after pending layout work has run.
            Dispatcher.BeginInvoke(new Action(SyncGroupColorPickerUi), DispatcherPriority.Loaded);
        }
    }

    private void BtnGroupColorPickerOk_Click(object sender, RoutedEventArgs e)
    {
        // Converts the stored hue, saturation and value back into hex, applies it to the stored
        // target, and then closes the popup.
        string hex = ColorToHex(HsvToColor(_groupColorHue, _groupColorSat, _groupColorVal));
        ApplyPickedGroupColor(hex);
        if (GroupColorPickerPopup != null)
            GroupColorPickerPopup.IsOpen = false;
        e.Handled = true;
    }

    private void GroupColorSv_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Capturing the mouse keeps move events coming while dragging outside the box, and the
        // press point is sampled immediately.
        _groupColorSvDragging = true;
        GroupColorSvBox.CaptureMouse();
        SampleGroupColorSv(e.GetPosition(GroupColorSvBox));
        e.Handled = true;
    }

    private void GroupColorSv_MouseMove(object sender, MouseEventArgs e)
    {
        // Moves are ignored unless a drag started inside the saturation and value box.
        if (!_groupColorSvDragging) return;
        SampleGroupColorSv(e.GetPosition(GroupColorSvBox));
    }
}
