/*
 * Sends, edits and records chat messages and keeps the presence list, avatars and chat list in
 * step with the open channel. A text send adds a pending bubble to _messages at once, posts it,
 * then marks it sent or failed. Incoming echoes of the user's own text can be matched to that
 * bubble by TryAbsorbIntoPending. Voice notes are recorded while the mic button is held, then
 * uploaded as a file. The presence list is filtered by a login scope that follows the open
 * channel: everyone for global, the two people for a DM, and the members for a group, with a
 * generation counter dropping stale answers.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GarviRia.Operator.Helpers;
using GarviRia.Operator.Services;

namespace GarviRia.Operator.UI;

public partial class MarketView : UserControl, IDisposable
{
    private async Task SendComposeAsync()
    {
        // Empty or whitespace-only text is ignored, and the compose box keeps what was typed.
        if (_market == null) return;
        string bodyOut = (TxtCompose.Text ?? "").Trim();
        if (bodyOut.Length == 0) return;

        // Edit mode applies only to a message with a positive server id; otherwise the text is
        // sent as a new message.
        if (_editTarget?.Id > 0)
        {
            // An unchanged body leaves edit mode without calling the server.
            if (string.Equals(bodyOut, _editTarget.RawBody, StringComparison.Ordinal))
            {
                ClearEditTarget();
                TxtCompose.Clear();
                return;
            }

            TxtCompose.Clear();
            // The target is copied and edit mode is cleared before the await, so the compose box
            // is free while the edit is in flight.
            var target = _editTarget;
            ClearEditTarget();
            try
            {
                var updated = await _market.EditMessageAsync(target.Id, bodyOut);
                await Dispatcher.InvokeAsync(delegate
                {
                    // The server's body and edit time win; the typed text and the local clock fill
                    // in when the server returns none.
                    target.ApplyBodyEdit(updated.Body ?? bodyOut, MessageVm.ParseTimestamp(updated.EditedAt) ?? DateTime.Now);
                    SnapshotChannelCache(_channel);
                });
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show(Window.GetWindow(this), ex.Message, Loc.Get("StrErrorTitle"));
            }
            return;
        }

        LinkSendOverlayResult overlay = null;
        // Only a bare absolute http or https URL that is not a group invite opens the link
        // overlay.
        if (Uri.TryCreate(bodyOut, UriKind.Absolute, out var uriParsed) && (uriParsed.Scheme == Uri.UriSchemeHttp || uriParsed.Scheme == Uri.UriSchemeHttps)
            && !MessageVm.TryParseGroupInviteUrl(bodyOut, out _))
        {
            overlay = await ShowLinkSendOverlayAsync(bodyOut);
            // A null overlay result leaves the compose text in place and sends nothing, because
            // the clear further down is never reached.
            if (overlay == null) return;

            string urlFinal = overlay.Url;
            string cap = (overlay.Caption ?? "").Trim();
            string pageTitle = (overlay.Title ?? "").Trim();
            if (string.IsNullOrEmpty(cap) || string.Equals(cap, urlFinal, StringComparison.OrdinalIgnoreCase))
            {
                bodyOut = string.IsNullOrEmpty(pageTitle) ? urlFinal : urlFinal + "\n" + pageTitle;
            }
            else
            {
                bodyOut = urlFinal + "\n" + cap;
            }
        }

        // The channel is captured before any await because _channel changes when the user switches
        // chats.
        string channelAtSend = _channel;
        // So is its list: after a switch, _messages is another chat's.
        var sendList = _messages;
        string sendText = bodyOut;
        // Only a reply target with a positive id is sent as reply-to; the view model is still
        // passed to the pending bubble.
        long? replyToId = _replyTarget?.Id > 0 ? _replyTarget.Id : null;
        var replyVm = _replyTarget;
        TxtCompose.Clear();
        ClearReplyTarget();

        // The bubble is shown before the post, with a fresh temporary id from NextTempId, so the
        // user sees the message at once.
        var pending = MessageVm.CreatePendingOutgoing(sendText, _login, NextTempId(), replyVm);
        if (overlay != null && pending.IsLinkPreview)
        {
            // The caption typed in the overlay is the bubble's title; the page's title only
            // stands in when there is none.
            pending.ApplyLinkMeta(
                overlay.Provider,
                string.IsNullOrEmpty(pending.LinkTitle) ? overlay.Title : null,
                overlay.Author,
                overlay.DurationSec,
                overlay.CanPlay,
                overlay.Thumb,
                overlay.NaturalWidth,
                overlay.NaturalHeight);
        }
        // Grouping, scroll, cache and chat-list preview are updated for the pending bubble before
        // the network call.
        _messages.Add(pending);
        ApplyTelegramGrouping(_messages);
        _stickToBottom = true;
        ScrollMessagesToEnd();
        SnapshotChannelCache(channelAtSend);
        UpdateChatListPreview(channelAtSend, _login, sendText, DateTime.UtcNow.ToString("o"));

        // Awaiting an empty delegate at Render priority lets WPF draw the pending bubble before
        // the post begins.
        await Dispatcher.InvokeAsync(delegate { }, DispatcherPriority.Render);

        if (pending.IsGroupInvite)
            EnsureGroupInviteAsync(pending);

        // The gate is held across the post and the UI update after it, and the finally releases it
        // even when the post throws.
        await _outboundSendGate.WaitAsync();
        try
        {
            var msg = await _market.PostMessageAsync(channelAtSend, sendText, "text", replyToId);
            await Dispatcher.InvokeAsync(delegate
            {
                // The pending bubble becomes the server's message in place, keeping its position
                // and view model.
                pending.MarkSent(msg);
                // Any other entry with the server's id is dropped, for example an echo that
                // arrived before the post returned. The loop runs backwards so RemoveAt does not
                // skip the next item.
                for (int i = sendList.Count - 1; i >= 0; i--)
                {
                    if (!ReferenceEquals(sendList[i], pending) &&
                        sendList[i].Id == msg.Id)
                        sendList.RemoveAt(i);
                }
                // After a switch the open list, its read mark and its scroll are another chat's.
                if (!ReferenceEquals(sendList, _messages))
                {
                    // The captured list still gets regrouped, but reordering, read marks, cache
                    // and scroll belong to the now-open chat and are left alone.
                    ApplyTelegramGrouping(sendList);
                    return;
                }
                ReorderMessagesInPlace();
                ApplyTelegramGrouping(_messages);
                MarkChannelReadToEnd();
                SnapshotChannelCache(channelAtSend);
                if (_stickToBottom) ScrollMessagesToEnd();
            });
        }
        catch (Exception)
        {
            await Dispatcher.InvokeAsync(delegate
            {
                // On failure the bubble stays in the list, marked failed, and the cache keeps it.
                pending.MarkFailed();
                SnapshotChannelCache(channelAtSend);
            });
        }
        finally
        {
            _outboundSendGate.Release();
        }
    }


    /// <summary>
    /// Interlocked makes each call return a distinct value one below the previous one, even when
    /// callers run on different threads.
    /// </summary>
    private static long NextTempId()
    {
        return Interlocked.Decrement(ref _tempIdSeq);
    }

    /// <summary>
    /// Matches one of the user's own messages from the server to a bubble still in Sending state
    /// with the same exact body. A true result means no new entry is needed.
    /// </summary>
    private bool TryAbsorbIntoPending(MarketMessageInfo msg)
    {
        if (string.IsNullOrEmpty(_login)) return false;
        if (!string.Equals(msg.Sender, _login, StringComparison.OrdinalIgnoreCase)) return false;
        // With two pending "ok" bubbles, the one with the lower LocalSeq, the older, is marked
        // sent first.
        var pending = _messages
            .Where(m => m.IsMine && m.DeliveryStatus == MsgDelivery.Sending
                && string.Equals(m.RawBody, msg.Body ?? "", StringComparison.Ordinal))
            .OrderBy(m => m.LocalSeq)
            .FirstOrDefault();
        if (pending == null) return false;
        pending.MarkSent(msg);
        ReorderMessagesInPlace();
        ApplyTelegramGrouping(_messages);
        return true;
    }


    private void BtnVoice_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Marking the event handled keeps the button's own click handling from running on press.
        e.Handled = true;
        if (_market == null || _voiceSending) return;
        if (_voiceRecorder?.IsRecording == true) return;

        try
        {
            // Any earlier recorder is disposed before a new one starts; a start failure disposes
            // it too and shows an error instead of recording.
            _voiceRecorder?.Dispose();
            _voiceRecorder = new VoiceRecorder();
            _voiceRecorder.Start();
        }
        catch (Exception)
        {
            _voiceRecorder?.Dispose();
            _voiceRecorder = null;
            DarkMessageBox.Show(Window.GetWindow(this), Loc.Get("StrMarketVoiceFailed"), Loc.Get("StrErrorTitle"));
            return;
        }

        // Capturing the mouse makes the release arrive here even when the pointer leaves the
        // button.
        BtnVoice.CaptureMouse();
        SetVoiceRecordingUi(true);

        // The timer is created once and reused; removing the handler before adding it keeps a
        // single subscription across presses.
        _voiceUiTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _voiceUiTimer.Tick -= VoiceUiTimer_Tick;
        _voiceUiTimer.Tick += VoiceUiTimer_Tick;
        _voiceUiTimer.Start();
        // Calling the tick at once shows the time without waiting 100 ms.
        VoiceUiTimer_Tick(null, EventArgs.Empty);
    }

    private async void BtnVoice_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // The mic holds the mouse while recording, so the voice bar's cancel is reached by
        // releasing over it.
        if (BtnVoiceCancel.InputHitTest(e.GetPosition(BtnVoiceCancel)) != null)
        {
            BtnVoiceCancel_Click(BtnVoiceCancel, e);
            return;
        }
        await FinishVoiceRecordingAsync(send: true);
    }

    private async void BtnVoice_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // FinishVoiceRecordingAsync releases capture while _voiceFinishing is still true, so the
        // LostMouseCapture that raises returns here.
        if (_voiceFinishing) return;
        if (_voiceRecorder?.IsRecording == true)
            await FinishVoiceRecordingAsync(send: true);
    }

    private void VoiceUiTimer_Tick(object sender, EventArgs e)
    {
        if (_voiceRecorder == null || !_voiceRecorder.IsRecording) return;
        var el = _voiceRecorder.Elapsed;
        // Shows m:ss under an hour and h:mm:ss from one hour: 75 s reads "1:15", 3725 s reads
        // "1:02:05".
        TxtVoiceRecordTime.Text = el.TotalHours >= 1
            ? $"{(int)el.TotalHours}:{el.Minutes:D2}:{el.Seconds:D2}"
            : $"{(int)el.TotalMinutes}:{el.Seconds:D2}";
        // At 120 seconds the recording is finished and sent; later ticks do nothing because the
        // timer is stopped and _voiceFinishing is set.
        if (el.TotalSeconds >= 120)
            _ = FinishVoiceRecordingAsync(send: true);
    }

    private void SetVoiceRecordingUi(bool recording)
    {
        VoiceRecordBar.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        if (recording)
        {
            BtnVoice.Background = MarketBrushes.BrushFrom(0x4a, 0x1a, 0x1a);
            BtnVoice.BorderBrush = MarketBrushes.BrushFrom(0xe0, 0x55, 0x55);
            VoiceMicIcon.Fill = MarketBrushes.BrushFrom(0xe0, 0x55, 0x55);
            TxtVoiceRecordTime.Text = "0:00";
        }
        else
        {
            BtnVoice.Background = MarketBrushes.BrushFrom(0x1a, 0x2a, 0x3d);
            BtnVoice.BorderBrush = MarketBrushes.BrushFrom(0x2a, 0x40, 0x58);
            VoiceMicIcon.Fill = MarketBrushes.BrushFrom(0x5b, 0xbe, 0xff);
        }
    }

    /// <summary>
    /// Discards the recording without sending; an error from Cancel is swallowed so Dispose and the
    /// UI reset still run.
    /// </summary>
    private void CancelVoiceRecording()
    {
        _voiceUiTimer?.Stop();
        try { _voiceRecorder?.Cancel(); } catch { }
        _voiceRecorder?.Dispose();
        _voiceRecorder = null;
        SetVoiceRecordingUi(false);
        if (BtnVoice.IsMouseCaptured) BtnVoice.ReleaseMouseCapture();
    }

    private async Task FinishVoiceRecordingAsync(bool send)
    {
        // The flag stops a second finish, such as the timer limit and a mouse release at once,
        // from stopping the recorder twice.
        if (_voiceFinishing) return;
        if (_voiceRecorder == null)
        {
            SetVoiceRecordingUi(false);
            return;
        }

        _voiceFinishing = true;
        _voiceUiTimer?.Stop();
        SetVoiceRecordingUi(false);

        string path = null;
        float peak = 0f;
        try
        {
            // The peak level is read after a 120 ms wait and before stopping; when not sending,
            // the recording is cancelled and no path is kept.
            await Task.Delay(120);
            peak = _voiceRecorder.PeakLevel;
            path = send ? _voiceRecorder.Stop(TimeSpan.FromMilliseconds(350)) : null;
            if (!send)
                _voiceRecorder.Cancel();
        }
        catch (Exception)
        {
            try { _voiceRecorder.Cancel(); } catch { }
        }
        finally
        {
            // Whatever happened above, the recorder is disposed, capture is released and the flag
            // is reset.
            _voiceRecorder?.Dispose();
            _voiceRecorder = null;
            if (BtnVoice.IsMouseCaptured) BtnVoice.ReleaseMouseCapture();
            _voiceFinishing = false;
        }

        if (!send || string.IsNullOrEmpty(path)) return;

        // A recording whose peak stays under 0.002 is not uploaded; the user is alerted and the
        // file is deleted.
        if (peak < 0.002f)
        {
            ShowChatAlert(Loc.Get("StrMarketVoiceSilent"));
            try { File.Delete(path); } catch { }
            return;
        }

        // While the upload runs, _voiceSending blocks a new recording from starting on mouse down.
        _voiceSending = true;
        try
        {
            await UploadAttachedFileAsync(path);
        }
        finally
        {
            _voiceSending = false;
            try
            {
                // The file is deleted after the upload whether or not it succeeded.
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch { }
        }
    }

    private async Task LoadPresenceAsync()
    {
        // Errors are swallowed, so the presence list keeps its last contents when the request
        // fails.
        if (_market == null) return;
        try
        {
            var users = await _market.GetPresenceAsync();
            ApplyPresence(users);
        }
        catch { }
    }

    private async Task HydratePresenceAvatarsAsync()
    {
        if (_settings == null) return;
        // The logins are copied first so rebuilding _presence during the awaits cannot break the
        // loop; photos load one after another at size 64.
        var logins = _presence.Select(p => p.Login).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var login in logins)
        {
            var url = AuthService.AvatarUrl(_settings, login);
            var photo = await AvatarHelper.TryLoadPhotoAsync(login, url, 64);
            if (photo != null)
            {
                await Dispatcher.InvokeAsync(() => ApplyPhotoToUi(login, photo));
            }
        }
    }

    private async Task HydrateAvatarsAsync(IEnumerable<MessageVm> messages)
    {
        if (_settings == null) return;
        // Message senders and every user in a reaction are merged case-insensitively, so each
        // avatar loads once at size 128.
        var logins = messages
            .Where(m => !m.IsSystem && !string.IsNullOrEmpty(m.Sender))
            .Select(m => m.Sender)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        foreach (var msg in messages)
        {
            foreach (var ch in msg.Reactions)
            {
                foreach (var ru in ch.Users)
                {
                    if (!string.IsNullOrEmpty(ru.Login) &&
                        !logins.Contains(ru.Login, StringComparer.OrdinalIgnoreCase))
                        logins.Add(ru.Login);
                }
            }
        }

        foreach (var login in logins)
        {
            var url = AuthService.AvatarUrl(_settings, login);
            var photo = await AvatarHelper.TryLoadPhotoAsync(login, url, 128);
            if (photo != null)
            {
                await Dispatcher.InvokeAsync(() => ApplyPhotoToUi(login, photo));
            }
        }
    }

    /// <summary>
    /// One photo is applied everywhere the login appears: message senders, reaction users, presence
    /// rows and DM entries in the chat list, not the global one.
    /// </summary>
    private void ApplyPhotoToUi(string login, ImageSource photo)
    {
        foreach (var m in _messages)
        {
            if (string.Equals(m.Sender, login, StringComparison.OrdinalIgnoreCase))
                m.AvatarImage = photo;
            foreach (var ch in m.Reactions)
            {
                foreach (var ru in ch.Users)
                {
                    if (string.Equals(ru.Login, login, StringComparison.OrdinalIgnoreCase))
                        ru.AvatarImage = photo;
                }
            }
        }
        foreach (var p in _presence)
        {
            if (string.Equals(p.Login, login, StringComparison.OrdinalIgnoreCase))
                p.AvatarImage = photo;
        }
        foreach (var c in _chatList)
        {
            if (!c.IsGlobal && string.Equals(c.Peer, login, StringComparison.OrdinalIgnoreCase))
                c.AvatarImage = photo;
        }
    }

    private async Task LoadTradesAsync()
    {
        // Trades load only with a market service and a token; on failure the old list stays.
        if (_market == null || string.IsNullOrEmpty(_token)) return;
        try
        {
            var items = await _market.GetTradesAsync();
            _trades.Clear();
            foreach (var t in items) _trades.Add(TradeLogVm.From(t));
            // The view scrolls to the first item after a reload.
            if (_trades.Count > 0)
                TradeLogList.ScrollIntoView(_trades[0]);
        }
        catch { }
    }

    private void ApplyPresence(IReadOnlyList<MarketPresenceUser> users)
    {
        // The flag stays set while the list is cleared and refilled, and the finally resets it
        // even if building a row throws.
        _suppressPresenceSelect = true;
        try
        {
            _presence.Clear();
            // Online users come first, then afk, then all others, each group ordered by login
            // ignoring case.
            foreach (var u in users.OrderBy(u => StatusRank(u.Status)).ThenBy(u => u.Login, StringComparer.OrdinalIgnoreCase))
            {
                _presence.Add(PresenceVm.From(u, _settings));
            }
            SyncChatListPresence();
            _ = HydratePresenceAvatarsAsync();
            RefreshPresenceFilter();
        }
        finally { _suppressPresenceSelect = false; }
    }

    private void TxtPresenceSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        RefreshPresenceFilter();
    }

    private void RefreshPresenceFilter()
    {
        var view = CollectionViewSource.GetDefaultView(_presence);
        if (view == null) return;
        // The query and scope are captured when the filter is built, so any change to either needs
        // another call here to take effect.
        var query = (TxtPresenceSearch?.Text ?? "").Trim();
        var scope = _presenceScopeLogins;
        view.Filter = obj =>
        {
            if (obj is not PresenceVm p) return false;
            if (string.IsNullOrEmpty(p.Login)) return false;
            // A null scope shows every login; a set limits the list to its members.
            if (scope != null && !scope.Contains(p.Login)) return false;
            if (!string.IsNullOrEmpty(query) &&
                !p.Login.Contains(query, StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        };
        view.Refresh();
    }

    private static bool PresenceScopeEquals(HashSet<string> a, HashSet<string> b)
    {
        // Two null scopes are equal; one null and one set, or different counts, are not.
        if (ReferenceEquals(a, b)) return true;
        if (a == null || b == null || a.Count != b.Count) return false;
        foreach (var x in a)
            if (!b.Contains(x)) return false;
        return true;
    }

    private void SetPresenceScopeAll()
    {
        if (_presenceScopeLogins == null) return;
        _presenceScopeLogins = null;
        RefreshPresenceFilter();
    }

    private void SetPresenceScopeLogins(IEnumerable<string> logins)
    {
        // Blank logins are dropped and matching ignores case; an unchanged set skips the refresh.
        var next = new HashSet<string>(logins.Where(l => !string.IsNullOrWhiteSpace(l)), StringComparer.OrdinalIgnoreCase);
        if (PresenceScopeEquals(_presenceScopeLogins, next)) return;
        _presenceScopeLogins = next;
        RefreshPresenceFilter();
    }

    private async Task UpdatePresenceScopeForChannelAsync()
    {
        // Each call bumps the generation; answers that return after a newer call, or after the
        // channel changed, are dropped.
        var gen = ++_presenceScopeGen;
        var channel = _channel ?? "global";
        var peer = _dmPeer;

        if (string.Equals(channel, "global", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(channel))
        {
            SetPresenceScopeAll();
            return;
        }

        // A "dm:" channel, or any non-group channel with a known peer, scopes the list to the user
        // and the peer.
        if (channel.StartsWith("dm:", StringComparison.OrdinalIgnoreCase) ||
            (!string.IsNullOrEmpty(peer) && !channel.StartsWith("group:", StringComparison.OrdinalIgnoreCase)))
        {
            // Yielding at ContextIdle lets a rapid channel switch run first; the checks after it
            // then drop this call.
            await Dispatcher.Yield(DispatcherPriority.ContextIdle);
            if (gen != _presenceScopeGen) return;
            if (!string.Equals(_channel, channel, StringComparison.OrdinalIgnoreCase)) return;

            var both = new List<string>();
            if (!string.IsNullOrEmpty(_login))
                both.Add(_login);
            if (!string.IsNullOrEmpty(peer))
            {
                both.Add(peer);
            }
            else if (TryGetDmPeer(channel, _login ?? "", out var resolvedPeer) && !string.IsNullOrEmpty(resolvedPeer))
            {
                both.Add(resolvedPeer);
            }

            SetPresenceScopeLogins(both);
            return;
        }

        // "group:" is six characters, so "group:42" parses as group 42.
        if (channel.StartsWith("group:", StringComparison.OrdinalIgnoreCase) &&
            long.TryParse(channel.AsSpan(6), out var gid) && _market != null)
        {
            try
            {
                // A cached empty array means the group is open to everyone; a cache hit applies at
                // once and refreshes in the background.
                if (_groupMembersCache.TryGetValue(gid, out var cached) && cached != null)
                {
                    if (cached.Length == 0)
                        SetPresenceScopeAll();
                    else
                        SetPresenceScopeLogins(cached);
                    _ = RefreshGroupMembersCacheAsync(gid, channel, gen);
                    return;
                }

                var (all, members) = await _market.GetGroupMembersAsync(gid).ConfigureAwait(true);
                if (gen != _presenceScopeGen) return;
                if (!string.Equals(_channel, channel, StringComparison.OrdinalIgnoreCase)) return;
                // Only "all" or the non-blank member list is cached, and only after both staleness
                // checks pass.
                _groupMembersCache[gid] = all
                    ? Array.Empty<string>()
                    : members.Where(m => !string.IsNullOrWhiteSpace(m)).ToArray();
                if (all)
                    SetPresenceScopeAll();
                else
                    SetPresenceScopeLogins(members);
            }
            catch (Exception)
            {
            }
            return;
        }

        // Any other channel shows everyone.
        SetPresenceScopeAll();
    }

    /// <summary>
    /// Reloads the member list after a cache hit and applies it under the same generation and
    /// channel checks as the first load.
    /// </summary>
    private async Task RefreshGroupMembersCacheAsync(long gid, string channel, int gen)
    {
        if (_market == null) return;
        try
        {
            var (all, members) = await _market.GetGroupMembersAsync(gid).ConfigureAwait(true);
            if (gen != _presenceScopeGen) return;
            if (!string.Equals(_channel, channel, StringComparison.OrdinalIgnoreCase)) return;
            _groupMembersCache[gid] = all
                ? Array.Empty<string>()
                : members.Where(m => !string.IsNullOrWhiteSpace(m)).ToArray();
            if (all)
                SetPresenceScopeAll();
            else
                SetPresenceScopeLogins(members);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Only a join to the open group matters.
    /// </summary>
    private void OnGroupMemberJoined(long groupId, string login)
    {
        if (!_channel.StartsWith("group:", StringComparison.OrdinalIgnoreCase)) return;
        if (!long.TryParse(_channel.AsSpan(6), out var gid) || gid != groupId) return;
        if (string.IsNullOrEmpty(login)) return;
        // An empty cached array means everyone, so it is not extended; otherwise the login is
        // appended unless already present.
        if (_groupMembersCache.TryGetValue(groupId, out var cached) &&
            cached.Length > 0 &&
            !cached.Contains(login, StringComparer.OrdinalIgnoreCase))
        {
            var merged = new string[cached.Length + 1];
            Array.Copy(cached, merged, cached.Length);
            merged[^1] = login;
            _groupMembersCache[groupId] = merged;
        }

        // With no scope, all users are already shown, so a join changes nothing.
        if (_presenceScopeLogins == null) return;
        if (_presenceScopeLogins.Add(login))
            RefreshPresenceFilter();
    }

    private void OnGroupMemberLeft(long groupId, string login)
    {
        if (!_channel.StartsWith("group:", StringComparison.OrdinalIgnoreCase)) return;
        if (!long.TryParse(_channel.AsSpan(6), out var gid) || gid != groupId) return;
        // Nothing is updated, cache included, when no scope is set or the login is empty.
        if (string.IsNullOrEmpty(login) || _presenceScopeLogins == null) return;
        if (_groupMembersCache.TryGetValue(groupId, out var cached) && cached.Length > 0)
            _groupMembersCache[groupId] = cached.Where(m => !string.Equals(m, login, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (_presenceScopeLogins.Remove(login))
            RefreshPresenceFilter();
    }

    /// <summary>
    /// Each DM entry takes the status brush of its peer's presence row, or the offline brush when
    /// the peer is absent.
    /// </summary>
    private void SyncChatListPresence()
    {
        foreach (var chat in _chatList)
        {
            if (chat.IsGlobal) continue;
            var entry = _presence.FirstOrDefault(x =>
                string.Equals(x.Login, chat.Peer, StringComparison.OrdinalIgnoreCase));
            chat.StatusBrush = entry?.StatusBrush ?? MarketBrushes.OfflineBrush;
        }
    }

    /// <summary>
    /// Routes a preview to the global item, the group item keyed by channel, or the DM item keyed
    /// by peer; a channel matching none changes nothing.
    /// </summary>
    private void UpdateChatListPreview(string channel, string sender, string body, string createdAt)
    {
        ChatListItemVm target = null;
        if (string.Equals(channel, "global", StringComparison.OrdinalIgnoreCase))
        {
            target = FindChatItem("global");
        }
        else if (channel.StartsWith("group:", StringComparison.OrdinalIgnoreCase))
        {
            target = FindChatItem(channel);
        }
        else if (!string.IsNullOrEmpty(_login) &&
                 TryGetDmPeer(channel, _login, out var peer) && !string.IsNullOrEmpty(peer))
        {
            target = FindChatItem(peer);
        }

        // A time that does not parse falls back to the local clock.
        target?.SetLastActivity(sender, body, _login, MessageVm.ParseTimestamp(createdAt) ?? DateTime.Now);
    }

    private void SyncChatListPreviewFromOpenChannel()
    {
        // Uses the newest non-system message; an empty or system-only list changes nothing.
        if (_messages.Count == 0) return;
        MessageVm last = null;
        for (int i = _messages.Count - 1; i >= 0; i--)
        {
            if (_messages[i].IsSystem) continue;
            last = _messages[i];
            break;
        }
        if (last == null) return;
        // The raw body is preferred over the display text, and the time is passed as a UTC "o"
        // string that UpdateChatListPreview parses back.
        UpdateChatListPreview(
            _channel,
            last.Sender,
            string.IsNullOrEmpty(last.RawBody) ? last.BodyText : last.RawBody,
            last.CreatedAt?.ToUniversalTime().ToString("o"));
    }


    private static int StatusRank(string status)
    {
        // A null status counts as unknown and ranks last.
        switch ((status ?? "").ToLowerInvariant())
        {
            case "online": return 0;
            case "afk": return 1;
            default: return 2;
        }
    }

    private void RegisterIncomingDm(string peer, bool incrementUnread)
    {
        // The DM tab is created if needed before its item is looked up.
        EnsureDmTab(peer, true, false);
        var item = FindChatItem(peer);
        if (item == null) return;
        if (incrementUnread)
            item.UnreadCount = Math.Max(1, item.UnreadCount + 1);
        // Only a chat that is not the open one is flagged for attention.
        if (!item.IsActive)
            item.NeedsAttention = true;
        NotifyUnreadAttention();
        ApplyChatsRailBlink();
    }
}
