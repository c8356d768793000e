/*
 * A WPF control that plays an animated GIF from a local path. It decodes every frame into a fully
 * composited Pbgra32 bitmap and steps through the frames with a DispatcherTimer. Decoding runs on
 * a thread-pool task through TryGetOrComposeGif, which first checks a process-wide cache. That
 * cache is keyed by full path ignoring case, is capped at 32 entries with least-recently-used
 * eviction, and is guarded by one lock. Composition reads the logical screen size and each frame's
 * offset, delay and disposal, then draws each frame onto one shared canvas. Playback pauses while
 * hidden and clears on unload; a generation counter discards the results of superseded loads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace GarviRia.Operator.UI {
    /// <summary>
    /// Chat-list / expression picker thumbnails.
    /// GIF only: cached per-process in static memory (one decode per file).
    /// </summary>
    public partial class ChatListAnimImage : UserControl {
        /// <summary>
        /// Changes start a reload only once the control is loaded; before that, the Loaded handler
        /// performs the first load.
        /// </summary>
        public static readonly DependencyProperty LocalPathProperty =
                DependencyProperty.Register(nameof(LocalPath), typeof(string), typeof(ChatListAnimImage),
                    new PropertyMetadata(null, OnPathChanged));

        /// <summary>
        /// Defaults to Uniform and is pushed to the inner Img both when it changes and again on
        /// Loaded.
        /// </summary>
        public static readonly DependencyProperty StretchModeProperty =
                DependencyProperty.Register(nameof(StretchMode), typeof(Stretch), typeof(ChatListAnimImage),
                    new PropertyMetadata(Stretch.Uniform, OnStretchChanged));

        /// <summary>
        /// Guards GifCache and GifCacheLru together, so a key is added to or removed from both
        /// under one hold.
        /// </summary>
        private static readonly object CacheLock = new object();
        /// <summary>
        /// Keys are full paths when Path.GetFullPath succeeds, otherwise the raw path; lookups
        /// ignore case.
        /// </summary>
        private static readonly Dictionary<string, GifCacheEntry> GifCache
                = new Dictionary<string, GifCacheEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The most recently used key sits first, and eviction takes from the end.
        /// </summary>
        private static readonly LinkedList<string> GifCacheLru = new LinkedList<string>();
        /// <summary>
        /// Inserting a 33rd key evicts the least recently touched one.
        /// </summary>
        private const int MaxGifCacheEntries = 32;

        // Shared decoded GIF frames (composited bitmaps). Freeze before sharing.
        public sealed class GifCacheEntry {
            /// <summary>
            /// Frames and Delays are read in parallel by index; ScheduleNext clamps the index when
            /// Delays is shorter.
            /// </summary>
            public GifCacheEntry(IReadOnlyList<BitmapSource> frames, IReadOnlyList<int> delays) {
                Frames = frames;
                Delays = delays;
            }

            public IReadOnlyList<BitmapSource> Frames { get; }
            public IReadOnlyList<int> Delays { get; }
        }

        /// <summary>
        /// Used as a one-shot: each tick stops it, and ScheduleNext restarts it with the next
        /// frame's delay.
        /// </summary>
        private readonly DispatcherTimer _timer;
        private IReadOnlyList<BitmapSource> _frames;
        private IReadOnlyList<int> _delays;
        private string _loadedPath;
        private int _index;
        /// <summary>
        /// Bumped by every ReloadAsync call so that a decode finishing late can tell it was
        /// superseded.
        /// </summary>
        private int _gen;
        /// <summary>
        /// True while the tick chain should keep rescheduling; Resume checks it to avoid starting a
        /// second chain.
        /// </summary>
        private bool _animating;

        public ChatListAnimImage() {
            InitializeComponent();
            // Background priority queues ticks below input and layout work; the interval is
            // replaced before each start.
            _timer = new DispatcherTimer(DispatcherPriority.Background) {
                Interval = TimeSpan.FromMilliseconds(80)
            };
            _timer.Tick += Timer_Tick;
            Loaded += (_, _) => {
                Img.Stretch = StretchMode;
                _ = ReloadAsync();
            };
            // Unloading drops the frames, so the next Loaded reloads, quickly if the path is still
            // cached.
            Unloaded += (_, _) => { Stop(true); };
            // Hiding only pauses, keeping the frames and the current index, so showing the control
            // again continues from the same frame.
            IsVisibleChanged += (_, _) => {
                if (IsVisible && IsLoaded)
                    Resume();
                else
                    Pause();
            };
        }

        public string LocalPath {
            get => (string)GetValue(LocalPathProperty);
            set => SetValue(LocalPathProperty, value);
        }

        public Stretch StretchMode {
            get => (Stretch)GetValue(StretchModeProperty);
            set => SetValue(StretchModeProperty, value);
        }

        static void OnPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is ChatListAnimImage c && c.IsLoaded)
                _ = c.ReloadAsync();
        }

        static void OnStretchChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is ChatListAnimImage c)
                c.Img.Stretch = (Stretch)e.NewValue;
        }

        async Task ReloadAsync() {
            // Captured before awaiting, so it can be compared with _gen after the decode returns.
            int gen = ++_gen;
            string path = LocalPath;
            // The same path already holding an animation only resumes, with no reset and no cache
            // lookup.
            if (!string.IsNullOrEmpty(path)
                && string.Equals(path, _loadedPath, StringComparison.OrdinalIgnoreCase)
                && _frames != null && _frames.Count > 1) {
                Resume();
                return;
            }

            // Stopping before the checks leaves the control blank when the new path is empty,
            // missing or not a GIF.
            Stop(true);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return;
            if (!Path.GetExtension(path).Equals(".gif", StringComparison.OrdinalIgnoreCase))
                return;

            try {
                // The decode runs off the UI thread; ConfigureAwait(true) resumes on the
                // dispatcher, so fields and Img can be set afterwards.
                GifCacheEntry entry = await Task.Run(() => TryGetOrComposeGif(path)).ConfigureAwait(true);
                // Example: path A is set (gen 1), then path B (gen 2) before A finishes decoding,
                // so A's result is dropped here.
                if (gen != _gen)
                    return;
                // Single-frame GIFs are never shown, because the source was already cleared by
                // Stop.
                if (entry == null || entry.Frames.Count <= 1)
                    return;

                _frames = entry.Frames;
                _delays = entry.Delays;
                _loadedPath = path;
                _index = 0;
                Img.Source = _frames[0];
                Resume();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Starts the tick chain only with at least two frames and while the control is both loaded
        /// and visible.
        /// </summary>
        void Resume() {
            if (_frames == null || _frames.Count <= 1)
                return;
            if (!IsLoaded || !IsVisible)
                return;
            if (_animating)
                return;
            _animating = true;
            ScheduleNext();
        }

        void Pause() {
            _timer.Stop();
            _animating = false;
        }

        /// <summary>
        /// The clearSource flag decides whether the last shown frame stays on screen.
        /// </summary>
        void Stop(bool clearSource) {
            Pause();
            _frames = null;
            _delays = null;
            _loadedPath = null;
            _index = 0;
            if (clearSource)
                Img.Source = null;
        }

        /// <summary>
        /// The index advances first, so ScheduleNext picks the delay of the frame now displayed.
        /// </summary>
        void Timer_Tick(object sender, EventArgs e) {
            _timer.Stop();
            if (_frames == null || _frames.Count == 0)
                return;
            // Wraps around: with 3 frames, index 2 becomes 0.
            _index = (_index + 1) % _frames.Count;
            Img.Source = _frames[_index];
            if (_animating)
                ScheduleNext();
        }

        void ScheduleNext() {
            int delayMs = 80;
            if (_delays != null && _delays.Count > 0)
                delayMs = _delays[Math.Clamp(_index, 0, _delays.Count - 1)];
            // Delays are held at a minimum of 40 ms: a 20 ms GIF delay runs at 40 ms, while 100 ms
            // stays unchanged.
            _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(40, delayMs));
            _timer.Start();
        }

        /// <summary>Cache-first GIF frames.</summary>
        public static GifCacheEntry TryGetOrComposeGif(string path) {
            // Runs on a thread-pool thread. The lock covers only cache access, not decoding, so
            // concurrent calls for one uncached file may each decode it, and the last one stored
            // wins.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;

            string key;
            try {
                // Normalizing makes relative and absolute forms of one file share a key; if
                // normalizing throws, the raw path is used.
                key = Path.GetFullPath(path);
            }
            catch {
                key = path;
            }

            lock (CacheLock) {
                if (GifCache.TryGetValue(key, out GifCacheEntry cached)) {
                    TouchLru(key);
                    return cached;
                }
            }

            if (!TryComposeGifFile(path, out List<BitmapSource> frames, out List<int> delays))
                return null;
            if (frames.Count == 0)
                return null;

            GifCacheEntry entry = new GifCacheEntry(frames, delays);
            lock (CacheLock) {
                // Overwrites any entry stored by a concurrent decode, then moves the key to the
                // front and trims.
                GifCache[key] = entry;
                TouchLru(key);
                TrimCache_NoLock();
            }

            return entry;
        }

        /// <summary>
        /// Callers must hold CacheLock; removing first keeps the key in the list only once.
        /// </summary>
        static void TouchLru(string key) {
            RemoveLru(key);
            GifCacheLru.AddFirst(key);
        }

        /// <summary>
        /// Callers must hold CacheLock. Keys match as the cache's own do, ignoring case, so paths
        /// that differ only in case share one list node as they share one cache entry.
        /// </summary>
        static void RemoveLru(string key) {
            // A linear scan, bounded by the cap of 32 plus one newly added key.
            for (LinkedListNode<string> node = GifCacheLru.First; node != null; node = node.Next) {
                if (GifCache.Comparer.Equals(node.Value, key)) {
                    GifCacheLru.Remove(node);
                    return;
                }
            }
        }

        /// <summary>
        /// Callers must hold CacheLock; it drops keys from the tail of the list and from the
        /// dictionary together.
        /// </summary>
        static void TrimCache_NoLock() {
            while (GifCacheLru.Count > MaxGifCacheEntries) {
                string drop = GifCacheLru.Last?.Value;
                if (drop == null)
                    break;
                GifCacheLru.RemoveLast();
                GifCache.Remove(drop);
            }
        }

        /// <summary>Drop cached GIF frames for a path.</summary>
        public static void InvalidateGifCache(string path) {
            // Derives the key the same way as the cache so the removal matches the stored entry.
            if (string.IsNullOrEmpty(path))
                return;
            string key;
            try {
                key = Path.GetFullPath(path);
            }
            catch {
                key = path;
            }

            lock (CacheLock) {
                GifCache.Remove(key);
                RemoveLru(key);
            }
        }

        /// <summary>Reuse frames already decoded so the panel cache is instant.</summary>
        public static void SeedGifCache(string path, IReadOnlyList<ImageSource> frames,
                IReadOnlyList<int> delays) {
            // Frames that are not BitmapSource are skipped; delays are stored as given.
            if (string.IsNullOrEmpty(path) || frames.Count == 0)
                return;
            List<BitmapSource> list = new List<BitmapSource>(frames.Count);
            foreach (ImageSource src in frames) {
                if (src is BitmapSource bs)
                    list.Add(bs);
            }

            if (list.Count == 0)
                return;
            string key;
            try {
                key = Path.GetFullPath(path);
            }
            catch {
                key = path;
            }

            GifCacheEntry entry = new GifCacheEntry(list, delays);
            lock (CacheLock) {
                GifCache[key] = entry;
                TouchLru(key);
                TrimCache_NoLock();
            }
        }

        /// <summary>
        /// Composites every GIF frame onto a logical-screen canvas so each output frame is a
        /// complete picture; any exception yields false with empty lists.
        /// </summary>
        public static bool TryComposeGif(byte[] bytes, out List<BitmapSource> frames,
                out List<int> delays) {
            frames = new List<BitmapSource>();
            delays = new List<int>();
            try {
                using MemoryStream ms = new MemoryStream(bytes);
                GifBitmapDecoder decoder = new GifBitmapDecoder(ms,
                        BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                if (decoder.Frames.Count == 0)
                    return false;

                // A single frame skips compositing and gets a fixed 100 ms delay.
                if (decoder.Frames.Count == 1) {
                    frames.Add(ToPbgra32(decoder.Frames[0]));
                    delays.Add(100);
                    return true;
                }

                // The logical screen size falls back to the first frame's size when the metadata
                // is missing or zero.
                int logW = ReadDecoderInt(decoder, "/logscrdesc/Width");
                int logH = ReadDecoderInt(decoder, "/logscrdesc/Height");
                if (logW <= 0)
                    logW = decoder.Frames[0].PixelWidth;
                if (logH <= 0)
                    logH = decoder.Frames[0].PixelHeight;
                if (logW <= 0 || logH <= 0)
                    return false;

                // A 96 DPI premultiplied canvas, cleared to transparent, that accumulates the
                // frames.
                WriteableBitmap canvas = new WriteableBitmap(logW, logH, 96, 96,
                        PixelFormats.Pbgra32, null);
                ClearRect(canvas, new Int32Rect(0, 0, logW, logH));

                // The disposal of each frame is applied just before the next frame is drawn, so it
                // is carried over the loop.
                int prevDisposal = 0;
                Int32Rect prevRect = default;
                byte[] snapshot = null;

                for (int i = 0; i < decoder.Frames.Count; i++) {
                    BitmapFrame frame = decoder.Frames[i];
                    int delay = ReadDelay(frame);
                    int disposal = ReadDisposal(frame);

                    if (i > 0) {
                        switch (prevDisposal) {
                            // Disposal 2 clears the previous frame's rectangle to transparent.
                            case 2:
                                ClearRect(canvas, prevRect);
                                break;
                            // Disposal 3 restores the whole canvas to the snapshot taken before
                            // the previous frame was drawn.
                            case 3:
                                if (snapshot != null)
                                    canvas.WritePixels(new Int32Rect(0, 0, logW, logH), snapshot, canvas.BackBufferStride, 0);
                                break;
                        }
                    }

                    int left = ReadMeta(frame, "/imgdesc/Left");
                    int top = ReadMeta(frame, "/imgdesc/Top");

                    // The snapshot is taken before drawing this frame, so the next iteration can
                    // undo it.
                    if (disposal == 3) {
                        snapshot = new byte[canvas.BackBufferStride * logH];
                        canvas.CopyPixels(snapshot, canvas.BackBufferStride, 0);
                    }

                    Blit(canvas, ToPbgra32(frame), left, top);

                    // The copy is frozen and stored while the canvas keeps accumulating; frozen
                    // bitmaps can cross from the worker thread to the UI thread.
                    WriteableBitmap copy = new WriteableBitmap(canvas);
                    copy.Freeze();
                    frames.Add(copy);
                    delays.Add(delay);

                    prevDisposal = disposal;
                    // Records the area this frame covered, for a disposal 2 clear on the next
                    // frame.
                    prevRect = new Int32Rect(left, top, frame.PixelWidth, frame.PixelHeight);
                }

                return frames.Count > 0;
            }
            catch (Exception) {
                frames = new List<BitmapSource>();
                delays = new List<int>();
                return false;
            }
        }

        /// <summary>
        /// Reads the whole file into memory and delegates to TryComposeGif; any I/O error returns
        /// false.
        /// </summary>
        public static bool TryComposeGifFile(string path, out List<BitmapSource> frames,
                out List<int> delays) {
            frames = new List<BitmapSource>();
            delays = new List<int>();
            try {
                if (!File.Exists(path))
                    return false;
                byte[] bytes = File.ReadAllBytes(path);
                return TryComposeGif(bytes, out frames, out delays);
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Returns a frozen Pbgra32 source so its pixels can be copied as 4-byte BGRA without
        /// further conversion.
        /// </summary>
        static BitmapSource ToPbgra32(BitmapSource src) {
            if (src.Format == PixelFormats.Pbgra32) {
                if (src.CanFreeze && !src.IsFrozen)
                    src.Freeze();
                return src;
            }

            FormatConvertedBitmap conv = new FormatConvertedBitmap(src, PixelFormats.Pbgra32, null, 0);
            conv.Freeze();
            return conv;
        }

        /// <summary>
        /// Draws src over the canvas at the offset using premultiplied source-over blending and
        /// clips pixels that fall outside.
        /// </summary>
        static unsafe void Blit(WriteableBitmap canvas, BitmapSource src, int ox, int oy) {
            int w = src.PixelWidth;
            int h = src.PixelHeight;
            // Four bytes per pixel because src is always Pbgra32 here.
            int stride = w * 4;
            byte[] srcPixels = new byte[stride * h];
            src.CopyPixels(srcPixels, stride, 0);

            canvas.Lock();
            try {
                byte* dst = (byte*)canvas.BackBuffer;
                int dstStride = canvas.BackBufferStride;
                for (int y = 0; y < h; y++) {
                    int dy = oy + y;
                    if (dy < 0 || dy >= canvas.PixelHeight)
                        continue;
                    for (int x = 0; x < w; x++) {
                        int dx = ox + x;
                        if (dx < 0 || dx >= canvas.PixelWidth)
                            continue;
                        int si = y * stride + x * 4;
                        byte a = srcPixels[si + 3];
                        if (a == 0)
                            continue;
                        byte* d = dst + dy * dstStride + dx * 4;
                        if (a == 255) {
                            d[0] = srcPixels[si];
                            d[1] = srcPixels[si + 1];
                            d[2] = srcPixels[si + 2];
                            d[3] = 255;
                        } else {
                            // Example: alpha 128, source channel 100, destination channel 200
                            // gives (100*128 + 200*127) / 255, which is 149 in integer division.
                            int inv = 255 - a;
                            d[0] = (byte)((srcPixels[si] * a + d[0] * inv) / 255);
                            d[1] = (byte)((srcPixels[si + 1] * a + d[1] * inv) / 255);
                            d[2] = (byte)((srcPixels[si + 2] * a + d[2] * inv) / 255);
                            // Alpha is added and capped at 255 rather than blended.
                            d[3] = (byte)Math.Min(255, d[3] + a);
                        }
                    }
                }

                // Marks the whole canvas as dirty once, after all pixels are written.
                canvas.AddDirtyRect(new Int32Rect(0, 0, canvas.PixelWidth, canvas.PixelHeight));
            }
            finally {
                canvas.Unlock();
            }
        }

        /// <summary>
        /// Zeroes a rectangle to transparent after clipping it to the canvas; for example,
        /// (8,0,10,4) on a 12-pixel-wide canvas writes a width of 4.
        /// </summary>
        static void ClearRect(WriteableBitmap canvas, Int32Rect r) {
            if (r.Width <= 0 || r.Height <= 0)
                return;
            int x = Math.Max(0, r.X);
            int y = Math.Max(0, r.Y);
            int w = Math.Min(r.Width, canvas.PixelWidth - x);
            int h = Math.Min(r.Height, canvas.PixelHeight - y);
            if (w <= 0 || h <= 0)
                return;
            int stride = w * 4;
            canvas.WritePixels(new Int32Rect(x, y, w, h), new byte[stride * h], stride, 0);
        }

        /// <summary>
        /// GIF delays are in hundredths of a second: 5 becomes 50 ms, and 0 or a missing value
        /// becomes 80 ms.
        /// </summary>
        static int ReadDelay(BitmapFrame frame) {
            try {
                if (frame.Metadata is BitmapMetadata m) {
                    object v = m.GetQuery("/grctlext/Delay");
                    if (v != null) {
                        int cs = Convert.ToInt32(v);
                        int ms = cs * 10;
                        return ms <= 0 ? 80 : ms;
                    }
                }
            }
            catch { }

            return 80;
        }

        /// <summary>
        /// A missing or unreadable disposal reads as 0, which leaves the canvas as drawn.
        /// </summary>
        static int ReadDisposal(BitmapFrame frame) {
            try {
                if (frame.Metadata is BitmapMetadata m) {
                    object v = m.GetQuery("/grctlext/Disposal");
                    if (v != null)
                        return Convert.ToInt32(v);
                }
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Missing metadata reads as 0, so a frame without an offset is drawn at the top-left.
        /// </summary>
        static int ReadMeta(BitmapFrame frame, string query) {
            try {
                if (frame.Metadata is BitmapMetadata m) {
                    object v = m.GetQuery(query);
                    if (v != null)
                        return Convert.ToInt32(v);
                }
            }
            catch { }

            return 0;
        }

        /// <summary>Reads an integer query from the GIF decoder's global metadata.</summary>
        static int ReadDecoderInt(GifBitmapDecoder decoder, string query) {
            // A result of 0 tells the caller to fall back to the first frame's pixel size.
            try {
                if (decoder.Metadata is BitmapMetadata m) {
                    object v = m.GetQuery(query);
                    if (v != null)
                        return Convert.ToInt32(v);
                }
            }
            catch { }

            return 0;
        }
    }
}
