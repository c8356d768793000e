/*
 * Produces a poster frame and the true pixel size of a local video file, and sizes preview boxes
 * for message cards from pixel sizes or from a link's URL. TryCaptureAsync first looks in a
 * temp-folder cache made of a JPEG plus a "WxH" text file. On a miss it takes the shared semaphore
 * and hands the work to CaptureCoreAsync, which runs MediaPlayer on the WPF dispatcher and falls
 * back to FFmpegMp4Playback when MediaPlayer fails. FitBox holds the sizing rules, and
 * FitLinkPreviewBox and the reference constants feed it for links that have no real frame.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GarviRia.Operator.Video;

namespace GarviRia.Operator.UI;

/// <summary>
/// Первый кадр локального видео — оценка разрешения и размера карточки сообщения по пикселям,
/// а не по {seconds} с сервера (длительность там — болванка, видео может быть вертикальным 1080×1920).
/// Эталоны: youtube.com/shorts — портрет 9:16; YouTube/Vimeo и прочее — альбомный 16:9.
/// </summary>
internal static class VideoPosterHelper
{
    /// <summary>
    /// Reference frame sizes; their 1080:1920 ratio (0.5625) is the portrait target used by
    /// CropToPortrait and FitLinkPreviewBox.
    /// </summary>
    public const int PortraitRefW = 1080;
    public const int PortraitRefH = 1920;
    public const int LandscapeRefW = 1920;
    public const int LandscapeRefH = 1080;

    /// <summary>Кадр видео: в кеш схлопываются скачанные и открытые через «Поделиться» (совпадение полного пути).</summary>
    public static async Task<(BitmapSource? Image, int Width, int Height)> TryCaptureAsync(
        string? localPath, CancellationToken ct = default)
    {
        // A missing or blank path gives the same (null, 0, 0) result as a failed capture, so
        // callers check Width/Height rather than catching.
        if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
            return (null, 0, 0);

        var fi = new FileInfo(localPath);
        // The cache key hashes path, length and last-write ticks, so replacing or editing the file
        // at the same path yields a new key; only the first 20 hex chars (80 bits) are kept as the
        // file name.
        var baseName = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(localPath + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks))
        ).Substring(0, 20);

        var dir = Path.Combine(Path.GetTempPath(), "GarviRia", "video-posters");
        Directory.CreateDirectory(dir);
        var posterPath = Path.Combine(dir, baseName + ".jpg");
        var metaPath = Path.Combine(dir, baseName + ".meta");  // "WxH"

        // Both files must exist and the meta must parse to two positive ints, otherwise the code
        // falls through to a fresh capture and overwrites both files.
        if (File.Exists(posterPath) && File.Exists(metaPath))
        {
            try
            {
                var meta = (await File.ReadAllTextAsync(metaPath, ct).ConfigureAwait(false)).Trim().Split('x');
                if (meta.Length == 2 && int.TryParse(meta[0], out var cw) && int.TryParse(meta[1], out var ch)
                    && cw > 0 && ch > 0)
                {
                    // The cached hit returns the original video dimensions from the meta file, not
                    // the smaller poster's pixel size.
                    var cached = await LoadBitmapAsync(posterPath).ConfigureAwait(false);
                    if (cached is { } ci)
                        return (ci, cw, ch);
                }
            }
            catch { /* пересоберём */ }
        }

        // Только последовательные capture: один кадр за раз.
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Only capture is serialized; cache reads above run without the semaphore.
            return await CaptureCoreAsync(localPath, posterPath, metaPath).ConfigureAwait(false);
        }
        finally
        {
            Gate.Release();
        }
    }

    private static Task<(BitmapSource? Image, int Width, int Height)> CaptureCoreAsync(
        string localPath, string posterPath, string metaPath)
    {
        // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline on the
        // dispatcher thread when the result is set there.
        var tcs = new TaskCompletionSource<(BitmapSource?, int, int)>(TaskCreationOptions.RunContinuationsAsynchronously);
        (Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher).BeginInvoke(async () =>
        {
            try
            {
                // Declared outside the inner try so the finally can close the player and dispose
                // the timer on every path, including the fallback.
                MediaPlayer? player = null;
                CancellationTokenSource? cts = null;
                try
                {
                    var openTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    EventHandler openHandler = (_, _) => openTcs.TrySetResult();
                    EventHandler<ExceptionEventArgs> failHandler = (_, e) =>
                        openTcs.TrySetException(e.ErrorException ?? new InvalidOperationException("MediaFailed"));

                    player = new MediaPlayer { ScrubbingEnabled = true, Volume = 0 };
                    player.MediaOpened += openHandler;
                    player.MediaFailed += failHandler;
                    player.Open(new Uri(localPath, UriKind.Absolute));

                    // The 12-second limit applies only to waiting for MediaOpened/MediaFailed;
                    // after that the timer has no effect.
                    cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                    await using var _ = cts.Token.Register(() => openTcs.TrySetCanceled());

                    // ConfigureAwait(true) keeps the continuation on the dispatcher, which owns
                    // the MediaPlayer; a timeout or MediaFailed throws here and sends control to
                    // the fallback catch.
                    try { await openTcs.Task.ConfigureAwait(true); }
                    finally
                    {
                        player.MediaOpened -= openHandler;
                        player.MediaFailed -= failHandler;
                    }

                    var naturalW = player.NaturalVideoWidth;
                    var naturalH = player.NaturalVideoHeight;
                    // A file that opens but has no video track (for example audio only) reports
                    // zero natural size and ends with an empty result, without trying the
                    // fallback.
                    if (naturalW <= 0 || naturalH <= 0)
                    {
                        tcs.TrySetResult((null, 0, 0));
                        return;
                    }

                    player.Pause();
                    // Seeks slightly past zero with scrubbing on, then waits 120 ms so a decoded
                    // frame exists before rendering; without the delay the bitmap can come out
                    // blank.
                    player.Position = TimeSpan.FromMilliseconds(80);
                    await Task.Delay(120).ConfigureAwait(true);

                    // Масштаб под 640px по длинной стороне.
                    const int overlayLongSide = 640;
                    // Never upscales: a 1920×1080 video gives scale 1/3, so pw=640, ph=360, while
                    // a 320×240 video stays 320×240.
                    var previewScale = Math.Min(1.0, (double)overlayLongSide / Math.Max(naturalW, naturalH));
                    var pw = Math.Max(1, (int)Math.Round(naturalW * previewScale));
                    var ph = Math.Max(1, (int)Math.Round(naturalH * previewScale));

                    var videoDrawing = new VideoDrawing { Player = player, Rect = new Rect(0, 0, pw, ph) };
                    var visual = new DrawingVisual();
                    using (var ctx = visual.RenderOpen()) ctx.DrawDrawing(videoDrawing);
                    var rtb = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
                    rtb.Render(visual);
                    // Frozen so the bitmap can be used from threads other than the dispatcher that
                    // created it.
                    rtb.Freeze();

                    // A failed cache write is ignored; the frame is still returned, and the next
                    // call simply captures again.
                    try
                    {
                        var enc = new JpegBitmapEncoder { QualityLevel = 85 };
                        enc.Frames.Add(BitmapFrame.Create(rtb));
                        await using (var fs = File.Create(posterPath))
                        {
                            enc.Save(fs);
                        }
                        // The meta stores the natural size, not pw×ph, so cache hits report the
                        // same dimensions as fresh captures.
                        await File.WriteAllTextAsync(metaPath, $"{naturalW}x{naturalH}").ConfigureAwait(true);
                    }
                    catch { /* ок */ }

                    tcs.TrySetResult((rtb, naturalW, naturalH));
                }
                catch
                {
                    try
                    {
                        // Fallback reached on any exception in the MediaPlayer path; its result is
                        // cached the same way, but the meta is written synchronously here.
                        var (image, w, h) = FFmpegMp4Playback.TryCapturePoster(localPath);
                        if (image is not null && w > 0 && h > 0)
                        {
                            try
                            {
                                var enc = new JpegBitmapEncoder { QualityLevel = 85 };
                                enc.Frames.Add(BitmapFrame.Create(image));
                                await using (var fs = File.Create(posterPath))
                                {
                                    enc.Save(fs);
                                }
                                File.WriteAllText(metaPath, $"{w}x{h}");
                            }
                            catch { }
                            tcs.TrySetResult((image, w, h));
                            return;
                        }
                    }
                    catch { }

                    // Any fallback failure or empty fallback result ends as (null, 0, 0), not as a
                    // faulted task.
                    tcs.TrySetResult((null, 0, 0));
                }
                finally
                {
                    cts?.Dispose();
                    try
                    {
                        player?.Close();
                    }
                    catch { /* ок */ }
                }
            }
            catch (Exception ex)
            {
                // Only exceptions that escape the inner handlers reach here, and they fault the
                // returned task instead of being lost on the dispatcher.
                tcs.TrySetException(ex);
            }
        });
        return tcs.Task;
    }

    private static Task<BitmapSource?> LoadBitmapAsync(string path)
    {
        var tcs = new TaskCompletionSource<BitmapSource?>();
        (Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher).BeginInvoke(() =>
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit and releases it, so the cache file is
                // not held open and can be overwritten by a later capture.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                bmp.EndInit();
                bmp.Freeze();
                tcs.TrySetResult(bmp);
            }
            catch
            {
                // An unreadable cached JPEG yields null, which makes TryCaptureAsync skip the hit
                // and capture again.
                tcs.TrySetResult(null);
            }
        });
        return tcs.Task;
    }

    /// <summary>
    /// Размер коробки под кадр, вписанный в maxW×maxH;
    /// не меньше 120×80, если влезает, чтобы
    /// карточка в WPF Grid никогда не вырождалась.
    /// </summary>
    public static Size FitBox(int naturalW, int naturalH, double maxW = 280, double maxH = 400)
    {
        // Unknown size falls back to a 240×160 box, clipped to the limits.
        if (naturalW <= 0 || naturalH <= 0)
            return new Size(Math.Min(maxW, 240), Math.Min(maxH, 160));

        var fitW = maxW / naturalW;
        var fitH = maxH / naturalH;
        // Uniform scale that fits both limits: 1920×1080 in 280×400 gives min(0.146, 0.370), so
        // the box is 280×158; 1080×1920 gives 225×400.
        var fit = Math.Min(fitW, fitH);

        // Кадры от 64×64 увеличивать не больше чем в 1,25 раза.
        var capUpscale = naturalW >= 64 && naturalH >= 64;
        if (capUpscale)
            fit = Math.Min(fit, 1.25);

        var w = Math.Round(naturalW * fit);
        var h = Math.Round(naturalH * fit);

        var minW = 120d;
        var minH = 80d;
        // Raises a box under 120×80 to the minimum, then shrinks it back into maxW×maxH. For
        // 1000×100 the box goes 280×28, then 800×80, then back to 280×28, so the minimum is
        // dropped when it cannot fit.
        if (w < minW || h < minH)
        {
            var scaleUp = Math.Max(minW / Math.Max(w, 1), minH / Math.Max(h, 1));
            w = Math.Round(w * scaleUp);
            h = Math.Round(h * scaleUp);

            var shrink = Math.Min(maxW / w, maxH / h);
            if (shrink < 1.0)
            {
                w = Math.Round(w * shrink);
                h = Math.Round(h * shrink);
            }
        }

        // Floors each side at 1 so the returned Size is never zero.
        return new Size(Math.Max(1, w), Math.Max(1, h));
    }

    /// <summary>Обрезает кадр по центру до портретного 9:16.</summary>
    public static BitmapSource CropToPortrait(BitmapSource src)
    {
        var w = src.PixelWidth;
        var h = src.PixelHeight;
        if (w <= 0 || h <= 0) return src;

        int cropW, cropH, offX, offY;
        // Wider than 9:16 trims the sides, otherwise the top and bottom. For 1920×1080:
        // cropW=round(1080×0.5625)=608 (607.5 rounds to even), offX=656.
        if ((double)w / h > (double)PortraitRefW / PortraitRefH)
        {
            cropH = h;
            cropW = Math.Max(1, (int)Math.Round(h * (double)PortraitRefW / PortraitRefH));
            offX = Math.Max(0, (w - cropW) / 2);
            offY = 0;
        }
        else
        {
            cropW = w;
            cropH = Math.Max(1, (int)Math.Round(w / ((double)PortraitRefW / PortraitRefH)));
            offX = 0;
            offY = Math.Max(0, (h - cropH) / 2);
        }

        // Already 9:16 (or rounding asks for the full frame): the source is returned unchanged
        // rather than wrapped.
        if (cropW >= w && cropH >= h) return src;
        // Clamps so the rectangle stays inside the source after rounding.
        cropW = Math.Min(cropW, w - offX);
        cropH = Math.Min(cropH, h - offY);

        var cropped = new CroppedBitmap(src,
            new Int32Rect(offX, offY, cropW, cropH));
        // Freezes only when possible, since a CroppedBitmap over an unfrozen source may not be
        // freezable.
        if (cropped.CanFreeze) cropped.Freeze();
        return cropped;
    }

    /// <summary>Шорты / TikTok / Reels — вертикальные 9:16.</summary>
    public static bool IsVerticalPlatformUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        // A plain case-insensitive substring test on the whole URL, with no parsing, so a match
        // anywhere in the string (including the query) counts.
        return url.Contains("/shorts/", StringComparison.OrdinalIgnoreCase)
               || url.Contains("youtube.com/short", StringComparison.OrdinalIgnoreCase)
               || url.Contains("tiktok.com", StringComparison.OrdinalIgnoreCase)
               || url.Contains("vm.tiktok.com", StringComparison.OrdinalIgnoreCase)
               || url.Contains("/reel/", StringComparison.OrdinalIgnoreCase)
               || url.Contains("/reels/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Размер превью ссылки: вертикальные платформы — 9:16, иначе по миниатюре, без неё — 16:9.</summary>
    public static Size FitLinkPreviewBox(string? url, int thumbW = 0, int thumbH = 0,
        double maxW = 280, double maxH = 400)
    {
        // A URL match wins over a supplied thumbnail size; only when neither applies is the
        // landscape reference used.
        if (IsVerticalPlatformUrl(url))
            return FitBox(PortraitRefW, PortraitRefH, maxW, maxH);
        if (thumbW > 0 && thumbH > 0)
            return FitBox(thumbW, thumbH, maxW, maxH);
        return FitBox(LandscapeRefW, LandscapeRefH, maxW, maxH);
    }

    /// <summary>Длительность локального видео; открытия ждём не дольше 8 с.</summary>
    public static Task<TimeSpan?> TryGetDurationAsync(string? localPath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
            return Task.FromResult<TimeSpan?>(null);

        // Unlike capture, this does not take the semaphore, so it may run alongside a capture.
        var tcs = new TaskCompletionSource<TimeSpan?>(TaskCreationOptions.RunContinuationsAsynchronously);

        (Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher).BeginInvoke(async () =>
        {
            try
            {
                var player = new MediaPlayer { Volume = 0 };
                try
                {
                    var openTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    EventHandler openHandler = (_, _) => openTcs.TrySetResult();
                    EventHandler<ExceptionEventArgs> failHandler = (_, e) =>
                        openTcs.TrySetException(e.ErrorException ?? new InvalidOperationException("MediaFailed"));

                    player.MediaOpened += openHandler;
                    player.MediaFailed += failHandler;
                    player.Open(new Uri(localPath, UriKind.Absolute));

                    // Linked to the caller's token, so either caller cancellation or the 8-second
                    // limit ends the wait.
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    cts.CancelAfter(TimeSpan.FromSeconds(8));

                    await using var _ = cts.Token.Register(() => openTcs.TrySetCanceled());

                    try { await openTcs.Task.ConfigureAwait(true); }
                    finally
                    {
                        player.MediaOpened -= openHandler;
                        player.MediaFailed -= failHandler;
                    }

                    // A duration that MediaPlayer cannot report (no TimeSpan, e.g. Automatic)
                    // becomes null, just like open failures.
                    var dur = player.NaturalDuration.HasTimeSpan ? player.NaturalDuration.TimeSpan : (TimeSpan?)null;
                    tcs.TrySetResult(dur);
                }
                catch
                {
                    // Timeout, cancellation and MediaFailed all resolve to null rather than
                    // faulting, so callers never see OperationCanceledException from here.
                    tcs.TrySetResult(null);
                }
                finally
                {
                    try
                    {
                        // Close runs on every path so the media file is released.
                        player.Close();
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });

        return tcs.Task;
    }

    /// <summary>
    /// Одна MediaPlayer + VideoDrawing за раз: захват кадров идёт строго по одному.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
}
