/*
 * Runs the group chat screens: an HSV colour picker, media picking, saving a group, joining one, a
 * debounced open-group search and a full-screen image viewer. Mouse drags on the saturation/value
 * box and the hue bar update the shared _groupColorHue, _groupColorSat and _groupColorVal fields.
 * Each change is turned into a hex string and sent to whichever target _groupColorPickTarget
 * selects. Those targets fill the _pendingGroup* fields and the name foreground, which the save
 * handler later reads to create or patch the group. After a save or a join, the group list is
 * reloaded and the saved media is copied onto the reloaded chat item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GarviRia.Operator.Services;

namespace GarviRia.Operator.UI;

/// <summary>
/// Группы чатов маркета: создание, редактор, пароль/инвайт.
/// </summary>
public partial class MarketView
{
    /// <summary>
    /// Ends a drag of the saturation/value box. The flag check ignores button releases that did not
    /// start a drag, so mouse capture is released only when this picker holds it.
    /// </summary>
    private void GroupColorSv_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_groupColorSvDragging) return;
        _groupColorSvDragging = false;
        GroupColorSvBox.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// Capturing the mouse keeps move events coming when the pointer leaves the bar. Sampling right
    /// away means a single click, with no drag, still picks a hue.
    /// </summary>
    private void GroupColorHue_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _groupColorHueDragging = true;
        GroupColorHueBar.CaptureMouse();
        SampleGroupColorHue(e.GetPosition(GroupColorHueBar));
        e.Handled = true;
    }

    private void GroupColorHue_MouseMove(object sender, MouseEventArgs e)
    {
        // Samples only while a drag is active, so plain hovering never changes the hue.
        if (!_groupColorHueDragging) return;
        SampleGroupColorHue(e.GetPosition(GroupColorHueBar));
    }

    private void GroupColorHue_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_groupColorHueDragging) return;
        _groupColorHueDragging = false;
        GroupColorHueBar.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// Maps x from left to right onto saturation, and y onto value, with the top of the box as full
    /// value. Math.Max(1, …) avoids dividing by zero before layout. Clamping handles captured
    /// points outside the box. Example: a 200×100 box clicked at (50, 25) gives saturation 0.25 and
    /// value 0.75.
    /// </summary>
    private void SampleGroupColorSv(Point p)
    {
        var w = Math.Max(1, GroupColorSvBox.ActualWidth);
        var h = Math.Max(1, GroupColorSvBox.ActualHeight);
        _groupColorSat = Math.Clamp(p.X / w, 0, 1);
        _groupColorVal = Math.Clamp(1 - p.Y / h, 0, 1);
        SyncGroupColorPickerUi();
        ApplyLiveGroupColorPick();
    }

    /// <summary>
    /// Scales the horizontal position to degrees. Example: a 300-wide bar clicked at x=150 gives a
    /// hue of 180.
    /// </summary>
    private void SampleGroupColorHue(Point p)
    {
        var w = Math.Max(1, GroupColorHueBar.ActualWidth);
        _groupColorHue = Math.Clamp(p.X / w, 0, 1) * 360.0;
        SyncGroupColorPickerUi();
        ApplyLiveGroupColorPick();
    }

    /// <summary>
    /// Called on every sample, so the chosen target changes live while dragging, not only when the
    /// picker closes.
    /// </summary>
    private void ApplyLiveGroupColorPick()
    {
        var c = HsvToColor(_groupColorHue, _groupColorSat, _groupColorVal);
        var hex = ColorToHex(c);
        ApplyPickedGroupColor(hex);
    }

    private void ApplyPickedGroupColor(string hex)
    {
        // Any target other than IconBorder or Preview falls through to the group name colour.
        switch (_groupColorPickTarget)
        {
            case GroupColorPickTarget.IconBorder:
                ApplyGroupIconBorderColor(hex);
                break;
            case GroupColorPickTarget.Preview:
                ApplyGroupPreviewColor(hex);
                break;
            default:
                ApplyGroupNameColor(hex);
                break;
        }
    }

    private void SyncGroupColorPickerUi()
    {
        // The hue stop uses full saturation and value, so the box gradient always shows the pure
        // hue under the current sat/val mix.
        var hueColor = HsvToColor(_groupColorHue, 1, 1);
        if (GroupColorSvHueStop != null)
            GroupColorSvHueStop.Color = hueColor;

        var c = HsvToColor(_groupColorHue, _groupColorSat, _groupColorVal);
        var hex = ColorToHex(c);
        if (BdGroupColorPreview != null)
            BdGroupColorPreview.Background = CreateFrozenBrush(hex);
        if (TxtGroupColorHex != null)
            TxtGroupColorHex.Text = hex;

        if (GroupColorSvCursor != null && GroupColorSvBox != null)
        {
            // Falls back to 208×140 when the box has not been laid out yet. The 6-pixel offset
            // shifts the cursor's margin up and left. Example: saturation 0.5 and value 0.25 in
            // 208×140 give a margin of (98, 99).
            var sw = GroupColorSvBox.ActualWidth > 0 ? GroupColorSvBox.ActualWidth : 208;
            var sh = GroupColorSvBox.ActualHeight > 0 ? GroupColorSvBox.ActualHeight : 140;
            var x = _groupColorSat * sw - 6;
            var y = (1 - _groupColorVal) * sh - 6;
            GroupColorSvCursor.Margin = new Thickness(x, y, 0, 0);
        }
    }

    private void ApplyGroupNameColor(string hex)
    {
        // An unparsable hex throws from CreateFrozenBrush and is swallowed, leaving the colours as
        // they were. The save handler reads this foreground back as title_color.
        try
        {
            var brush = CreateFrozenBrush(hex);
            TxtGroupName.Foreground = brush;
            if (BtnGroupTitleColor != null)
                BtnGroupTitleColor.Background = brush;
        }
        catch
        {
        }
    }

    private void ApplyGroupIconBorderColor(string hex)
    {
        try
        {
            // The brush is built before the pending field is set, so a bad hex leaves
            // _pendingGroupIconBorderColor unchanged. The hex is also kept in the preview's Tag.
            var brush = CreateFrozenBrush(hex);
            _pendingGroupIconBorderColor = hex;
            if (BdGroupIconPreviewRing != null)
                BdGroupIconPreviewRing.BorderBrush = brush;
            if (BdGroupIconPreview != null)
                BdGroupIconPreview.Tag = hex;
            if (BtnGroupIconBorderColor != null)
                BtnGroupIconBorderColor.Background = brush;
        }
        catch
        {
        }
    }

    private void ApplyGroupPreviewColor(string hex)
    {
        try
        {
            // Only the pending value and the button swatch change; the save handler sends
            // _pendingGroupPreviewColor as preview_color.
            var brush = CreateFrozenBrush(hex);
            _pendingGroupPreviewColor = hex;
            if (BtnGroupPreviewColor != null)
                BtnGroupPreviewColor.Background = brush;
        }
        catch
        {
        }
    }

    private void UpdateGroupMediaPlaceholders()
    {
        // Each placeholder is visible only while its preview image has no source. A null preview
        // element also counts as empty.
        if (TxtGroupIconPlaceholder != null)
            TxtGroupIconPlaceholder.Visibility = ImgGroupIconPreview?.Source == null
                ? Visibility.Visible
                : Visibility.Collapsed;
        if (TxtGroupBgPlaceholder != null)
            TxtGroupBgPlaceholder.Visibility = ImgGroupBgPreview?.Source == null
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    private async void GroupIconPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Handled is set before the await because routing of this event finishes while the dialog
        // and crop are still pending.
        e.Handled = true;
        await PickGroupIconAsync().ConfigureAwait(true);
    }

    private async void GroupBgPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        await PickGroupBgAsync().ConfigureAwait(true);
    }

    private async Task PickGroupIconAsync()
    {
        // Returns silently when the dialog is cancelled. The placeholders are refreshed after the
        // crop step completes.
        var path = PickGroupMediaFile(allowVideo: true);
        if (path == null) return;
        await OpenGroupCropAsync(path, groupIcon: true).ConfigureAwait(true);
        UpdateGroupMediaPlaceholders();
    }

    private async Task PickGroupBgAsync()
    {
        var path = PickGroupMediaFile(allowVideo: true);
        if (path == null) return;
        await OpenGroupCropAsync(path, groupIcon: false).ConfigureAwait(true);
        UpdateGroupMediaPlaceholders();
    }

    private static string TruncateGroupTitle(string title)
    {
        // Null becomes empty, and longer titles are cut to the first MaxGroupTitleLength
        // characters. A title one character over the limit loses its last character.
        title = title ?? "";
        return title.Length <= MaxGroupTitleLength ? title : title[..MaxGroupTitleLength];
    }

    private static SolidColorBrush CreateFrozenBrush(string hex)
    {
        // ConvertFromString throws on bad input, and the callers catch it. Freezing makes the
        // brush immutable, so it can be shared between controls.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    private static Color ParseColorOr(string hex, Color fallback)
    {
        try
        {
            // Any parse failure, including a bad or null string, returns the fallback instead of
            // throwing.
            return (Color)ColorConverter.ConvertFromString(hex);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Alpha is dropped. Example: R=255, G=128, B=0 gives "#FF8000".
    /// </summary>
    private static string ColorToHex(Color c) =>
        $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    private static void RgbToHsv(byte r, byte g, byte b, out double h, out double s, out double v)
    {
        // Produces h in degrees in [0, 360), with s and v in 0..1. The 1e-9 tolerances treat greys
        // as hue 0 and black as saturation 0. Example: (255, 128, 0) has red as its maximum and
        // gives h ≈ 60 × 0.502 ≈ 30.1.
        double rf = r / 255.0, gf = g / 255.0, bf = b / 255.0;
        double mx = Math.Max(rf, Math.Max(gf, bf));
        double mn = Math.Min(rf, Math.Min(gf, bf));
        v = mx;
        double d = mx - mn;
        s = mx <= 1e-9 ? 0 : d / mx;
        if (d <= 1e-9)
            h = 0;
        else if (Math.Abs(mx - rf) < 1e-9)
            h = 60.0 * ((gf - bf) / d % 6);
        else if (Math.Abs(mx - gf) < 1e-9)
            h = 60.0 * ((bf - rf) / d + 2);
        else
            h = 60.0 * ((rf - gf) / d + 4);
        // C# % keeps the sign of a negative operand. Example: (255, 0, 128) gives about -30.1
        // here, which becomes 329.9.
        if (h < 0) h += 360;
    }

    private static Color HsvToColor(double h, double s, double v)
    {
        // Wraps any hue, including negatives such as -30, into [0, 360). Saturation and value are
        // clamped, so callers may pass out-of-range values.
        h = (h % 360 + 360) % 360;
        s = Math.Clamp(s, 0, 1);
        v = Math.Clamp(v, 0, 1);
        double c = v * s;
        // x is the second-largest channel before adding m. Example: h=180, s=1, v=1 gives c=1 and
        // x=1. Since 180 is not below 180, the h<240 branch applies and the result is cyan (0,
        // 255, 255).
        double x = c * (1 - Math.Abs(h / 60.0 % 2 - 1));
        double m = v - c;
        double rf, gf, bf;
        if (h < 60) { rf = c; gf = x; bf = 0; }
        else if (h < 120) { rf = x; gf = c; bf = 0; }
        else if (h < 180) { rf = 0; gf = c; bf = x; }
        else if (h < 240) { rf = 0; gf = x; bf = c; }
        else if (h < 300) { rf = x; gf = 0; bf = c; }
        else { rf = c; gf = 0; bf = x; }
        // Example: h=0, s=0.5, v=0.5 gives c=0.25 and m=0.25, which rounds to (128, 64, 64).
        return Color.FromRgb(
            (byte)Math.Round((rf + m) * 255),
            (byte)Math.Round((gf + m) * 255),
            (byte)Math.Round((bf + m) * 255));
    }

    private static string? PickGroupMediaFile(bool allowVideo)
    {
        // Filter entries come in label|pattern pairs. allowVideo only adds the Media and Video
        // entries, and both callers pass true.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = allowVideo
                ? "Media|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.avif;*.apng;*.mp4;*.webm|" +
                  "Images|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.avif;*.apng|" +
                  "Video|*.mp4;*.webm|" +
                  "All|*.*"
                : "Images|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.avif;*.apng|" +
                  "All|*.*"
        };
        // ShowDialog returns bool?, so "!= true" treats both a cancel and a null result as no
        // choice.
        return dlg.ShowDialog() != true ? null : dlg.FileName;
    }

    private async void BtnGroupEditorSave_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (_market == null) return;
        // The title is trimmed before truncation, so only visible characters count toward the
        // limit. A blank result blocks the save.
        var title = TruncateGroupTitle((TxtGroupName.Text ?? "").Trim());
        if (string.IsNullOrEmpty(title))
        {
            ShowChatAlert(Loc.Get("StrMarketGroupTitleRequired"));
            return;
        }

        // This default is kept when the name foreground is not a solid brush.
        var color = "#E8EEF7";
        if (TxtGroupName.Foreground is SolidColorBrush sb)
            color = ColorToHex(sb.Color);

        // Password takes precedence over invite, and open is used when neither radio button is
        // checked.
        var access = RbGroupPassword.IsChecked == true ? "password"
            : RbGroupInvite.IsChecked == true ? "invite" : "open";
        string? password = access == "password" ? TxtGroupPassword.Password : null;
        // A blank password is only an error for a new group, or for a group that has no password
        // yet. An existing password group keeps its password because a blank one is not sent in
        // the patch.
        if (access == "password" && string.IsNullOrWhiteSpace(password))
        {
            if (_editingGroup == null || !_editingGroup.HasPassword)
            {
                ShowChatAlert(Loc.Get("StrMarketGroupPasswordRequired"));
                return;
            }
        }

        try
        {
            MarketGroupInfo saved;
            // Local media is uploaded first so its relative paths exist before the create or patch
            // call. For a new group, or an id that is not positive, the group id argument is null.
            // A failed upload aborts the whole save.
            if (!string.IsNullOrEmpty(_pendingGroupIconLocal))
                _pendingGroupIconRel = await _market.UploadGroupMediaAsync(
                    "icon", _pendingGroupIconLocal, _editingGroup?.Id > 0 ? _editingGroup.Id : null).ConfigureAwait(true);
            if (!string.IsNullOrEmpty(_pendingGroupBgLocal))
                _pendingGroupBgRel = await _market.UploadGroupMediaAsync(
                    "bg", _pendingGroupBgLocal, _editingGroup?.Id > 0 ? _editingGroup.Id : null).ConfigureAwait(true);

            if (_editingGroup == null)
            {
                saved = await _market.CreateGroupAsync(
                    title, color, TxtGroupDesc.Text ?? "", access,
                    password, _pendingGroupIconRel, _pendingGroupBgRel,
                    _pendingGroupIconBorderColor, _pendingGroupPreviewColor).ConfigureAwait(true);
            }
            else
            {
                // Text fields, access and both colours are always sent. The password is sent only
                // when it is non-blank, and the media paths only when they are non-null, so media
                // left unchanged keeps its server values.
                var patch = new Dictionary<string, object?>
                {
                    ["title"] = title,
                    ["title_color"] = color,
                    ["description"] = TxtGroupDesc.Text ?? "",
                    ["access"] = access,
                    ["icon_border_color"] = _pendingGroupIconBorderColor,
                    ["preview_color"] = _pendingGroupPreviewColor,
                };
                if (!string.IsNullOrWhiteSpace(password))
                    patch["password"] = password;
                if (_pendingGroupIconRel != null)
                    patch["icon_rel"] = _pendingGroupIconRel;
                if (_pendingGroupBgRel != null)
                    patch["bg_rel"] = _pendingGroupBgRel;
                saved = await _market.PatchGroupAsync(_editingGroup.Id, patch).ConfigureAwait(true);
            }

            // The editor closes only after the server call succeeds; on failure it stays open with
            // the alert.
            HideMarketOverlay(GroupEditorOverlay);
            var localBg = _pendingGroupBgLocal;
            var listBg = _pendingGroupBgListPath;
            var listIcon = _pendingGroupIconListPath;
            await LoadGroupsAsync(false).ConfigureAwait(true);
            // The list is reloaded first, so the item found here is the fresh one. A global group
            // maps to the "global" chat item.
            var item = saved.IsGlobal ? FindChatItem("global") : FindGroupItem(saved.Id);
            if (item != null)
            {
                // Server media paths overwrite the item only when they are non-empty. Both colours
                // are always overwritten, even with null.
                if (!string.IsNullOrEmpty(saved.BgRel))
                    item.BgRel = saved.BgRel;
                if (!string.IsNullOrEmpty(saved.IconRel))
                    item.IconRel = saved.IconRel;
                item.IconBorderColorHex = saved.IconBorderColor;
                item.PreviewColorHex = saved.PreviewColor;
                var bgSrc = PreferGifPath(listBg, localBg);
                if (!string.IsNullOrEmpty(bgSrc))
                {
                    // The animation is cached under a name keyed by group id. Both the old and the
                    // new path are evicted from the GIF cache, and frames are seeded only when the
                    // crop produced more than one frame along with delays.
                    var anim = CacheGroupAnimFile(bgSrc, saved.BgRel, $"bg_{saved.Id}");
                    ChatListAnimImage.InvalidateGifCache(item.BgLocalPath);
                    ChatListAnimImage.InvalidateGifCache(anim);
                    if (_pendingGroupBgFrames is { Count: > 1 } && _pendingGroupBgDelays != null)
                        ChatListAnimImage.SeedGifCache(anim, _pendingGroupBgFrames, _pendingGroupBgDelays);
                    // Setting null first makes the assignment a change even when anim equals the
                    // previous path.
                    item.BgLocalPath = null;
                    item.BgLocalPath = anim;
                    item.ClearBgAnimKeepPath();
                    RememberGroupMediaLocal(saved.BgRel, anim, item.BackgroundImage);
                }
                else if (string.IsNullOrEmpty(saved.BgRel) ||
                         !System.IO.Path.GetExtension(saved.BgRel ?? "")
                             .Equals(".gif", StringComparison.OrdinalIgnoreCase))
                {
                    ChatListAnimImage.InvalidateGifCache(item.BgLocalPath);
                    item.ClearBgAnim();
                }
                // Unlike the background, the icon keeps an animation only for a .gif list file
                // that exists on disk. In every other case the animation is cleared.
                if (!string.IsNullOrEmpty(listIcon) && System.IO.File.Exists(listIcon) &&
                    System.IO.Path.GetExtension(listIcon).Equals(".gif", StringComparison.OrdinalIgnoreCase))
                {
                    var anim = CacheGroupAnimFile(listIcon, saved.IconRel, $"icon_{saved.Id}");
                    ChatListAnimImage.InvalidateGifCache(item.IconLocalPath);
                    ChatListAnimImage.InvalidateGifCache(anim);
                    if (_pendingGroupIconFrames is { Count: > 1 } && _pendingGroupIconDelays != null)
                        ChatListAnimImage.SeedGifCache(anim, _pendingGroupIconFrames, _pendingGroupIconDelays);
                    item.IconLocalPath = null;
                    item.IconLocalPath = anim;
                    item.ClearIconAnimKeepPath();
                    RememberGroupMediaLocal(saved.IconRel, anim, item.AvatarImage);
                }
                else
                {
                    ChatListAnimImage.InvalidateGifCache(item.IconLocalPath);
                    item.ClearIconAnim();
                }
                // Finally, the editor's preview images replace the list visuals whenever they are
                // present.
                if (ImgGroupIconPreview.Source != null)
                    item.AvatarImage = ImgGroupIconPreview.Source;
                if (ImgGroupBgPreview.Source != null)
                    item.BackgroundImage = ImgGroupBgPreview.Source;
            }
            // A saved non-global group becomes the active group, and the view switches to its
            // channel.
            if (!saved.IsGlobal)
            {
                _activeGroupId = saved.Id;
                SwitchToChannel(saved.Channel);
            }
            else
                SwitchToChannel("global");
        }
        catch (Exception ex)
        {
            // The alert covers failures in the uploads, the save, the reload or the media copying.
            // If the reload fails, the editor is already closed.
            ShowChatAlert(ex.Message);
        }
    }

    private void BtnGroupEditorCancel_Click(object sender, RoutedEventArgs e)
    {
        HideMarketOverlay(GroupEditorOverlay);
        e.Handled = true;
    }

    private void GroupEditorOverlay_Backdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        HideMarketOverlay(GroupEditorOverlay);
        e.Handled = true;
    }

    private void GroupEditorCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Marking the click handled keeps a click inside the card from reaching handlers further
        // up the route.
        e.Handled = true;
    }

    private void ShowJoinGroupOverlay(MarketGroupInfo? openHit = null, string? inviteCode = null)
    {
        TxtJoinInvite.Text = inviteCode ?? "";
        TxtJoinPassword.Password = "";
        TxtJoinHint.Text = openHit == null
            ? Loc.Get("StrMarketJoinGroupHint")
            : Loc.Format("StrMarketJoinOpenHint", openHit.Title);
        // With no search hit, both the invite and password panels show. A password hit shows only
        // the password panel, and an open hit shows neither. The password box is cleared on every
        // opening.
        var needInvite = openHit == null;
        var needPassword = openHit == null ||
                           string.Equals(openHit.Access, "password", StringComparison.OrdinalIgnoreCase);
        PanelJoinInvite.Visibility = needInvite ? Visibility.Visible : Visibility.Collapsed;
        PanelJoinPassword.Visibility = needPassword ? Visibility.Visible : Visibility.Collapsed;
        // The hit is passed to the OK handler through Tag.
        JoinGroupOverlay.Tag = openHit;
        ShowMarketOverlay(JoinGroupOverlay);
    }

    private async void BtnJoinGroupOk_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (_market == null) return;
        try
        {
            var hit = JoinGroupOverlay.Tag as MarketGroupInfo;
            MarketGroupInfo joined;
            // A password group found by search is joined by its code with the typed password.
            if (hit != null && !string.Equals(hit.Access, "password", StringComparison.OrdinalIgnoreCase))
                joined = await _market.JoinGroupAsync(hit.Id).ConfigureAwait(true);
            else
            {
                // A search hit's own invite code is preferred. When it has none, the typed code is
                // used.
                var inv = hit?.InviteCode ?? (TxtJoinInvite.Text ?? "").Trim();
                var pw = TxtJoinPassword.Password ?? "";
                // Either the code or the password may be empty, but not both. An empty password is
                // sent as null.
                if (string.IsNullOrEmpty(inv) && string.IsNullOrEmpty(pw))
                {
                    ShowChatAlert(Loc.Get("StrMarketJoinNeedCode"));
                    return;
                }
                joined = await _market.JoinGroupByCodeAsync(inv, string.IsNullOrEmpty(pw) ? null : pw).ConfigureAwait(true);
            }
            HideMarketOverlay(JoinGroupOverlay);
            var joinedId = joined.Id;
            // Media already loaded for this group is taken before the reload, then copied onto the
            // reloaded item. Without it, the item tries to adopt shared media instead.
            var inviteMedia = FindLoadedGroupMediaSource(joinedId);
            await LoadGroupsAsync(false).ConfigureAwait(true);
            var joinedItem = FindGroupItem(joinedId);
            if (joinedItem != null)
            {
                if (inviteMedia != null)
                    CopyGroupMediaVisuals(inviteMedia, joinedItem);
                else
                    TryAdoptSharedGroupMedia(joinedItem);
            }
            SwitchToChannel(joined.Channel);
            ShowToast(Loc.Format("StrMarketJoinedGroup", joined.Title), ToastKind.Success);
        }
        catch (Exception ex)
        {
            ShowChatAlert(ex.Message);
        }
    }

    private void BtnJoinGroupCancel_Click(object sender, RoutedEventArgs e)
    {
        HideMarketOverlay(JoinGroupOverlay);
        e.Handled = true;
    }

    private void JoinGroupOverlay_Backdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        HideMarketOverlay(JoinGroupOverlay);
        e.Handled = true;
    }

    private void JoinGroupCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    private void ScheduleGroupSearch()
    {
        // Every call restarts the 350 ms timer, so the search runs once, 350 ms after the last
        // call. Removing the handler before adding it keeps exactly one subscription across
        // repeated calls.
        _groupSearchTimer ??= new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(350)
        };
        _groupSearchTimer.Stop();
        _groupSearchTimer.Tick -= GroupSearchTimer_Tick;
        _groupSearchTimer.Tick += GroupSearchTimer_Tick;
        _groupSearchTimer.Start();
    }

    private async void GroupSearchTimer_Tick(object? sender, EventArgs e)
    {
        // The timer is stopped so each schedule fires once.
        _groupSearchTimer?.Stop();
        var q = (TxtChatsSearch?.Text ?? "").Trim();
        // Queries shorter than two characters, or a missing market, clear and hide the results
        // without a request.
        if (q.Length < 2 || _market == null)
        {
            _groupSearchHits.Clear();
            GroupSearchList.Visibility = Visibility.Collapsed;
            return;
        }
        try
        {
            var hits = await _market.SearchOpenGroupsAsync(q).ConfigureAwait(true);
            _groupSearchHits.Clear();
            foreach (var g in hits)
                _groupSearchHits.Add(g);
            GroupSearchList.Visibility = _groupSearchHits.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception)
        {
            // The previous query's hits must not stand for this one's.
            _groupSearchHits.Clear();
            GroupSearchList.Visibility = Visibility.Collapsed;
        }
    }

    private void GroupSearchList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click opens the join dialog for the selected hit; an empty selection does
        // nothing.
        if (GroupSearchList.SelectedItem is MarketGroupInfo hit)
            ShowJoinGroupOverlay(hit);
    }

    private void BtnJoinSearchHit_Click(object sender, RoutedEventArgs e)
    {
        // The hit comes from the button's Tag. Handled is set even when the Tag is not a group.
        if (sender is FrameworkElement fe && fe.Tag is MarketGroupInfo hit)
            ShowJoinGroupOverlay(hit);
        e.Handled = true;
    }

    // ─── Полноэкранный просмотр картинок ─────────────────────────────────

    private async void MediaPreview_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Elements without a MessageVm in Tag are ignored and their event is left unhandled.
        if (sender is not FrameworkElement fe || fe.Tag is not MessageVm vm)
            return;
        e.Handled = true;
        await OpenImageViewerAsync(vm).ConfigureAwait(true);
    }

    private async Task OpenImageViewerAsync(MessageVm vm)
    {
        if (!vm.IsImageFile)
            return;

        string? path = vm.LocalMediaPath;
        try
        {
            // The attachment is downloaded only when no local file exists and the message has a
            // FileRel. A download error shows a box and opens nothing.
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            {
                if (_market != null && !string.IsNullOrEmpty(vm.FileRel))
                    path = await _market.EnsureLocalAttachmentAsync(vm.FileRel, vm.FileName)
                        .ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            DarkMessageBox.Show(Window.GetWindow(this), ex.Message, Loc.Get("StrErrorTitle"));
            return;
        }

        // When no file is available, the viewer falls back to the preview thumbnail, or to nothing
        // at all.
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
        {
            if (vm.MediaPreview == null)
                return;
            ShowImageViewer(vm.MediaPreview, null);
            return;
        }

        // A GIF is recognised by either the path or the original file name, and it goes to the
        // animated viewer.
        if (ChatImagePreview.IsGifName(path) || ChatImagePreview.IsGifName(vm.FileName))
        {
            ShowImageViewer(null, path);
            return;
        }

        // If the static load fails, the preview thumbnail is used instead.
        var staticImg = AvatarHelper.LoadLocalImage(path, 0);
        ShowImageViewer(staticImg ?? vm.MediaPreview, null);
    }

    private void ShowImageViewer(ImageSource? staticSource, string? gifPath)
    {
        // Both presenters are reset before either is shown. NaN restores automatic width and
        // height, so an earlier image's size does not stick.
        ResetImageViewerTransform();
        GifImageViewer.Stop();
        GifImageViewer.ExitLightboxMode();
        GifImageViewer.Visibility = Visibility.Collapsed;
        ImgImageViewer.Source = null;
        ImgImageViewer.Visibility = Visibility.Collapsed;
        ImgImageViewer.Width = double.NaN;
        ImgImageViewer.Height = double.NaN;

        double natW;
        double natH;
        if (!string.IsNullOrEmpty(gifPath))
        {
            // The size is read from the file first, then from the decoded first frame. An
            // unreadable GIF returns before the overlay is shown.
            if (!TryGetImagePixelSize(gifPath, out natW, out natH))
            {
                if (ChatImagePreview.LoadFirstFrame(gifPath) is not BitmapSource b)
                    return;
                natW = b.PixelWidth;
                natH = b.PixelHeight;
            }

            ApplyNativeStageSize(natW, natH);
            GifImageViewer.EnterLightboxMode(natW, natH);
            GifImageViewer.Visibility = Visibility.Visible;
            GifImageViewer.PlayGifFile(gifPath);
        }
        else if (staticSource != null)
        {
            // Bitmaps use their pixel size. Other sources use their Width and Height. A size below
            // 1 in either direction aborts.
            if (staticSource is BitmapSource bs)
            {
                natW = bs.PixelWidth;
                natH = bs.PixelHeight;
            }
            else
            {
                natW = staticSource.Width;
                natH = staticSource.Height;
            }

            if (natW < 1 || natH < 1)
                return;

            ApplyNativeStageSize(natW, natH);
            ImgImageViewer.Source = staticSource;
            ImgImageViewer.Width = natW;
            ImgImageViewer.Height = natH;
            ImgImageViewer.Visibility = Visibility.Visible;
        }
        else
            return;

        ImageViewerOverlay.Visibility = Visibility.Visible;
        SyncChatHwndAirspace();
        // The fit is deferred to Loaded priority because the overlay's ActualWidth and
        // ActualHeight are only valid after it has been laid out as visible.
        Dispatcher.BeginInvoke(() =>
        {
            ApplyInitialFitScale();
            ImageViewerOverlay.Focus();
            Keyboard.Focus(ImageViewerOverlay);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void ApplyNativeStageSize(double natW, double natH)
    {
        ImageViewerStage.Width = natW;
        ImageViewerStage.Height = natH;
    }

    private void ApplyInitialFitScale()
    {
        // Example: with 960×760 of room after the margins, a 1920×1080 stage gives min(0.5, 0.704)
        // = 0.5. The cap at 1.0 keeps small images from being enlarged.
        var vw = Math.Max(1, ImageViewerOverlay.ActualWidth - 2 * ImageViewerMargin);
        var vh = Math.Max(1, ImageViewerOverlay.ActualHeight - 2 * ImageViewerMargin);
        var natW = Math.Max(1, ImageViewerStage.Width);
        var natH = Math.Max(1, ImageViewerStage.Height);
        _imageViewerFitScale = Math.Min(1.0, Math.Min(vw / natW, vh / natH));
        // Zoom and panning reset, so each image opens fitted and centred.
        _imageViewerZoom = 1.0;
        ImageViewerScale.ScaleX = _imageViewerFitScale;
        ImageViewerScale.ScaleY = _imageViewerFitScale;
        ImageViewerTranslate.X = 0;
        ImageViewerTranslate.Y = 0;
    }
}
