/*
 * Runs the market view's overlays for user reviews, for rating refreshes, for chat drag-and-drop
 * and for the media and link send previews. A drag over the chat area is checked for a script path
 * first and for local files second; a script path starts lot creation, and the first supported
 * file goes to the media send overlay. The link send overlay is awaited through a
 * TaskCompletionSource, and every way of hiding or replacing it resolves that task with null. The
 * counter _linkSendPreviewGen and checks on the URL, the path and the overlay's visibility let
 * background preview loaders drop results that come back after the user has moved on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using GarviRia.Operator.Models;
using GarviRia.Operator.Services;
using Microsoft.Win32;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;

namespace GarviRia.Operator.UI;

public partial class MarketView
{
    /// <summary>
    /// Resets the backing list and the sort-ready flag along with the list's ItemsSource, so
    /// nothing from the last listing carries over into the next opening.
    /// </summary>
    private void HideUserReviewsOverlay()
    {
        HideMarketOverlay(UserReviewsOverlay);
        UserReviewsList.ItemsSource = null;
        _userReviewsRaw = new List<MarketReviewInfo>();
        _userReviewsSortReady = false;
    }

    /// <summary>
    /// Closes the overlay on a backdrop click and marks the event handled so it stops routing
    /// further.
    /// </summary>
    private void UserReviewsOverlay_Backdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        HideUserReviewsOverlay();
        e.Handled = true;
    }

    private void UserReviewsOk_Click(object sender, RoutedEventArgs e)
    {
        HideUserReviewsOverlay();
        e.Handled = true;
    }

    /// <summary>
    /// Caches the load task. A task that finished successfully is returned again, so ratings are
    /// fetched once until the field is cleared. A task still running is shared, so callers that
    /// overlap start no second request. With no market or token, a completed task is returned and
    /// nothing is cached.
    /// </summary>
    private Task EnsureRatingsLoadedAsync()
    {
        if (_market == null || string.IsNullOrEmpty(_token)) return Task.CompletedTask;
        var loaded = _ratingsLoadTask;
        if (loaded is { IsCompletedSuccessfully: true }) return loaded;
        if (loaded is { IsCompleted: false }) return loaded;
        _ratingsLoadTask = LoadRatingsCoreAsync();
        return _ratingsLoadTask;
    }

    /// <summary>
    /// All exceptions are caught here, so the returned task does not fault; clearing
    /// _ratingsLoadTask in the catch is what lets the next EnsureRatingsLoadedAsync call try again.
    /// </summary>
    private async Task LoadRatingsCoreAsync()
    {
        if (_market == null || string.IsNullOrEmpty(_token)) return;
        try
        {
            var map = await _market.GetRatingsAsync();
            // Clearing before copying makes the server map the whole truth: a login missing from
            // the new map loses any rating it had before.
            MarketRatings.ByLogin.Clear();
            foreach (var kv in map)
                MarketRatings.ByLogin[kv.Key] = kv.Value;
            ApplyRatingsToVisibleMessages();
        }
        catch
        {
            _ratingsLoadTask = null;
        }
    }

    /// <summary>
    /// Applies a single pushed rating without a full reload; a blank login is ignored because it
    /// can't key the shared map.
    /// </summary>
    private void OnRatingUpdated(string login, MarketRatingInfo info)
    {
        if (string.IsNullOrWhiteSpace(login)) return;
        MarketRatings.ByLogin[login] = info;
        ApplyRatingsToVisibleMessages();
    }

    /// <summary>
    /// Applies ratings to cached channel messages as well as the visible ones, so a channel opened
    /// later shows the updated values; the cost grows with every cached message.
    /// </summary>
    private void ApplyRatingsToVisibleMessages()
    {
        foreach (var m in _messages)
            MarketRatings.Apply(m);
        foreach (var cache in _channelCache.Values)
        foreach (var m in cache.Messages)
            MarketRatings.Apply(m);
    }

    /// <summary>
    /// The "All files" filter lets non-media files through; TryBeginMediaSendAsync sends those
    /// straight to UploadAttachedFileAsync instead of the preview overlay.
    /// </summary>
    private async void BtnAttach_Click(object sender, RoutedEventArgs e)
    {
        if (_market == null) return;
        var dlg = new OpenFileDialog
        {
            Title = Loc.Get("StrMarketAttach"),
            Filter = "Media|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.bmp;*.mp4;*.webm;*.mkv;*.mov;*.avi;*.mp3;*.wav;*.ogg;*.m4a;*.aac;*.flac" +
                     "|Images|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.bmp" +
                     "|Video|*.mp4;*.webm;*.mkv;*.mov;*.avi" +
                     "|Audio|*.mp3;*.wav;*.ogg;*.m4a;*.aac;*.flac" +
                     "|All files (*.*)|*.*",
        };
        if (dlg.ShowDialog() != true) return;
        await TryBeginMediaSendAsync(dlg.FileName);
    }

    /// <summary>
    /// Enter and Over share one check, so the overlay can come up on whichever event arrives first
    /// and refresh on each move.
    /// </summary>
    private void ChatArea_PreviewDragEnter(object sender, DragEventArgs e) => TryArmChatDrop(e);

    private void ChatArea_PreviewDragOver(object sender, DragEventArgs e) => TryArmChatDrop(e);

    /// <summary>
    /// Drop handlers must be async void; the awaited work runs in CompleteChatDropAsync.
    /// </summary>
    private async void ChatArea_PreviewDrop(object sender, DragEventArgs e) => await CompleteChatDropAsync(e);

    /// <summary>
    /// Repeats the acceptance checks of TryArmChatDrop for drags over the overlay, but also hides
    /// the overlay when the data can no longer be accepted. Script data is checked before file
    /// data, so a drag carrying both is treated as a script.
    /// </summary>
    private void ChatDropOverlay_DragOver(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (TryGetScriptDropRel(e, out _))
        {
            if (!CanAcceptChatScriptDrop())
            {
                e.Effects = DragDropEffects.None;
                HideChatDropOverlay();
            }
            else
                e.Effects = DragDropEffects.Copy;
        }
        else if (!CanAcceptChatMediaDrop() || !TryGetSupportedDropPaths(e, out _))
        {
            e.Effects = DragDropEffects.None;
            HideChatDropOverlay();
        }
        else
            e.Effects = DragDropEffects.Copy;
    }

    /// <summary>
    /// A leave that arrives while arming is ignored, so showing the overlay cannot hide it at once.
    /// Otherwise hiding waits until Input priority and checks _chatDropActive again, so a drop or
    /// hide that ran in between makes it a no-op.
    /// </summary>
    private void ChatDropOverlay_DragLeave(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (_chatDropArming) return;

        Dispatcher.BeginInvoke(() =>
        {
            if (_chatDropActive) HideChatDropOverlay();
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Marks the event handled in every outcome, so the chat controls underneath never handle the
    /// drag themselves.
    /// </summary>
    private void TryArmChatDrop(DragEventArgs e)
    {
        e.Handled = true;

        // Script data takes precedence; the relative path itself is not needed until the drop.
        if (TryGetScriptDropRel(e, out _))
        {
            if (!CanAcceptChatScriptDrop())
            {
                e.Effects = DragDropEffects.None;
                return;
            }

            e.Effects = DragDropEffects.Copy;
            ShowChatDropOverlay(scriptLot: true);
            return;
        }

        if (!CanAcceptChatMediaDrop() || !TryGetSupportedDropPaths(e, out _))
        {
            e.Effects = DragDropEffects.None;
            return;
        }

        e.Effects = DragDropEffects.Copy;
        ShowChatDropOverlay(scriptLot: false);
    }

    /// <summary>
    /// Only the first supported path is sent when several files are dropped; the rest are ignored.
    /// </summary>
    private async Task CompleteChatDropAsync(DragEventArgs e)
    {
        e.Handled = true;

        // The overlay is hidden before the acceptance check, so a refused script drop still clears
        // the overlay.
        if (TryGetScriptDropRel(e, out var rel) && !string.IsNullOrEmpty(rel))
        {
            e.Effects = DragDropEffects.Copy;
            HideChatDropOverlay();
            if (!CanAcceptChatScriptDrop()) return;
            BeginCreateLotForScript(rel);
            return;
        }

        if (!TryGetSupportedDropPaths(e, out var paths) || paths.Count == 0)
        {
            e.Effects = DragDropEffects.None;
            HideChatDropOverlay();
            return;
        }

        e.Effects = DragDropEffects.Copy;
        HideChatDropOverlay();
        await TryBeginMediaSendAsync(paths[0]);
    }

    /// <summary>
    /// Refuses while no market or token is set, and while a voice message is being recorded or
    /// sent.
    /// </summary>
    private bool CanAcceptChatMediaDrop()
    {
        if (_market == null || string.IsNullOrEmpty(_token)) return false;
        if (_voiceRecorder != null || _voiceSending) return false;
        // The drop overlay this drag has already shown is not another overlay in the way; counting
        // it would turn every later DragOver, and so the drop itself, into a refusal.
        if (!_chatDropActive && AnyMarketOverlayOpen()) return false;
        return true;
    }

    private bool CanAcceptChatScriptDrop() => CanAcceptChatMediaDrop() && _market != null;

    /// <summary>
    /// Reads the custom "garviria/script-rel" format and normalises it: backslashes become slashes
    /// and slashes at either end are trimmed. For example "\Scripts\a.lua\" becomes
    /// "Scripts/a.lua", while a value made only of slashes becomes empty and returns false.
    /// </summary>
    private static bool TryGetScriptDropRel(DragEventArgs e, out string rel)
    {
        rel = null;
        if (!e.Data.GetDataPresent("garviria/script-rel")) return false;
        if (e.Data.GetData("garviria/script-rel") is not string r || string.IsNullOrWhiteSpace(r))
            return false;
        rel = r.Replace('\\', '/').Trim('/');
        return !string.IsNullOrEmpty(rel);
    }

    /// <summary>
    /// The title and hint are rewritten on every call, but the overlay is shown and armed only once
    /// per drag. The arming flag is cleared at Input priority, after the drag events already queued
    /// have been handled.
    /// </summary>
    private void ShowChatDropOverlay(bool scriptLot)
    {
        TxtChatDropTitle.Text = Loc.Get(scriptLot ? "StrMarketDropScript" : "StrMarketDropMedia");
        TxtChatDropHint.Text = Loc.Get(scriptLot ? "StrMarketDropScriptHint" : "StrMarketDropMediaHint");
        if (_chatDropActive) return;

        _chatDropActive = true;
        _chatDropArming = true;
        ShowMarketOverlay(ChatDropOverlay);
        Dispatcher.BeginInvoke(() => _chatDropArming = false, DispatcherPriority.Input);
    }

    /// <summary>
    /// Can be called repeatedly: it returns early when the flag is clear and the overlay is not
    /// visible, but it always clears the arming flag first.
    /// </summary>
    private void HideChatDropOverlay()
    {
        _chatDropArming = false;
        if (!_chatDropActive && ChatDropOverlay.Visibility != Visibility.Visible)
            return;
        _chatDropActive = false;
        HideMarketOverlay(ChatDropOverlay);
    }

    /// <summary>
    /// Keeps the drop order and drops paths that are blank, missing on disk or not media; returns
    /// false when no path is left, even if files were dropped.
    /// </summary>
    private static bool TryGetSupportedDropPaths(DragEventArgs e, out List<string> paths)
    {
        paths = new List<string>();
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return false;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0)
            return false;
        foreach (var f in files)
        {
            if (string.IsNullOrWhiteSpace(f) || !File.Exists(f)) continue;
            if (!MediaSendWindow.IsMediaPath(f)) continue;
            paths.Add(f);
        }

        return paths.Count > 0;
    }

    /// <summary>
    /// Refuses files over MaxChatUploadBytes. If the size can't be read, the check is skipped and
    /// the send goes ahead.
    /// </summary>
    private async Task TryBeginMediaSendAsync(string path)
    {
        if (_market == null || string.IsNullOrWhiteSpace(path)) return;
        try
        {
            if (new FileInfo(path).Length > MaxChatUploadBytes)
            {
                DarkMessageBox.Show(Window.GetWindow(this), Loc.Get("StrMarketFileTooLarge"), Loc.Get("StrErrorTitle"));
                return;
            }
        }
        catch { }

        // Media files open the preview overlay; any other file is uploaded directly with no
        // caption step.
        if (MediaSendWindow.IsMediaPath(path))
        {
            await ShowMediaSendOverlayAsync(path);
            return;
        }

        await UploadAttachedFileAsync(path, null);
    }

    /// <summary>
    /// Cancels any pending link send first, which resolves its awaiting caller with null, then
    /// resets every panel so nothing from a previous preview remains before one branch is chosen.
    /// </summary>
    private async Task ShowMediaSendOverlayAsync(string path)
    {
        CancelPendingLinkSend();
        _mediaSendPath = path;
        _mediaSendLinkUrl = null;
        var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        var fileName = System.IO.Path.GetFileName(path);
        long sizeBytes = 0;
        try { sizeBytes = new FileInfo(path).Length; } catch { }

        TxtMediaSendTitle.Text = Loc.Get("StrMarketSendMedia");
        MediaSendImagePanel.Visibility = Visibility.Collapsed;
        MediaSendVideoPanel.Visibility = Visibility.Collapsed;
        MediaSendAudioPanel.Visibility = Visibility.Collapsed;
        ImgMediaSendPreview.Source = null;
        ImgMediaSendPreview.Visibility = Visibility.Visible;
        GifMediaSendPreview.Visibility = Visibility.Collapsed;
        ImgMediaSendVideoPoster.Source = null;
        TxtMediaSendLinkTitle.Visibility = Visibility.Collapsed;
        TxtMediaSendLinkHost.Visibility = Visibility.Collapsed;
        TxtMediaSendPlayGlyph.Visibility = Visibility.Visible;
        TxtMediaSendCaption.Text = "";
        TxtMediaSendHint.Text = fileName;
        // Stops a spinner that an earlier link or video preview left running.
        StopMediaSendSpinner();

        // Images and unknown types reach the caption focus at the end; the video and audio
        // branches show the overlay and return early while their loaders run in the background.
        if (MediaSendWindow.IsImageExt(ext))
        {
            MediaSendImagePanel.Visibility = Visibility.Visible;
            if (ChatImagePreview.IsGifName(path))
            {
                ImgMediaSendPreview.Visibility = Visibility.Collapsed;
                GifMediaSendPreview.Visibility = Visibility.Visible;
                GifMediaSendPreview.PlayGifFile(path);
            }
            else
                ImgMediaSendPreview.Source = AvatarHelper.LoadLocalImage(path, 960);
            TxtMediaSendHint.Text = fileName;
        }
        else if (MediaSendWindow.IsVideoExt(ext))
        {
            MediaSendVideoPanel.Visibility = Visibility.Visible;
            StartMediaSendSpinner();
            TxtMediaSendHint.Text = fileName;
            ShowMarketOverlay(MediaSendOverlay);
            // Not awaited; the loader rechecks _mediaSendPath and visibility after its await, so a
            // poster that arrives late for a replaced or closed preview is dropped.
            _ = LoadMediaSendVideoPosterAsync(path);
            return;
        }
        else if (MediaSendWindow.IsAudioExt(ext))
        {
            MediaSendAudioPanel.Visibility = Visibility.Visible;
            TxtMediaSendAudioName.Text = fileName;
            TxtMediaSendHint.Text = "";
            TxtMediaSendAudioMeta.Text = FormatAttachmentSize(sizeBytes);
            ShowMarketOverlay(MediaSendOverlay);
            _ = LoadMediaSendAudioMetaAsync(path, sizeBytes);
            return;
        }
        else
        {
            // Files of unknown type reuse the audio panel as a plain card showing the name and
            // size.
            MediaSendAudioPanel.Visibility = Visibility.Visible;
            TxtMediaSendAudioName.Text = fileName;
            TxtMediaSendAudioMeta.Text = FormatAttachmentSize(sizeBytes);
            TxtMediaSendHint.Text = "";
        }

        ShowMarketOverlay(MediaSendOverlay);
        TxtMediaSendCaption.Focus();
    }

    /// <summary>
    /// Resets all link state, then returns a task that completes only when a result is set on
    /// _linkSendTcs. CancelPendingLinkSend and HideMediaSendOverlay set null.
    /// RunContinuationsAsynchronously keeps the awaiting caller from running inside whatever code
    /// sets that result.
    /// </summary>
    private async Task<LinkSendOverlayResult> ShowLinkSendOverlayAsync(string url)
    {
        CancelPendingLinkSend();
        _mediaSendPath = null;
        _mediaSendLinkUrl = url;
        _linkSendProvider = "";
        _linkSendTitle = "";
        _linkSendAuthor = "";
        _linkSendDurationSec = null;
        _linkSendCanPlay = true;
        _linkSendThumb = null;
        _linkSendNaturalW = 0;
        _linkSendNaturalH = 0;
        var tcs = new TaskCompletionSource<LinkSendOverlayResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _linkSendTcs = tcs;

        TxtMediaSendTitle.Text = Loc.Get("StrMarketSendLink");
        MediaSendImagePanel.Visibility = Visibility.Collapsed;
        MediaSendAudioPanel.Visibility = Visibility.Collapsed;
        MediaSendVideoPanel.Visibility = Visibility.Visible;
        ImgMediaSendVideoPoster.Source = null;
        TxtMediaSendPlayGlyph.Visibility = Visibility.Visible;
        TxtMediaSendLinkTitle.Text = "";
        TxtMediaSendLinkTitle.Visibility = Visibility.Collapsed;
        // Shows the host for a valid absolute URL and the raw text otherwise.
        TxtMediaSendLinkHost.Text = Uri.TryCreate(url, UriKind.Absolute, out var linkUri)
            ? linkUri.Host
            : url;
        TxtMediaSendLinkHost.Visibility = Visibility.Visible;
        TxtMediaSendCaption.Text = url;
        TxtMediaSendHint.Text = Loc.Get("StrMarketMediaLoading");

        var portrait = VideoPosterHelper.IsVerticalPlatformUrl(url);
        // The first box size comes from the URL alone; ApplyLinkSendThumb resizes it once a
        // thumbnail's dimensions are known.
        var initialBox = VideoPosterHelper.FitLinkPreviewBox(url);
        MediaSendVideoBox.Width = initialBox.Width;
        MediaSendVideoBox.Height = initialBox.Height;

        StartMediaSendSpinner();
        ShowMarketOverlay(MediaSendOverlay);
        TxtMediaSendCaption.Focus();

        // Awaiting an empty callback at Render priority lets the overlay be laid out and drawn
        // before the preview fetch starts.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
        _ = LoadLinkPreviewIntoOverlayAsync(url);
        return await tcs.Task.ConfigureAwait(true);
    }

    /// <summary>
    /// Takes a new generation number; after each await a different number means a newer preview or
    /// a cancellation happened, and the stale result is dropped. The order is: a thumbnail from the
    /// URL, full metadata started alongside, and, when there is still no thumbnail, the first
    /// metadata to arrive and then the thumbnail from its ThumbnailUrl.
    /// </summary>
    private async Task LoadLinkPreviewIntoOverlayAsync(string url)
    {
        var gen = ++_linkSendPreviewGen;
        if (_market == null)
        {
            StopMediaSendSpinner();
            TxtMediaSendHint.Text = "";
            return;
        }

        try
        {
            var thumb = await Task.Run(() =>
                LinkThumbFetcher.TryLoadAsync(url));
            if (gen != _linkSendPreviewGen) return;
            if (thumb != null)
            {
                thumb = LinkThumbFetcher.MaybeCropPortrait(url, thumb);
                ApplyLinkSendThumb(url, thumb);
                StopMediaSendSpinner();
                TxtMediaSendHint.Text = "";
            }

            // Not awaited: it runs alongside the rest and may later replace the metadata applied
            // below with a titled result.
            LoadLinkMetaIntoOverlayAsync(url, gen);

            MarketLinkPreviewInfo meta;
            if (_linkSendThumb == null)
            {
                meta = await Task.Run(async () =>
                {
                    var localTask = LinkMetaClient.TryFetchAsync(url);
                    var serverTask = _market.GetLinkPreviewAsync(url);
                    // Whichever source finishes first wins, even with null or no title; the slower
                    // one is left running and its outcome is ignored here. A source that failed
                    // gives way to the other, and with both failed there is no metadata.
                    var first = await Task.WhenAny(localTask, serverTask).ConfigureAwait(false);
                    if (!first.IsCompletedSuccessfully)
                        first = first == localTask ? serverTask : localTask;
                    try { return await first.ConfigureAwait(false); }
                    catch { return null; }
                });
                if (gen != _linkSendPreviewGen) return;
                // ApplyLinkSendMeta also checks the URL and visibility, so a result for a link
                // that was replaced or closed meanwhile is skipped.
                if (meta != null) ApplyLinkSendMeta(url, meta);

                if (_linkSendThumb == null &&
                    !string.IsNullOrWhiteSpace(meta?.ThumbnailUrl))
                {
                    thumb = await Task.Run(() =>
                        LinkThumbFetcher.TryLoadAsync(url, meta.ThumbnailUrl));
                    if (gen != _linkSendPreviewGen) return;
                    if (thumb != null)
                        ApplyLinkSendThumb(url, LinkThumbFetcher.MaybeCropPortrait(url, thumb));
                }
            }

            if (gen != _linkSendPreviewGen) return;
            StopMediaSendSpinner();
            // With neither a thumbnail nor a title the hint shows an error; with a thumbnail but
            // no title it is blanked; with a title, the text ApplyLinkSendMeta put there stays.
            if (_linkSendThumb == null && string.IsNullOrEmpty(_linkSendTitle))
                TxtMediaSendHint.Text = MediaLoadErrorCodes.FormatUi(5);
            else if (string.IsNullOrEmpty(_linkSendTitle))
                TxtMediaSendHint.Text = "";
        }
        catch
        {
            // Only the current generation touches the UI, so a failure in a stale load can't stop
            // a newer preview's spinner.
            if (gen == _linkSendPreviewGen)
            {
                StopMediaSendSpinner();
                TxtMediaSendHint.Text = "";
            }
        }
    }

    /// <summary>
    /// Waits for both sources and prefers a titled local result, then a titled server result, then
    /// whichever non-null one exists, local first. For example, local metadata with an empty title
    /// and server metadata titled "X" give the server's result; with both failed the overlay is
    /// left as it is.
    /// </summary>
    private async Task LoadLinkMetaIntoOverlayAsync(string url, int gen)
    {
        try
        {
            var meta = await Task.Run<MarketLinkPreviewInfo>(async () =>
            {
                var local = LinkMetaClient.TryFetchAsync(url);
                var server = _market.GetLinkPreviewAsync(url);
                // WhenAll rethrows a failure; the checks below read each source on its own.
                try { await Task.WhenAll(local, server).ConfigureAwait(false); }
                catch { }
                var localMeta = local.IsCompletedSuccessfully ? local.Result : null;
                var serverMeta = server.IsCompletedSuccessfully ? server.Result : null;
                if (localMeta != null && !string.IsNullOrWhiteSpace(localMeta.Title))
                    return localMeta;
                if (serverMeta != null && !string.IsNullOrWhiteSpace(serverMeta.Title))
                    return serverMeta;
                return localMeta ?? serverMeta;
            }).ConfigureAwait(true);
            if (gen != _linkSendPreviewGen || meta == null) return;
            ApplyLinkSendMeta(url, meta);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The ordinal URL match and the visibility check reject late metadata for an earlier link or a
    /// closed overlay.
    /// </summary>
    private void ApplyLinkSendMeta(string url, MarketLinkPreviewInfo meta)
    {
        if (meta == null) return;
        if (!string.Equals(_mediaSendLinkUrl, url, StringComparison.Ordinal) ||
            MediaSendOverlay.Visibility != Visibility.Visible) return;
        _linkSendProvider = meta.Provider;
        _linkSendTitle = meta.Title ?? "";
        _linkSendAuthor = meta.Author ?? "";
        _linkSendDurationSec = meta.DurationSec;
        _linkSendCanPlay = meta.CanPlay;

        // Only a non-empty title is remembered in the local cache and shown. Its width is the box
        // width minus 24, but at least 120: a 400-wide box gives 376, and a 100-wide box gives
        // 120.
        if (!string.IsNullOrEmpty(_linkSendTitle))
        {
            LinkMediaLocalCache.RememberTitle(url, _linkSendTitle);
            TxtMediaSendLinkTitle.Text = _linkSendTitle;
            TxtMediaSendLinkTitle.Visibility = Visibility.Visible;
            TxtMediaSendLinkTitle.MaxWidth = Math.Max(120, MediaSendVideoBox.Width - 24);
            TxtMediaSendHint.Text = _linkSendTitle;
        }
    }

    /// <summary>
    /// Accepts only a bitmap with a positive pixel width. URLs detected as vertical-platform links
    /// get a fixed box and the portrait reference size whatever the image's shape; other links size
    /// the box from the bitmap's pixels.
    /// </summary>
    private void ApplyLinkSendThumb(string url, ImageSource thumb)
    {
        if (thumb == null) return;
        if (!string.Equals(_mediaSendLinkUrl, url, StringComparison.Ordinal) ||
            MediaSendOverlay.Visibility != Visibility.Visible) return;

        thumb = LinkThumbFetcher.MaybeCropPortrait(url, thumb);
        if (thumb is not System.Windows.Media.Imaging.BitmapSource bmp || bmp.PixelWidth <= 0) return;

        StopMediaSendSpinner();
        ImgMediaSendVideoPoster.Source = thumb;
        _linkSendThumb = thumb;
        if (VideoPosterHelper.IsVerticalPlatformUrl(url))
        {
            var box = VideoPosterHelper.FitLinkPreviewBox(url);
            MediaSendVideoBox.Width = box.Width;
            MediaSendVideoBox.Height = box.Height;
            _linkSendNaturalW = VideoPosterHelper.PortraitRefW;
            _linkSendNaturalH = VideoPosterHelper.PortraitRefH;
        }
        else
        {
            _linkSendNaturalW = bmp.PixelWidth;
            _linkSendNaturalH = bmp.PixelHeight;
            var box = VideoPosterHelper.FitLinkPreviewBox(url, bmp.PixelWidth, bmp.PixelHeight);
            MediaSendVideoBox.Width = box.Width;
            MediaSendVideoBox.Height = box.Height;
        }
        // The box may have changed size, so the title's width limit is worked out again.
        if (!string.IsNullOrEmpty(_linkSendTitle))
            TxtMediaSendLinkTitle.MaxWidth = Math.Max(120, MediaSendVideoBox.Width - 24);
    }

    /// <summary>
    /// Stop before Begin restarts the spin from the start instead of leaving a running storyboard
    /// as it is; if the resource is missing, only the visibility changes.
    /// </summary>
    private void StartMediaSendSpinner()
    {
        MediaSendSpinner.Visibility = Visibility.Visible;
        if (Resources["MediaSendSpinnerSpin"] is Storyboard sb)
        {
            sb.Stop();
            sb.Begin();
        }
    }

    private void StopMediaSendSpinner()
    {
        if (Resources["MediaSendSpinnerSpin"] is Storyboard sb)
            sb.Stop();
        MediaSendSpinner.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The generation bump invalidates loaders still running. The field is cleared before the
    /// result is set, so a caller that resumes later finds no pending task, and TrySetResult makes
    /// a repeat completion harmless.
    /// </summary>
    private void CancelPendingLinkSend()
    {
        _linkSendPreviewGen++;
        var tcs = _linkSendTcs;
        _linkSendTcs = null;
        tcs?.TrySetResult(null);
    }

    /// <summary>
    /// The box is resized only for positive dimensions, so a capture without them keeps the default
    /// box; a failure still stops the spinner.
    /// </summary>
    private async Task LoadMediaSendVideoPosterAsync(string path)
    {
        try
        {
            var (poster, nw, nh) = await VideoPosterHelper.TryCaptureAsync(path);
            // Dropped if another file was chosen or the overlay was closed while the capture ran.
            if (_mediaSendPath != path || MediaSendOverlay.Visibility != Visibility.Visible) return;

            StopMediaSendSpinner();
            if (nw > 0 && nh > 0)
            {
                var box = VideoPosterHelper.FitBox(nw, nh);
                MediaSendVideoBox.Width = box.Width;
                MediaSendVideoBox.Height = box.Height;
            }

            if (poster != null)
                ImgMediaSendVideoPoster.Source = poster;
        }
        catch
        {
            StopMediaSendSpinner();
        }
    }

    /// <summary>
    /// With a positive duration the meta line reads as the duration, a spaced middle dot, then the
    /// size; a zero or missing duration leaves only the size shown when the overlay opened.
    /// </summary>
    private async Task LoadMediaSendAudioMetaAsync(string path, long sizeBytes)
    {
        try
        {
            var duration = await VideoPosterHelper.TryGetDurationAsync(path);
            if (_mediaSendPath != path || MediaSendOverlay.Visibility != Visibility.Visible) return;

            var sizeText = FormatAttachmentSize(sizeBytes);
            if (duration is { TotalSeconds: > 0 } ts)
                TxtMediaSendAudioMeta.Text = FormatMediaDuration(ts) + "  ·  " + sizeText;
            else
                TxtMediaSendAudioMeta.Text = sizeText;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clearing the path and link URL makes every Apply and loader guard reject results still
    /// arriving, and CancelPendingLinkSend at the end resolves a waiting link caller with null.
    /// </summary>
    private void HideMediaSendOverlay()
    {
        StopMediaSendSpinner();
        HideMarketOverlay(MediaSendOverlay);
        _mediaSendPath = null;
        _mediaSendLinkUrl = null;
        ImgMediaSendPreview.Source = null;
        ImgMediaSendVideoPoster.Source = null;
        GifMediaSendPreview.Stop();
        GifMediaSendPreview.Visibility = Visibility.Collapsed;
        ImgMediaSendPreview.Visibility = Visibility.Visible;
        TxtMediaSendCaption.Text = "";
        TxtMediaSendLinkTitle.Visibility = Visibility.Collapsed;
        TxtMediaSendLinkHost.Visibility = Visibility.Collapsed;
        CancelPendingLinkSend();
    }

    private void MediaSendOverlay_Backdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        HideMediaSendOverlay();
        e.Handled = true;
    }

    /// <summary>
    /// Marks clicks on the card handled so they stop routing upward and do not reach any ancestor
    /// handler, such as one that closes the overlay.
    /// </summary>
    private void MediaSendCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => e.Handled = true;
}
