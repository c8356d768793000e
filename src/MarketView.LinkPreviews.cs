/*
 * Runs the chat's image lightbox, loads image and link previews into message rows, plays link
 * media, and sets how consecutive messages are grouped. LoadMediaPreviewsAsync loads image
 * previews one at a time, then fetches link titles and thumbnails concurrently. Results are
 * written to each MessageVm through the Dispatcher, and the list is pinned to the bottom while
 * _stickToBottom is set. Playback goes from PlayLinkMediaAsync to TryActivateInlineLinkEmbedAsync,
 * which calls ScrollMediaFullyIntoChatAsync and falls back to ShowLinkEmbedPopout when the player
 * cannot be shown whole in the feed. The viewer's zoom state (_imageViewerZoom,
 * _imageViewerFitScale) and _suppressScrollHandler are shared with the rest of the view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GarviRia.Operator.Services;
using GarviRia.Operator.UI.Browser;

namespace GarviRia.Operator.UI
{
    public partial class MarketView : UserControl, IDisposable
    {
        /// <summary>
        /// Reads the first frame's pixel size without decoding or caching the image. Any failure,
        /// such as a missing file, an unsupported format or an empty frame list, returns false, and
        /// true requires both sizes to be positive.
        /// </summary>
        private static bool TryGetImagePixelSize(string path, out double width, out double height)
        {
            // The out values are zeroed before anything can fail, so every false result reports
            // 0×0.
            width = height = 0;
            try
            {
                // Path.GetFullPath turns a relative path into an absolute one, because this Uri
                // constructor needs an absolute URI.
                var dec = System.Windows.Media.Imaging.BitmapDecoder.Create(
                    new Uri(Path.GetFullPath(path)),
                    System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation
                    | System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile,
                    System.Windows.Media.Imaging.BitmapCacheOption.None);
                if (dec.Frames.Count == 0)
                {
                    return false;
                }

                width = dec.Frames[0].PixelWidth;
                height = dec.Frames[0].PixelHeight;
                return width > 0 && height > 0;
            }
            catch
            {
                return false;
            }
        }

        private void HideImageViewer()
        {
            // The early return makes hiding idempotent, so the close button, Escape and a backdrop
            // click can all call it without redoing the teardown.
            if (ImageViewerOverlay.Visibility != Visibility.Visible)
            {
                return;
            }

            ImageViewerOverlay.Visibility = Visibility.Collapsed;
            // This runs right after the overlay is collapsed, so it sees the overlay hidden.
            SyncChatHwndAirspace();
            GifImageViewer.Stop();
            GifImageViewer.ExitLightboxMode();
            GifImageViewer.Visibility = Visibility.Collapsed;
            ImgImageViewer.Source = null;
            ImgImageViewer.Visibility = Visibility.Collapsed;
            // Setting NaN restores auto sizing, so the next image isn't held to the previous
            // image's explicit size.
            ImgImageViewer.Width = double.NaN;
            ImgImageViewer.Height = double.NaN;
            ImageViewerStage.Width = double.NaN;
            ImageViewerStage.Height = double.NaN;
            // Both the zoom and the fit factor go back to 1, so the next image starts from an
            // unzoomed, unpanned state.
            ResetImageViewerTransform();
        }

        private void ResetImageViewerTransform()
        {
            // The rendered scale is _imageViewerFitScale * _imageViewerZoom (see ApplyTotalScale),
            // so both factors must be reset together with the translation.
            _imageViewerZoom = 1.0;
            _imageViewerFitScale = 1.0;
            ImageViewerScale.ScaleX = 1;
            ImageViewerScale.ScaleY = 1;
            ImageViewerTranslate.X = 0;
            ImageViewerTranslate.Y = 0;
        }

        private void ImageViewerClose_Click(object sender, RoutedEventArgs e)
        {
            HideImageViewer();
            e.Handled = true;
        }

        private void ImageViewer_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Because this is a Preview (tunnelling) event, Escape is caught before focused child
            // elements can handle it.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                HideImageViewer();
                e.Handled = true;
            }
        }

        private void ImageViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (ImageViewerOverlay.Visibility != Visibility.Visible)
            {
                return;
            }

            // Zoom is anchored at the cursor. The point under the cursor is mapped into stage
            // coordinates before scaling and back to overlay coordinates after it, and the
            // translation is shifted by the difference. For example, if that point lands 30 px
            // right of the cursor after scaling, Translate.X drops by 30.
            var pos = e.GetPosition(ImageViewerOverlay);
            // Each notch multiplies or divides by 1.15 whatever the size of Delta, so 1.0 becomes
            // 1.15 going up and about 0.87 going down.
            var step = e.Delta > 0 ? 1.15 : 1 / 1.15;
            var prevZoom = _imageViewerZoom;
            var next = Math.Clamp(prevZoom * step, ImageViewerMinZoom, ImageViewerMaxZoom);
            // At a clamp limit the new value equals the old one. The wheel is still marked
            // handled, so it is not passed on to other handlers.
            if (Math.Abs(next - prevZoom) < 1e-9)
            {
                e.Handled = true;
                return;
            }

            Point local;
            try
            {
                // TransformToDescendant throws when the stage is not a descendant of the overlay.
                // In that case the zoom is applied without anchoring.
                local = ImageViewerOverlay.TransformToDescendant(ImageViewerStage).Transform(pos);
            }
            catch
            {
                ApplyTotalScale(next);
                e.Handled = true;
                return;
            }

            ApplyTotalScale(next);

            try
            {
                // The same stage-local point is mapped back after the scale change, which shows
                // how far it moved on screen.
                var after = ImageViewerStage.TransformToAncestor(ImageViewerOverlay).Transform(local);
                ImageViewerTranslate.X += pos.X - after.X;
                ImageViewerTranslate.Y += pos.Y - after.Y;
            }
            catch
            {
                // ignore
            }

            e.Handled = true;
        }

        /// <summary>Устанавливает общий коэффициент масштабирования (подгонка * ручной зум).</summary>
        private void ApplyTotalScale(double userZoom)
        {
            // The manual zoom is stored apart from the fit factor. For example, with a fit of 0.5
            // and a user zoom of 2, the effective scale is 1.
            _imageViewerZoom = userZoom;
            var k = _imageViewerFitScale * _imageViewerZoom;
            ImageViewerScale.ScaleX = k;
            ImageViewerScale.ScaleY = k;
        }

        private void ImageViewer_Root_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A backdrop click closes the viewer. The walk goes up from the clicked element, and a
            // hit on the stage or on any button leaves the viewer open, so the image itself and
            // buttons such as close keep their own behaviour.
            if (e.OriginalSource is DependencyObject dep)
            {
                for (DependencyObject? scan = dep; scan != null; scan = System.Windows.Media.VisualTreeHelper.GetParent(scan))
                {
                    if (ReferenceEquals(scan, ImageViewerStage))
                    {
                        return;
                    }

                    if (scan is System.Windows.Controls.Primitives.ButtonBase)
                    {
                        return;
                    }
                }
            }

            HideImageViewer();
            e.Handled = true;
        }

        private void ImageViewer_Content_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The press is marked handled so handlers later on the bubbling route don't get it,
            // and keyboard focus moves to the overlay.
            e.Handled = true;
            ImageViewerOverlay.Focus();
        }

        private async Task LoadMediaPreviewsAsync(IEnumerable<MessageVm> messages)
        {
            // The sequence is materialized once, so it isn't enumerated a second time by the link
            // query below.
            var list = messages as IList<MessageVm> ?? messages.ToList();
            // Image previews are awaited one by one. ConfigureAwait(true) keeps the continuations
            // on the UI context, which the scrolling and _stickToBottom reads need.
            foreach (var vm in list)
            {
                await EnsureMediaPreviewAsync(vm).ConfigureAwait(true);
            }

            // ToArray starts every link-meta task before WhenAll awaits them, so the fetches
            // overlap.
            var linkTasks = list
                .Where(m => m.IsLinkPreview)
                .Select(EnsureLinkMetaAsync)
                .ToArray();
            if (linkTasks.Length > 0)
            {
                await Task.WhenAll(linkTasks).ConfigureAwait(true);
            }

            // A final scroll runs after all previews, because new images and thumbnails change row
            // heights.
            if (_stickToBottom)
            {
                await ScrollMessagesToEndAfterLayoutAsync();
            }
        }

        private async Task EnsureMediaPreviewAsync(MessageVm vm)
        {
            // Rows that aren't image attachments, rows with no relative file path and calls
            // without a market service are skipped. Rows that already have a preview return at
            // once, so repeated calls are cheap.
            if (_market == null || !vm.IsImageFile || string.IsNullOrEmpty(vm.FileRel))
            {
                return;
            }

            if (vm.MediaPreview != null)
            {
                return;
            }

            try
            {
                // The cached local file is preferred. The attachment is fetched through
                // EnsureLocalAttachmentAsync only when that path is empty or the file is gone.
                var local = vm.LocalMediaPath;
                if (string.IsNullOrEmpty(local) || !File.Exists(local))
                {
                    local = await _market.EnsureLocalAttachmentAsync(vm.FileRel, vm.FileName);
                }

                // The check is repeated because the fetch may return an empty path or one that
                // doesn't exist.
                if (string.IsNullOrEmpty(local) || !File.Exists(local))
                {
                    return;
                }

                ImageSource? img;
                // Either the local path or the original file name being a GIF is enough, and then
                // only the first frame is loaded as a still preview.
                if (ChatImagePreview.IsGifName(local) || ChatImagePreview.IsGifName(vm.FileName))
                {
                    img = ChatImagePreview.LoadFirstFrame(local);
                }
                else
                {
                    img = AvatarHelper.LoadLocalImage(local, 640);
                }

                if (img == null)
                {
                    return;
                }

                // The property is set through the Dispatcher so the bound MediaPreview changes on
                // the UI thread.
                await Dispatcher.InvokeAsync(() => vm.MediaPreview = img);

                if (_stickToBottom)
                {
                    await ScrollMessagesToEndAfterLayoutAsync();
                }
            }
            catch (Exception)
            {
            }
        }

        private async Task EnsureLinkMetaAsync(MessageVm vm)
        {
            if (!vm.IsLinkPreview || string.IsNullOrEmpty(vm.LinkUrl))
            {
                return;
            }

            // Group invites, whether already flagged or recognized from the URL, are handled by
            // EnsureGroupInviteAsync instead of a title and thumbnail fetch.
            if (vm.IsGroupInvite || MessageVm.TryParseGroupInviteUrl(vm.LinkUrl, out _))
            {
                await EnsureGroupInviteAsync(vm).ConfigureAwait(true);
                return;
            }

            var hasTitle = !string.IsNullOrEmpty(vm.LinkTitle);
            var hasThumb = vm.LinkThumb != null;
            // Only the missing parts are fetched. For example, with a title present and no
            // thumbnail, tTitle is a completed task and only FillLinkThumbAsync does any work.
            if (hasTitle && hasThumb)
            {
                return;
            }

            // Links that can't play and whose guessed provider is "other" get no metadata fetch at
            // all.
            if (!vm.LinkCanPlay
                && MessageVm.GuessLinkProvider(vm.LinkHost, vm.LinkUrl) == "other")
            {
                return;
            }

            var url = vm.LinkUrl;
            var tTitle = string.IsNullOrEmpty(vm.LinkTitle) ? FillLinkTitleAsync(vm, url) : Task.CompletedTask;
            var tThumb = vm.LinkThumb == null ? FillLinkThumbAsync(vm, url) : Task.CompletedTask;

            try
            {
                // Both helpers catch their own exceptions, and this catch is a second guard around
                // the combined await.
                await Task.WhenAll(tTitle, tThumb).ConfigureAwait(true);
            }
            catch (Exception)
            {
            }
        }

        private async Task EnsureGroupInviteAsync(MessageVm vm)
        {
            // The method returns early when the card is already filled, so repeated calls don't
            // refetch the group.
            if (_market == null || vm.GroupInviteItem != null)
            {
                return;
            }

            // A code parsed from the URL wins, and the stored GroupInviteCode is used only when
            // parsing gives nothing. If neither source has a code, nothing is fetched.
            if (!MessageVm.TryParseGroupInviteUrl(vm.LinkUrl, out var code)
                && string.IsNullOrEmpty(vm.GroupInviteCode))
            {
                return;
            }

            if (string.IsNullOrEmpty(code))
            {
                code = vm.GroupInviteCode;
            }

            try
            {
                // A fresh list-item model is built from the server's group. A matching item
                // already in the chat list, if there is one, is kept to share media with.
                var (g, isMember) = await _market.GetGroupByInviteAsync(code!);
                var listItem = FindGroupItem(g.Id);
                var item = ChatListItemVm.FromGroup(g, _login);
                // When the new item has no last-message preview, the group description is passed
                // to SetLastActivity so the card has some text.
                if (string.IsNullOrWhiteSpace(item.LastPreview) && !string.IsNullOrWhiteSpace(g.Description))
                {
                    item.SetLastActivity("", g.Description, _login);
                }

                if (listItem != null)
                {
                    // Media that is already loaded moves from the existing list item to the new
                    // item, so the card can show it without waiting. Later the copy runs the other
                    // way.
                    CopyGroupMediaVisuals(listItem, item);
                }
                else
                {
                    TryAdoptSharedGroupMedia(item);
                }

                // Сначала показать карточку — медиа догружается в превью.
                await Dispatcher.InvokeAsync(() => vm.ApplyGroupInvite(item, isMember));
                // After loading, the images are copied back to the existing list item on the UI
                // thread, or stored by their relative paths through RememberGroupMediaLocal when
                // there is no list item.
                await LoadGroupMediaAsync(item).ConfigureAwait(true);
                if (listItem != null)
                {
                    await Dispatcher.InvokeAsync(() => CopyGroupMediaVisuals(item, listItem));
                }
                else
                {
                    RememberGroupMediaLocal(item.IconRel, item.IconLocalPath, item.AvatarImage);
                    RememberGroupMediaLocal(item.BgRel, item.BgLocalPath, item.BackgroundImage);
                }
            }
            catch (Exception)
            {
            }
        }

        private async Task FillLinkTitleAsync(MessageVm vm, string url)
        {
            try
            {
                // The title source is chosen in order: local cache, then LinkMetaClient, then the
                // market server when no title came back.
                var cached = LinkMediaLocalCache.TryGetTitle(url);
                if (!string.IsNullOrWhiteSpace(cached))
                {
                    await Dispatcher.InvokeAsync(() =>
                        vm.ApplyLinkMeta(null, cached, null, null, vm.LinkCanPlay, null, 0, 0));
                    return;
                }

                // Task.Run starts the fetch on the thread pool, so any synchronous part of it
                // stays off the UI thread.
                var meta = await Task.Run(() => LinkMetaClient.TryFetchAsync(url)).ConfigureAwait(true);
                // The server result replaces the local one when it has a title, or when the local
                // fetch returned nothing at all.
                if (meta == null || string.IsNullOrWhiteSpace(meta.Title))
                {
                    if (_market != null)
                    {
                        try
                        {
                            var serverMeta = await _market.GetLinkPreviewAsync(url).ConfigureAwait(true);
                            if (serverMeta != null && !string.IsNullOrWhiteSpace(serverMeta.Title))
                            {
                                meta = serverMeta;
                            }
                            else if (meta == null)
                            {
                                meta = serverMeta;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                var title = meta?.Title;
                if (string.IsNullOrWhiteSpace(title))
                {
                    // Author stands in for a missing title. For example, if the local fetch gives
                    // no title but Author "X" and the server returns null, "X" becomes the title.
                    title = meta?.Author;
                }

                if (string.IsNullOrWhiteSpace(title))
                {
                    return;
                }

                var author = meta?.Author;
                var provider = meta?.Provider;
                var dur = meta?.DurationSec;
                // CanPlay from the metadata wins, and the row's current value is kept when there
                // is no metadata.
                var canPlay = meta?.CanPlay ?? vm.LinkCanPlay;
                await Dispatcher.InvokeAsync(() =>
                    vm.ApplyLinkMeta(provider, title, author, dur, canPlay, null, 0, 0));
                // Only a non-empty title is written to the cache, after it has been applied to the
                // row.
                LinkMediaLocalCache.RememberTitle(url, title);
            }
            catch (Exception)
            {
            }
        }

        private async Task FillLinkThumbAsync(MessageVm vm, string url)
        {
            try
            {
                ImageSource? bmp = null;
                // A cached thumbnail file is tried first. If there is no cached path, or the image
                // fails to load, the thumbnail is fetched on the thread pool.
                var thumbPath = LinkMediaLocalCache.TryGetThumbPath(url);
                if (thumbPath != null)
                {
                    bmp = AvatarHelper.LoadLocalImage(thumbPath, 640);
                }

                bmp ??= await Task.Run(() => LinkThumbFetcher.TryLoadAsync(url, null, 480)).ConfigureAwait(true);

                // MaybeCropPortrait gets whatever came back, possibly null, and the null check
                // comes after it.
                bmp = LinkThumbFetcher.MaybeCropPortrait(url, bmp);

                if (bmp == null)
                {
                    return;
                }

                // The final image is captured in its own local for the Dispatcher lambda.
                var painted = bmp;
                await Dispatcher.InvokeAsync(() =>
                {
                    var w = 0;
                    var h = 0;
                    // Pixel sizes are read only from a BitmapSource, and any other ImageSource
                    // passes 0×0.
                    if (painted is System.Windows.Media.Imaging.BitmapSource src)
                    {
                        w = src.PixelWidth;
                        h = src.PixelHeight;
                    }

                    vm.ApplyLinkMeta(null, null, null, null, vm.LinkCanPlay, painted, w, h);
                });

                if (_stickToBottom)
                {
                    await ScrollMessagesToEndAfterLayoutAsync();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The link opens through the OS shell (UseShellExecute). A failure is shown in an error
        /// dialog and does not throw.
        /// </summary>
        private void LinkPreview_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not MessageVm vm)
            {
                return;
            }

            var url = vm.LinkUrl;
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            // The click is marked handled only once there is a URL to open, so clicks on rows
            // without one keep routing.
            e.Handled = true;

            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show(Window.GetWindow(this), ex.Message, Loc.Get("StrErrorTitle"));
            }
        }

        private void LinkPoster_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The click is marked handled before any checks, so a poster click never reaches the
            // card's open-link handler further up.
            e.Handled = true;
            if (sender is not FrameworkElement fe || fe.Tag is not MessageVm vm)
            {
                return;
            }

            // Playback runs in the background without blocking the event.
            _ = PlayLinkMediaAsync(vm);
        }

        private async void LinkPlay_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not FrameworkElement fe || fe.Tag is not MessageVm vm)
            {
                return;
            }

            await PlayLinkMediaAsync(vm);
        }

        private async Task PlayLinkMediaAsync(MessageVm vm)
        {
            // The method does nothing while the link is still resolving, so repeated clicks don't
            // start a second activation.
            if (string.IsNullOrEmpty(vm.LinkUrl) || vm.LinkResolving)
            {
                return;
            }

            vm.ClearLinkLoadError();
            // A provider stored in the model wins, and otherwise one is guessed from the host and
            // URL.
            var provider = string.IsNullOrWhiteSpace(vm.LinkProvider)
                ? MessageVm.GuessLinkProvider(vm.LinkHost, vm.LinkUrl)
                : vm.LinkProvider;
            var canEmbed = MessageVm.IsPlayableLinkProvider(provider);

            if (canEmbed)
            {
                // A guessed provider is recorded with canPlay true, while the existing title,
                // author and thumbnail are kept.
                if (string.IsNullOrWhiteSpace(vm.LinkProvider))
                {
                    vm.ApplyLinkMeta(provider, vm.LinkTitle, vm.LinkAuthor, null, true, vm.LinkThumb, 0, 0);
                }

                // Every other row's inline embed is turned off first, so among _messages only this
                // row can hold an active player.
                foreach (var row in _messages)
                {
                    if (!ReferenceEquals(row, vm) && row.LinkEmbedActive)
                    {
                        row.SetLinkEmbedActive(false);
                    }
                }

                // A false result means the player went to a pop-out window or couldn't be
                // activated in the feed, so the scroll-to-end is skipped.
                if (!await TryActivateInlineLinkEmbedAsync(vm).ConfigureAwait(true))
                {
                    return;
                }

                if (_stickToBottom)
                {
                    await ScrollMessagesToEndAfterLayoutAsync();
                }

                return;
            }

            // Links from providers that can't be embedded open outside the app.
            BrowserEnvironment.OpenExternal(vm.LinkUrl);
        }

        /// <summary>
        /// Плеер сразу под карточкой в ленте. Если видео выше области чата —
        /// отдельное окно (без прыжка по прокрутке).
        /// </summary>
        private async Task<bool> TryActivateInlineLinkEmbedAsync(MessageVm vm)
        {
            // needH is the poster plus the player chrome plus 8 px. A host height of 40 or less is
            // treated as not yet measured and never forces the pop-out. For example, a 360 px
            // poster in a 300 px host goes straight to the pop-out window.
            var sv = EnsureMessageScroll();
            var hostH = ChatMessagesHost?.ActualHeight ?? 0;
            var needH = vm.LinkPosterHeight + MessageVm.LinkEmbedChromeHeight + 8;
            if (hostH > 40 && needH > hostH)
            {
                ShowLinkEmbedPopout(vm, fullscreen: false);
                return false;
            }

            // A deadline 1500 ms from now is set just before the embed turns on.
            _embedActivateGraceUntil = Environment.TickCount64 + 1500;
            vm.SetLinkEmbedActive(true);
            await ScrollMediaFullyIntoChatAsync(vm).ConfigureAwait(true);
            // If the row has no realized container after scrolling, for example because it was
            // virtualized away, activation is undone and the pop-out is used.
            if (!(MessageList.ItemContainerGenerator.ContainerFromItem(vm) is FrameworkElement))
            {
                vm.SetLinkEmbedActive(false);
                ShowLinkEmbedPopout(vm, fullscreen: false);
                return false;
            }

            // The empty calls at Loaded and then Render priority let pending layout and render
            // work for the new player finish before it is measured.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);

            // Up to three scroll passes are made. The loop stops early once the player is fully
            // inside both the host and the viewport (4 px margin), or while it is still under 16
            // px tall and so not laid out.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                if (MessageList.ItemContainerGenerator.ContainerFromItem(vm) is not FrameworkElement frLoop)
                {
                    break;
                }

                var mediaLoop = FindVisualChild<GarviRia.Operator.UI.Browser.LinkEmbedView>(frLoop) ?? frLoop;
                if (mediaLoop.ActualHeight < 16
                    || (ChatMessagesHost != null && IsFullyInsideHost(mediaLoop, ChatMessagesHost)
                        && (sv == null || IsFullyInScrollViewport(mediaLoop, sv, 4))))
                {
                    break;
                }

                await ScrollMediaFullyIntoChatAsync(vm).ConfigureAwait(true);
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            }

            // A final check runs after the loop. If the player still sticks out and couldn't fit
            // anyway, it moves to the pop-out window, and otherwise one last scroll is tried.
            if (MessageList.ItemContainerGenerator.ContainerFromItem(vm) is FrameworkElement fr2)
            {
                var media = FindVisualChild<GarviRia.Operator.UI.Browser.LinkEmbedView>(fr2) ?? fr2;
                if (media.ActualHeight >= 16 && ChatMessagesHost != null
                    && (!IsFullyInsideHost(media, ChatMessagesHost) || (sv != null && !IsFullyInScrollViewport(media, sv, 4))))
                {
                    if (hostH > 40 && needH > hostH)
                    {
                        vm.SetLinkEmbedActive(false);
                        ShowLinkEmbedPopout(vm, fullscreen: false);
                        return false;
                    }

                    await ScrollMediaFullyIntoChatAsync(vm).ConfigureAwait(true);
                }
            }

            // After 1600 ms, a little past the 1500 ms deadline, off-screen embeds are turned off,
            // but only if this row is still active.
            _ = Dispatcher.BeginInvoke(async () =>
            {
                await Task.Delay(1600).ConfigureAwait(true);
                if (vm.LinkEmbedActive)
                {
                    DeactivateOffscreenLinkEmbeds();
                }
            }, DispatcherPriority.Background);
            return true;
        }

        /// <summary>Медиа целиком между верхним и нижним краем видимой области чата.</summary>
        private bool IsFullyInScrollViewport(
            FrameworkElement media,
            System.Windows.Controls.ScrollViewer? sv,
            double margin = 0)
        {
            // Without a scroll viewer or host this reports false.
            if (sv == null || ChatMessagesHost == null)
            {
                return false;
            }

            try
            {
                // The bounds are measured in scroll-viewer coordinates with a minimum size of 1×1.
                // The allowed band is from 8 + margin to max(24, viewport − 8 − margin), so margin
                // 4 in a 500 px viewport allows 12 to 488.
                var b = media.TransformToAncestor(sv)
                    .TransformBounds(new Rect(0, 0, Math.Max(1, media.ActualWidth), Math.Max(1, media.ActualHeight)));
                var top = 8 + margin;
                var bottom = Math.Max(24, sv.ViewportHeight - 8 - margin);
                return b.Top >= top && b.Bottom <= bottom;
            }
            catch
            {
                // When the transform fails, for example when the element isn't under the viewer,
                // the result falls back to host containment only.
                return IsFullyInsideHost(media, ChatMessagesHost);
            }
        }

        /// <summary>
        /// Поднимает ленту так, чтобы ВЕСЬ плеер (низ 16:9 + кнопки) был виден в чате.
        /// </summary>
        private async Task<bool> ScrollMediaFullyIntoChatAsync(MessageVm vm)
        {
            // ScrollIntoView first realizes the row's container. Then up to five passes measure
            // the player and adjust the offset, with the dispatcher waits letting each new offset
            // take effect before the next measurement.
            var sv = EnsureMessageScroll();
            if (sv == null || ChatMessagesHost == null)
            {
                return false;
            }

            MessageList.ScrollIntoView(vm);
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);

            for (var attempt = 0; attempt < 5; attempt++)
            {
                if (MessageList.ItemContainerGenerator.ContainerFromItem(vm) is not FrameworkElement item)
                {
                    return false;
                }

                // The player probe is the embed view or an element about the poster's height.
                // Until the embed is active, LinkEmbedChromeHeight is added below the probe,
                // because the player's controls will need that space.
                var mediaRoot = FindLinkMediaProbe(item, vm);
                var mediaForHeight = mediaRoot ?? item;
                if (mediaForHeight.ActualHeight < 8)
                {
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
                    continue;
                }

                double delta;
                try
                {
                    var mediaBounds = mediaForHeight
                        .TransformToAncestor(sv)
                        .TransformBounds(new Rect(0, 0,
                            Math.Max(1, mediaForHeight.ActualWidth),
                            Math.Max(1, mediaForHeight.ActualHeight)));
                    var mediaBottom = mediaBounds.Bottom;
                    if (!vm.LinkEmbedActive && mediaRoot != null)
                    {
                        mediaBottom += MessageVm.LinkEmbedChromeHeight;
                    }

                    var totalH = Math.Max(
                        mediaForHeight.ActualHeight + (!vm.LinkEmbedActive && mediaRoot != null ? MessageVm.LinkEmbedChromeHeight : 0),
                        vm.LinkPosterHeight + MessageVm.LinkEmbedChromeHeight);
                    var viewportH = sv.ViewportHeight;
                    const double pad = 6;

                    // A player taller than the viewport is aligned by its bottom edge. Otherwise
                    // the top is pulled down to 6 px, or the bottom is pulled up. For example,
                    // with viewport 400, top 150, bottom 450 and totalH 300, delta is 450 − 394 =
                    // 56.
                    if (totalH + 12 > viewportH)
                    {
                        delta = mediaBottom - (viewportH - pad);
                    }
                    else if (mediaBounds.Top < pad)
                    {
                        delta = mediaBounds.Top - pad;
                    }
                    else if (mediaBottom > viewportH - pad)
                    {
                        delta = mediaBottom - (viewportH - pad);
                    }
                    else
                    {
                        return true;
                    }
                }
                catch
                {
                    // Failing to map the bounds counts as done, so the caller isn't stuck
                    // retrying.
                    return true;
                }

                if (Math.Abs(delta) < 2)
                {
                    return true;
                }

                // The target is clamped to [0, ScrollableHeight]. Changes under 2 px in delta, or
                // under 1 px in the clamped offset, count as settled.
                var target = Math.Clamp(
                    sv.VerticalOffset + delta,
                    0,
                    Math.Max(0, sv.ScrollableHeight));
                if (Math.Abs(target - sv.VerticalOffset) < 1)
                {
                    return true;
                }

                // The flag is raised only around this programmatic scroll, and finally lowers it
                // even if the scroll or the layout pass throws.
                _suppressScrollHandler = true;
                try
                {
                    sv.ScrollToVerticalOffset(target);
                    // The offset is applied, and ScrollChanged raised, in a later layout pass;
                    // running layout now keeps that inside the suppressed window.
                    sv.UpdateLayout();
                }
                finally
                {
                    _suppressScrollHandler = false;
                }

                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            }

            // When all passes are used up, the result only says whether the row's container is
            // still realized.
            return MessageList.ItemContainerGenerator.ContainerFromItem(vm) is FrameworkElement;
        }

        /// <summary>Корень плеера в ленте: LinkEmbedView или элемент с высотой медиа-слоя.</summary>
        private static FrameworkElement? FindLinkMediaProbe(FrameworkElement item, MessageVm vm)
        {
            // The embed view counts only when it is visible and taller than 8 px. Otherwise an
            // element within 12 px of the poster's height is searched for.
            var embed = FindVisualChild<GarviRia.Operator.UI.Browser.LinkEmbedView>(item);
            if (embed != null && embed.IsVisible && embed.ActualHeight > 8)
            {
                return embed;
            }

            return FindDescendantByApproxHeight(item, vm.LinkPosterHeight, 12);
        }

        private static FrameworkElement? FindDescendantByApproxHeight(
            DependencyObject root, double height, double tol)
        {
            // The whole subtree is walked depth-first. A candidate must be visible, taller than 8
            // px, within tol of the height and wider than 40 px, and the narrowest one wins. For
            // example, matching widths 600 and 420 give 420, and ties keep the first found. The
            // result is null when nothing matches.
            FrameworkElement? best = null;

            void Walk(DependencyObject node)
            {
                if (node is FrameworkElement fe && fe.IsVisible && fe.ActualHeight > 8
                    && Math.Abs(fe.ActualHeight - height) <= tol
                    && fe.ActualWidth > 40)
                {
                    if (best == null || fe.ActualWidth < best.ActualWidth)
                    {
                        best = fe;
                    }
                }

                var n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(node);
                for (var i = 0; i < n; i++)
                {
                    Walk(System.Windows.Media.VisualTreeHelper.GetChild(node, i));
                }
            }

            Walk(root);
            return best;
        }

        private void ShowLinkEmbedPopout(MessageVm vm, bool fullscreen)
        {
            // A URL that is empty after trimming opens nothing.
            var url = (vm.LinkUrl ?? "").Trim();
            if (url.Length == 0)
            {
                return;
            }

            var owner = Window.GetWindow(this);
            // The window is modeless and owned by this view's window. It is 294×504 for
            // vertical-platform URLs and 630×364 for all others.
            var w = new GarviRia.Operator.UI.Browser.LinkEmbedWindow(url, vm.LinkTitle, fullscreen)
            {
                Owner = owner,
                Width = VideoPosterHelper.IsVerticalPlatformUrl(url) ? 294 : 630,
                Height = VideoPosterHelper.IsVerticalPlatformUrl(url) ? 504 : 364,
            };
            w.Show();
        }

        private static void ApplyTelegramGrouping(IList<MessageVm> list)
        {
            var grace = TimeSpan.FromMinutes(5);
            // Each row is compared with its neighbours to find where its cluster starts and ends.
            // For example, three messages from one sender within five minutes get top margins 8, 2
            // and 2, and only the third shows an avatar.
            for (var i = 0; i < list.Count; i++)
            {
                var cur = list[i];
                var prev = i > 0 ? list[i - 1] : null;
                var next = i + 1 < list.Count ? list[i + 1] : null;

                var samePrev = prev != null && SameCluster(prev, cur, grace);
                var sameNext = next != null && SameCluster(cur, next, grace);
                var first = !samePrev;
                var last = !sameNext;

                cur.RowMargin = new Thickness(0, first ? 8 : 2, 0, 0);

                // System rows never cluster. They get uniform 14 px corners and neither an avatar
                // nor a spacer.
                if (cur.IsSystem)
                {
                    cur.ShowAvatar = false;
                    cur.ShowAvatarSpacer = false;
                    cur.BubbleCorners = new CornerRadius(14);
                    continue;
                }

                cur.ShowAvatar = last;
                // Rows without an avatar get a spacer in its place.
                cur.ShowAvatarSpacer = !last;
                cur.BubbleCorners = IncomingCorners(first, last);
            }
        }

        private static bool SameCluster(MessageVm a, MessageVm b, TimeSpan window)
        {
            // Sender names are compared ignoring case. A missing timestamp on either side still
            // counts as the same cluster.
            if (a.IsSystem || b.IsSystem)
            {
                return false;
            }

            if (!string.Equals(a.Sender, b.Sender, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (a.CreatedAt == null || b.CreatedAt == null)
            {
                return true;
            }

            // Duration() makes the gap absolute, so the order of the two rows doesn't matter. A
            // gap of 4:59 stays in the cluster and 5:01 starts a new one.
            return (b.CreatedAt.Value - a.CreatedAt.Value).Duration() <= window;
        }

        private static CornerRadius IncomingCorners(bool first, bool last)
        {
            const double big = 15;
            const double small = 6;
            // The values follow CornerRadius order: top-left, top-right, bottom-right,
            // bottom-left. The last bubble gets a square bottom-left corner and inner joins get 6
            // px. A lone bubble is 15/15/15/0 and a middle one is 6/15/15/6.
            if (first && last)
            {
                return new CornerRadius(big, big, big, 0);
            }

            if (first)
            {
                return new CornerRadius(big, big, big, small);
            }

            if (last)
            {
                return new CornerRadius(small, big, big, 0);
            }

            return new CornerRadius(small, big, big, small);
        }

        public void RefreshMessages()
        {
            // Without an active session nothing happens. Otherwise a reload runs in the background
            // with the reason "refresh".
            if (!_sessionActive)
            {
                return;
            }

            _ = HardReloadActiveChannelAsync("refresh");
        }

        public void RehydrateAvatars()
        {
            // Each hydration starts only when its collection is non-empty. The tasks aren't
            // awaited, so both run concurrently with the caller.
            if (_messages.Count > 0)
            {
                _ = HydrateAvatarsAsync(_messages);
            }

            if (_presence.Count > 0)
            {
                _ = HydratePresenceAvatarsAsync();
            }
        }
    }
}
