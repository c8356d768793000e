/*
 * Shows one chat image, either a static picture or a GIF animated from frames the control
 * composites itself. Loading the control, or setting FileRel, FileName or LocalPath once loaded,
 * runs LoadAsync. LoadAsync may call the host's ResolveLocalPath callback, and it checks the _gen
 * counter so that results from superseded loads are dropped. GIF frames are drawn onto one canvas
 * with each frame's offset and disposal applied, snapshotted, then stepped by a one-shot
 * DispatcherTimer using each frame's delay. Playback runs only while the control is near the host
 * ScrollViewer's viewport unless PlayGifFile forced it, and scrolling, resizing and visibility
 * changes re-check this.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace GarviRia.Operator.UI
{
    /// <summary>消息内图片：静态 JPG + 动图 GIF。</summary>
    public partial class ChatImagePreview : UserControl
    {
        /// <summary>
        /// FileRel, FileName and LocalPath all reload through OnSourceChanged, but only once the
        /// control is loaded.
        /// </summary>
        public static readonly DependencyProperty FileRelProperty =
            DependencyProperty.Register(nameof(FileRel), typeof(string), typeof(ChatImagePreview),
                new PropertyMetadata(null, OnSourceChanged));

        public static readonly DependencyProperty FileNameProperty =
            DependencyProperty.Register(nameof(FileName), typeof(string), typeof(ChatImagePreview),
                new PropertyMetadata(null, OnSourceChanged));

        public static readonly DependencyProperty LocalPathProperty =
            DependencyProperty.Register(nameof(LocalPath), typeof(string), typeof(ChatImagePreview),
                new PropertyMetadata(null, OnSourceChanged));

        /// <summary>
        /// Changing StaticSource does not reload; it only replaces the shown image when no
        /// animation is running.
        /// </summary>
        public static readonly DependencyProperty StaticSourceProperty =
            DependencyProperty.Register(nameof(StaticSource), typeof(ImageSource), typeof(ChatImagePreview),
                new PropertyMetadata(null, OnStaticChanged));

        /// <summary>
        /// Host-supplied resolver taking FileRel, FileName and a token. It is called only when
        /// LocalPath is missing or absent on disk, and a null result means there is nothing to
        /// show.
        /// </summary>
        public static Func<string, string, CancellationToken, Task<string?>>? ResolveLocalPath { get; set; }

        private readonly DispatcherTimer _timer = new();
        /// <summary>
        /// Fully composited, frozen frames; _delaysMs holds the matching delay for each index.
        /// </summary>
        private List<BitmapSource>? _composed;
        private List<int>? _delaysMs;
        private int _frameIndex;
        /// <summary>
        /// Bumped by every LoadAsync, PlayGifFile and Stop. A load that finishes after a newer bump
        /// discards its result.
        /// </summary>
        private int _gen;
        private bool _isGif;
        /// <summary>
        /// True while the timer chain is running; it stops ResumePlayback from starting a second
        /// chain and OnStaticChanged from overwriting frames.
        /// </summary>
        private bool _animating;
        /// <summary>
        /// Set only by PlayGifFile, so that GIF keeps animating even when scrolled out of view.
        /// </summary>
        private bool _forcePlay;
        private ScrollViewer? _hostScroll;
        private bool _scrollHooked;
        private RectangleGeometry? _rootClip;
        private const double CornerR = 8;

        public ChatImagePreview()
        {
            InitializeComponent();
            _timer.Tick += Timer_Tick;
            Loaded += UserControl_Loaded;
            Unloaded += UserControl_Unloaded;
            // Becoming visible or being resized can move the control into or out of the viewport.
            IsVisibleChanged += (_, _) => SyncPlaybackToViewport();
            SizeChanged += (_, _) =>
            {
                UpdateRootClip();
                SyncPlaybackToViewport();
            };
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            HookHostScroll();
            UpdateRootClip();
            // The first load waits until ContextIdle so layout has settled, and it is skipped if
            // the control was unloaded in the meantime.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsLoaded)
                {
                    return;
                }

                _ = LoadAsync();
            }), DispatcherPriority.ContextIdle);
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateRootClip();
        }

        /// <summary>
        /// Keeps a rounded clip the size of RootBorder. Nothing happens until the border has a
        /// nonzero size, and later calls reuse the same geometry.
        /// </summary>
        private void UpdateRootClip()
        {
            double w = RootBorder.ActualWidth;
            double h = RootBorder.ActualHeight;
            if (w <= 0 || h <= 0)
            {
                return;
            }

            if (_rootClip == null)
            {
                _rootClip = new RectangleGeometry
                {
                    RadiusX = CornerR,
                    RadiusY = CornerR
                };
                RootBorder.Clip = _rootClip;
            }
            else
            {
                _rootClip.RadiusX = CornerR;
                _rootClip.RadiusY = CornerR;
            }

            _rootClip.Rect = new Rect(0, 0, w, h);
        }

        /// <summary>
        /// Frames are dropped on unload, so the next Loaded decodes the GIF again from its file.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            UnhookHostScroll();
            PausePlayback(resetToFirstFrame: true);
            StopAnimation();
        }

        private static ScrollViewer? FindAncestorScrollViewer(DependencyObject? start)
        {
            for (var p = start; p != null; p = VisualTreeHelper.GetParent(p))
            {
                if (p is ScrollViewer sv)
                {
                    return sv;
                }
            }

            return null;
        }

        /// <summary>
        /// When no ancestor ScrollViewer exists yet, _scrollHooked stays false so the next Loaded
        /// tries again.
        /// </summary>
        private void HookHostScroll()
        {
            if (_scrollHooked)
            {
                return;
            }

            _hostScroll = FindAncestorScrollViewer(this);
            if (_hostScroll == null)
            {
                return;
            }

            _hostScroll.ScrollChanged += HostScroll_ScrollChanged;
            _scrollHooked = true;
        }

        private void UnhookHostScroll()
        {
            if (!_scrollHooked || _hostScroll == null)
            {
                return;
            }

            _hostScroll.ScrollChanged -= HostScroll_ScrollChanged;
            _hostScroll = null;
            _scrollHooked = false;
        }

        private void HostScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Purely horizontal scroll changes are ignored.
            if (e.VerticalChange == 0 && e.ViewportHeightChange == 0 && e.ExtentHeightChange == 0)
            {
                return;
            }

            SyncPlaybackToViewport();
        }

        private void SyncPlaybackToViewport()
        {
            // Only GIFs with more than one composed frame have playback to start or pause.
            if (!_isGif || _composed == null || _composed.Count <= 1)
            {
                return;
            }

            if (_forcePlay || IsRoughlyInViewport())
            {
                ResumePlayback();
            }
            else
            {
                PausePlayback(resetToFirstFrame: true);
            }
        }

        /// <summary>
        /// Pads the ScrollViewer viewport by 48 px on each side, so a 400 px tall viewport accepts
        /// bounds from -48 to 448. With no ScrollViewer the control counts as visible, and a failed
        /// transform counts as not visible.
        /// </summary>
        private bool IsRoughlyInViewport()
        {
            if (!IsLoaded || !IsVisible || ActualHeight < 1 || ActualWidth < 1)
            {
                return false;
            }

            if (_hostScroll == null)
            {
                _hostScroll = FindAncestorScrollViewer(this);
            }

            if (_hostScroll == null)
            {
                return true;
            }

            try
            {
                Rect bounds = TransformToAncestor(_hostScroll)
                    .TransformBounds(new Rect(0, 0, ActualWidth, ActualHeight));
                Rect viewport = new(
                    -48,
                    -48,
                    _hostScroll.ViewportWidth + 96,
                    _hostScroll.ViewportHeight + 96);
                return bounds.IntersectsWith(viewport);
            }
            catch
            {
                return false;
            }
        }

        private void ResumePlayback()
        {
            // The _animating check keeps repeated scroll events from restarting the current
            // frame's delay.
            if (_composed == null || _composed.Count <= 1 || _animating)
            {
                return;
            }

            _animating = true;
            if (_frameIndex < 0 || _frameIndex >= _composed.Count)
            {
                _frameIndex = 0;
            }

            Img.Source = _composed[_frameIndex];
            ScheduleNext();
        }

        /// <summary>
        /// A reset leaves a paused GIF resting on its first frame.
        /// </summary>
        private void PausePlayback(bool resetToFirstFrame)
        {
            _timer.Stop();
            _animating = false;
            if (_composed == null || _composed.Count == 0)
            {
                return;
            }

            if (resetToFirstFrame)
            {
                _frameIndex = 0;
                Img.Source = _composed[0];
            }
        }

        public string? FileRel
        {
            get => (string?)GetValue(FileRelProperty);
            set => SetValue(FileRelProperty, value);
        }

        public string? FileName
        {
            get => (string?)GetValue(FileNameProperty);
            set => SetValue(FileNameProperty, value);
        }

        public string? LocalPath
        {
            get => (string?)GetValue(LocalPathProperty);
            set => SetValue(LocalPathProperty, value);
        }

        public ImageSource? StaticSource
        {
            get => (ImageSource?)GetValue(StaticSourceProperty);
            set => SetValue(StaticSourceProperty, value);
        }

        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ChatImagePreview p && p.IsLoaded)
            {
                _ = p.LoadAsync();
            }
        }

        private static void OnStaticChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ChatImagePreview p)
            {
                return;
            }

            // During animation, the current frame stays on screen rather than being replaced by
            // the static source.
            if (p._animating)
            {
                return;
            }

            if (e.NewValue is ImageSource src)
            {
                p.Img.Source = src;
            }
        }

        private async Task LoadAsync()
        {
            // Captured before any await so the checks after resolving can tell whether this load
            // is still the latest.
            int gen = ++_gen;
            _forcePlay = false;
            PausePlayback(resetToFirstFrame: false);
            StopAnimation();
            // This guess uses names only; the resolved path is checked again below.
            _isGif = IsGifName(FileName) || IsGifName(FileRel) || IsGifName(LocalPath);

            // A recycled control must not keep the previous item's picture: without a static
            // source the image is cleared until this item's file is shown.
            Img.Source = StaticSource;

            // A superseded load may have left the busy overlay up; this load shows it again only
            // while it resolves the file.
            Busy.Visibility = Visibility.Collapsed;

            if (!_isGif)
            {
                // A non-GIF with a static source needs no file read.
                if (StaticSource != null)
                {
                    return;
                }
            }

            string? path = LocalPath;
            // The resolver runs only when the local file is unusable, FileRel is set and a
            // resolver is installed.
            if ((string.IsNullOrEmpty(path) || !File.Exists(path)) &&
                !string.IsNullOrEmpty(FileRel) &&
                ResolveLocalPath != null)
            {
                Busy.Visibility = Visibility.Visible;
                try
                {
                    // Resumes on the UI thread because the code after the await touches controls
                    // and fields.
                    path = await ResolveLocalPath(FileRel, FileName, CancellationToken.None)
                        .ConfigureAwait(true);
                }
                catch (Exception)
                {
                    path = null;
                }
                finally
                {
                    // Only the current load hides the overlay, since a newer load may have shown
                    // it.
                    if (gen == _gen)
                    {
                        Busy.Visibility = Visibility.Collapsed;
                    }
                }
            }

            // A superseded load, or one whose control was unloaded while resolving, drops its
            // result.
            if (gen != _gen || !IsLoaded)
            {
                return;
            }

            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }

            try
            {
                if (_isGif || IsGifName(path))
                {
                    _isGif = true;
                    // Any picture already shown, such as a static thumbnail, stays until the
                    // composed frames replace it.
                    if (Img.Source == null)
                    {
                        Img.Source = LoadFirstFrame(path);
                    }

                    StartGifFromFile(path);
                    return;
                }

                // When the helper returns null, the static source stays shown.
                Img.Source = AvatarHelper.LoadLocalImage(path, 640) ?? StaticSource;
            }
            catch (Exception)
            {
                if (Img.Source == null && StaticSource != null)
                {
                    Img.Source = StaticSource;
                }
            }
        }

        /// <summary>路径已有（如刚发的图），开始全图 GIF 播放。</summary>
        public void PlayGifFile(string path)
        {
            // Bumping the generation makes a pending LoadAsync discard its result, and _forcePlay
            // keeps this GIF running even off-screen.
            _gen++;
            PausePlayback(resetToFirstFrame: false);
            StopAnimation();
            _isGif = true;
            _forcePlay = true;
            if (Img.Source == null)
            {
                Img.Source = LoadFirstFrame(path);
            }

            StartGifFromFile(path);
            Busy.Visibility = Visibility.Collapsed;
        }

        public void Stop()
        {
            // Clears the image and bumps the generation. With _isGif false, viewport checks do
            // nothing until the next load.
            _gen++;
            _forcePlay = false;
            PausePlayback(resetToFirstFrame: false);
            StopAnimation();
            _isGif = false;
            Img.Source = null;
            Busy.Visibility = Visibility.Collapsed;
        }

        /// <summary>全屏预览：去掉聊天流里的最大尺寸约束，按解码像素尺寸铺满布局。</summary>
        public void EnterLightboxMode(double pixelWidth, double pixelHeight)
        {
            // The control and image are sized to the decoded pixel size, at least 1 each, with the
            // chat caps removed. Fill is used because the element already has the image's
            // proportions, and the corners are squared.
            ClearValue(MaxWidthProperty);
            ClearValue(MaxHeightProperty);
            Width = Math.Max(1, pixelWidth);
            Height = Math.Max(1, pixelHeight);
            Img.ClearValue(MaxWidthProperty);
            Img.ClearValue(MaxHeightProperty);
            Img.Width = Width;
            Img.Height = Height;
            Img.Stretch = Stretch.Fill;
            RootBorder.CornerRadius = new CornerRadius(0);
            UpdateRootClip();
        }

        /// <summary>消息瀑布流预览：还原气泡内最大尺寸与圆角。</summary>
        public void ExitLightboxMode()
        {
            // Restores the bubble layout: width capped at 320, image height at 240, Uniform
            // stretch and rounded corners.
            ClearValue(WidthProperty);
            ClearValue(HeightProperty);
            MaxWidth = 320;
            Img.ClearValue(WidthProperty);
            Img.ClearValue(HeightProperty);
            Img.MaxHeight = 240;
            Img.Stretch = Stretch.Uniform;
            RootBorder.CornerRadius = new CornerRadius(CornerR);
            UpdateRootClip();
        }

        private void StartGifFromFile(string path)
        {
            // When reading or decoding fails, the fallback image is used only if nothing is shown
            // yet.
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                StartGifFromBytes(bytes);
            }
            catch (Exception)
            {
                if (Img.Source == null)
                {
                    Img.Source = LoadFirstFrame(path) ?? AvatarHelper.LoadLocalImage(path, 640);
                }
            }
        }

        /// <summary>手动合成 GIF 帧：按帧偏移绘制到累积画布，并处理帧的处置方式。</summary>
        private void StartGifFromBytes(byte[] bytes)
        {
            using var stream = new MemoryStream(bytes);
            // OnLoad decodes every frame now, so the memory stream can be disposed when the method
            // returns.
            var decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0)
            {
                return;
            }

            // A single-frame GIF is shown as a still; _composed stays null because every caller
            // ran StopAnimation first.
            if (decoder.Frames.Count == 1)
            {
                Img.Source = ToPbgra32(decoder.Frames[0]);
                return;
            }

            // Uses the canvas size from the GIF header, falling back to the first frame's size
            // when a value is missing or zero.
            int logicalW = ReadDecoderInt(decoder, "/logscrdesc/Width");
            int logicalH = ReadDecoderInt(decoder, "/logscrdesc/Height");
            if (logicalW <= 0)
            {
                logicalW = decoder.Frames[0].PixelWidth;
            }

            if (logicalH <= 0)
            {
                logicalH = decoder.Frames[0].PixelHeight;
            }

            var canvas = new WriteableBitmap(logicalW, logicalH, 96, 96, PixelFormats.Pbgra32, null);
            byte[]? savedPixels = null;
            int prevDisposal = 0;
            Int32Rect prevRect = default;
            var composed = new List<BitmapSource>(decoder.Frames.Count);
            var delays = new List<int>(decoder.Frames.Count);

            for (int i = 0; i < decoder.Frames.Count; i++)
            {
                BitmapFrame frame = decoder.Frames[i];
                int delay = ReadFrameDelayMs(frame);
                int disposal = ReadDisposal(frame);
                int left = ReadIntMeta(frame, "/imgdesc/Left");
                int top = ReadIntMeta(frame, "/imgdesc/Top");

                // Before drawing, the previous frame's disposal is applied: 2 clears that frame's
                // rectangle to transparent, and 3 restores the canvas saved before it was drawn.
                // Other values leave the canvas as it is.
                if (i > 0)
                {
                    if (prevDisposal == 2)
                    {
                        ClearRect(canvas, prevRect);
                    }
                    else if (prevDisposal == 3 && savedPixels != null)
                    {
                        canvas.WritePixels(new Int32Rect(0, 0, canvas.PixelWidth, canvas.PixelHeight), savedPixels, canvas.BackBufferStride, 0);
                    }
                }

                // For disposal 3, the canvas is saved before this frame draws, so the next
                // iteration can restore it.
                if (disposal == 3)
                {
                    savedPixels = new byte[canvas.BackBufferStride * canvas.PixelHeight];
                    canvas.CopyPixels(savedPixels, canvas.BackBufferStride, 0);
                }

                BitmapSource pbgra = ToPbgra32(frame);
                BlitPbgra(canvas, pbgra, left, top);

                // A frozen copy is stored, so later drawing on the shared canvas does not change
                // frames already kept.
                var snap = new WriteableBitmap(canvas);
                snap.Freeze();
                composed.Add(snap);
                delays.Add(delay);
                prevDisposal = disposal;
                prevRect = new Int32Rect(left, top, pbgra.PixelWidth, pbgra.PixelHeight);
            }

            _composed = composed;
            _delaysMs = delays;
            _frameIndex = 0;
            _animating = false;
            Img.Source = composed[0];
            // Deferred to Loaded priority so the viewport test sees the control's laid-out
            // position.
            Dispatcher.BeginInvoke(new Action(SyncPlaybackToViewport), DispatcherPriority.Loaded);
        }

        private void Timer_Tick(object? sender, EventArgs e)
        {
            // The timer is one-shot: each tick stops it, and ScheduleNext restarts it with the
            // next frame's delay.
            _timer.Stop();
            if (_composed == null || _composed.Count == 0)
            {
                return;
            }

            if (!_forcePlay && !IsRoughlyInViewport())
            {
                PausePlayback(resetToFirstFrame: true);
                return;
            }

            // Wraps around: with 5 frames, index 4 goes to 0.
            _frameIndex = (_frameIndex + 1) % _composed.Count;
            Img.Source = _composed[_frameIndex];
            ScheduleNext();
        }

        private void ScheduleNext()
        {
            if (_delaysMs == null || _delaysMs.Count == 0)
            {
                return;
            }

            // Waits for the delay of the frame now shown; the clamp keeps the index inside the
            // list.
            int ms = _delaysMs[Math.Clamp(_frameIndex, 0, _delaysMs.Count - 1)];
            _timer.Interval = TimeSpan.FromMilliseconds(ms);
            _timer.Start();
        }

        /// <summary>
        /// A Pbgra32 source is returned frozen as it is; any other format goes through a frozen
        /// format conversion.
        /// </summary>
        private static BitmapSource ToPbgra32(BitmapSource src)
        {
            if (src.Format == PixelFormats.Pbgra32)
            {
                if (src.CanFreeze && !src.IsFrozen)
                {
                    src.Freeze();
                }

                return src;
            }

            var conv = new FormatConvertedBitmap();
            conv.BeginInit();
            conv.Source = src;
            conv.DestinationFormat = PixelFormats.Pbgra32;
            conv.EndInit();
            conv.Freeze();
            return conv;
        }

        /// <summary>
        /// Copies the frame's pixels and composites them onto the canvas at the offset, skipping
        /// pixels outside the canvas. Alpha 0 is skipped, 255 is copied, and other values are
        /// blended; for example, alpha 128 over an opaque pixel gives 128 + 255*127/255 = 255.
        /// </summary>
        private static void BlitPbgra(WriteableBitmap canvas, BitmapSource src, int ox, int oy)
        {
            int w = src.PixelWidth;
            int h = src.PixelHeight;
            int srcStride = w * 4;
            var buf = new byte[srcStride * h];
            src.CopyPixels(buf, srcStride, 0);
            canvas.Lock();
            try
            {
                unsafe
                {
                    byte* dstBase = (byte*)canvas.BackBuffer;
                    int dstStride = canvas.BackBufferStride;
                    for (int y = 0; y < h; y++)
                    {
                        int dy = oy + y;
                        if (dy < 0 || dy >= canvas.PixelHeight)
                        {
                            continue;
                        }

                        for (int x = 0; x < w; x++)
                        {
                            int dx = ox + x;
                            if (dx < 0 || dx >= canvas.PixelWidth)
                            {
                                continue;
                            }

                            int si = y * srcStride + x * 4;
                            byte sa = buf[si + 3];
                            if (sa == 0)
                            {
                                continue;
                            }

                            int di = dy * dstStride + dx * 4;
                            if (sa == 255)
                            {
                                dstBase[di] = buf[si];
                                dstBase[di + 1] = buf[si + 1];
                                dstBase[di + 2] = buf[si + 2];
                                dstBase[di + 3] = 255;
                            }
                            else
                            {
                                int a = sa;
                                int invA = 255 - a;
                                dstBase[di] = (byte)((buf[si] * a + dstBase[di] * invA) / 255);
                                dstBase[di + 1] = (byte)((buf[si + 1] * a + dstBase[di + 1] * invA) / 255);
                                dstBase[di + 2] = (byte)((buf[si + 2] * a + dstBase[di + 2] * invA) / 255);
                                dstBase[di + 3] = (byte)Math.Min(255, a + (dstBase[di + 3] * invA) / 255);
                            }
                        }
                    }
                }

                // The whole canvas is marked dirty, not only the frame's rectangle.
                canvas.AddDirtyRect(new Int32Rect(0, 0, canvas.PixelWidth, canvas.PixelHeight));
            }
            finally
            {
                canvas.Unlock();
            }
        }

        /// <summary>
        /// Writes transparent zeros over the rectangle trimmed to the canvas; for a canvas 100
        /// wide, X 90 with width 20 clears 10 columns.
        /// </summary>
        private static void ClearRect(WriteableBitmap canvas, Int32Rect rect)
        {
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                return;
            }

            int x = Math.Max(0, rect.X);
            int y = Math.Max(0, rect.Y);
            int w = Math.Min(rect.Width, canvas.PixelWidth - x);
            int h = Math.Min(rect.Height, canvas.PixelHeight - y);
            if (w <= 0 || h <= 0)
            {
                return;
            }

            int stride = w * 4;
            byte[] zero = new byte[stride * h];
            canvas.WritePixels(new Int32Rect(x, y, w, h), zero, stride, 0);
        }

        /// <summary>
        /// Callers reset _isGif and _forcePlay themselves; this only stops the timer and drops the
        /// frames.
        /// </summary>
        private void StopAnimation()
        {
            _timer.Stop();
            _composed = null;
            _delaysMs = null;
            _frameIndex = 0;
            _animating = false;
        }

        /// <summary>单帧 WIC 解码可能丢透明，避免与合成结果不一致而出现闪动。</summary>
        public static ImageSource? LoadFirstFrame(string path)
        {
            try
            {
                using FileStream stream = File.OpenRead(path);
                var decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                if (decoder.Frames.Count == 0)
                {
                    return null;
                }

                return ToPbgra32(decoder.Frames[0]);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// GIF delays are in hundredths of a second. A value of 0 or less becomes 10, and the
        /// result is clamped to 20..5000 ms: 3 gives 30 ms, 1 gives 20 ms, and a missing value
        /// gives 100 ms.
        /// </summary>
        private static int ReadFrameDelayMs(BitmapFrame frame)
        {
            try
            {
                if (frame.Metadata is BitmapMetadata md)
                {
                    object? delay = md.GetQuery("/grctlext/Delay");
                    if (delay != null)
                    {
                        int cs = Convert.ToInt32(delay);
                        if (cs <= 0)
                        {
                            cs = 10;
                        }

                        return Math.Clamp(cs * 10, 20, 5000);
                    }
                }
            }
            catch
            {
                // ignored
            }

            return 100;
        }

        /// <summary>
        /// A missing value gives 0, which the compositing loop treats like any value other than 2
        /// or 3.
        /// </summary>
        private static int ReadDisposal(BitmapFrame frame)
        {
            try
            {
                if (frame.Metadata is BitmapMetadata md)
                {
                    object? d = md.GetQuery("/grctlext/Disposal");
                    if (d != null)
                    {
                        return Convert.ToInt32(d);
                    }
                }
            }
            catch
            {
                // ignored
            }

            return 0;
        }

        /// <summary>
        /// A missing or unreadable value gives 0, so a frame without offsets is drawn at the canvas
        /// origin.
        /// </summary>
        private static int ReadIntMeta(BitmapFrame frame, string query)
        {
            try
            {
                if (frame.Metadata is BitmapMetadata md)
                {
                    object? v = md.GetQuery(query);
                    if (v != null)
                    {
                        return Convert.ToInt32(v);
                    }
                }
            }
            catch
            {
                // ignored
            }

            return 0;
        }

        /// <summary>
        /// A result of 0 makes StartGifFromBytes fall back to the first frame's size.
        /// </summary>
        private static int ReadDecoderInt(GifBitmapDecoder decoder, string query)
        {
            try
            {
                BitmapMetadata? md = decoder.Metadata;
                if (md != null)
                {
                    object? v = md.GetQuery(query);
                    if (v != null)
                    {
                        return Convert.ToInt32(v);
                    }
                }
            }
            catch
            {
                // ignored
            }

            return 0;
        }

        /// <summary>
        /// Decides by extension alone, ignoring case; null or empty names are not GIFs.
        /// </summary>
        public static bool IsGifName(string? name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            return Path.GetExtension(name).Equals(".gif", StringComparison.OrdinalIgnoreCase);
        }
    }
}
