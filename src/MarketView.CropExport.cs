/*
 * Turns a crop box that the user places over an image, animated image or video into a cropped file
 * for a group icon or list background, and merges the server's group list into the chat list. The
 * OK handler maps the on-screen mask to source pixels with GetCropPixelRect, picks an output size
 * and runs ExportCroppedMedia on a worker thread. That method tries the ffmpeg CLI found by
 * FindFfmpegCli, then frame-by-frame compositing in CropAnimatedGif for .gif files, then a still
 * JPEG written through WPF imaging. LoadGroupsAsync updates the chat list on the dispatcher and
 * loads media for the items that NeedsGroupMediaLoad selects. A static map keyed by relative path,
 * backed by a cache folder on disk, remembers local animated files and still images.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GarviRia.Operator.Core;
using GarviRia.Operator.Services;
using Microsoft.Web.WebView2.Core;

namespace GarviRia.Operator.UI
{
    public partial class MarketView : UserControl, IDisposable
    {
        /// <summary>
        /// Produces the cropped file, stores it in the pending icon or background fields with its
        /// preview, and closes the overlay. The overlay closes only on success: early returns,
        /// failures and exceptions (shown as an alert) leave it open so the user can retry.
        /// </summary>
        private async void BtnMediaCropOk_Click(object sender, RoutedEventArgs e)
        {
            // Marked handled before any early return, so every path stops the routed Click from
            // bubbling further.
            e.Handled = true;
            if (string.IsNullOrEmpty(_groupCropSourcePath))
                return;

            int imgW = _groupCropImgW;
            int imgH = _groupCropImgH;
            // When the stored source size is not usable, the displayed bitmap's pixel size stands
            // in. If no bitmap is shown there is nothing to map the mask onto, and the handler
            // returns without an alert.
            if (imgW <= 0 || imgH <= 0)
            {
                if (ImgMediaCrop.Source is BitmapSource shownBitmap)
                {
                    imgW = shownBitmap.PixelWidth;
                    imgH = shownBitmap.PixelHeight;
                }
                else
                {
                    return;
                }
            }

            try
            {
                // The transform and layout are refreshed before measuring, so the mask-to-pixel
                // mapping uses the current zoom and pan.
                ApplyGroupCropTransform();
                ImgMediaCrop?.UpdateLayout();
                var rect = GetCropPixelRect(imgW, imgH);
                // A crop narrower or shorter than 2 source pixels is rejected.
                if (rect.Width < 2 || rect.Height < 2)
                {
                    ShowChatAlert(Loc.Get("StrMarketCropTooSmall"));
                    return;
                }

                int outW;
                int outH;
                if (_groupCropForIcon)
                {
                    // Icons are always encoded at a fixed 256x256.
                    outW = 256;
                    outH = 256;
                }
                else
                {
                    // The background height is twice the list scale with a floor of 72, and the
                    // width follows the aspect aw. Example: scale 50 and aw 1.5 give outH=100 and
                    // outW=150. Scale 30 gives outH=72 and outW=108. Odd sizes are bumped by one
                    // because the yuv420p H.264 output needs even dimensions.
                    GetChatListBgAspect(out double aw, out double ah, out double scale);
                    outH = Math.Max(72, (int)Math.Round(scale * 2.0));
                    outW = Math.Max(2, (int)Math.Round(outH * aw));
                    if ((outW & 1) != 0) outW++;
                    if ((outH & 1) != 0) outH++;
                }

                var source = _groupCropSourcePath;
                // .gif and .webp sources count as animated, so they are exported through the GIF
                // route in the same way as videos.
                var sourceGif = Path.GetExtension(source).Equals(".gif", StringComparison.OrdinalIgnoreCase)
                              || Path.GetExtension(source).Equals(".webp", StringComparison.OrdinalIgnoreCase);

                // 后台线程导出，避免点 OK 后界面卡死
                var outPath = await Task.Run(() =>
                    ExportCroppedMedia(source, rect, outW, outH, false, _groupCropIsVideo || sourceGif));

                // If the export still produced a video file, it is converted to a list GIF. If a
                // video source produced nothing, a second pass forces MP4 output (forceVideo true,
                // no GIF) and converts that MP4 instead.
                if (!string.IsNullOrEmpty(outPath) && IsVideoMediaPath(outPath))
                    outPath = await Task.Run(() => ConvertVideoToListGif(outPath!, outW, outH));
                else if (string.IsNullOrEmpty(outPath) && _groupCropIsVideo)
                {
                    var mp4 = await Task.Run(() => ExportCroppedMedia(source, rect, outW, outH, true));
                    if (!string.IsNullOrEmpty(mp4))
                        outPath = await Task.Run(() => ConvertVideoToListGif(mp4!, outW, outH));
                }

                // An empty path or a file that no longer exists counts as a failed crop.
                if (string.IsNullOrEmpty(outPath) || !File.Exists(outPath))
                {
                    ShowChatAlert(Loc.Get("StrMarketCropFailed"));
                    return;
                }

                ImageSource? preview = null;
                bool isGif = Path.GetExtension(outPath!).Equals(".gif", StringComparison.OrdinalIgnoreCase);
                List<BitmapSource>? frames = null;
                List<int>? delays = null;
                if (isGif)
                {
                    // The GIF is decoded into frames and delays. If it does not yield more than
                    // one frame and the source is a video, the GIF export is run again. Its result
                    // is used only when it composes into several frames; otherwise the first
                    // output is kept.
                    if (!ChatListAnimImage.TryComposeGifFile(outPath!, out frames, out delays)
                        || frames.Count <= 1)
                    {
                        if (_groupCropIsVideo)
                        {
                            var gifPath = await Task.Run(() => ExportCroppedMedia(source, rect, outW, outH, false, true));
                            if (!string.IsNullOrEmpty(gifPath) && ChatListAnimImage.TryComposeGifFile(gifPath!, out frames, out delays)
                                && frames.Count > 1)
                            {
                                outPath = gifPath!;
                                isGif = true;
                            }
                        }
                    }
                }
                // The preview is loaded from whichever path was finally chosen, whether it is
                // animated or still.
                preview = LoadBitmapForCrop(outPath!);

                // The list path is kept only for GIF output. Frames are kept only when there is
                // more than one, and delays are kept only together with frames, so a single-frame
                // GIF is stored as a still.
                if (_groupCropForIcon)
                {
                    _pendingGroupIconLocal = outPath;
                    _pendingGroupIconListPath = isGif ? outPath : null;
                    _pendingGroupIconFrames = frames != null && frames.Count > 1 ? frames : null;
                    _pendingGroupIconDelays = _pendingGroupIconFrames != null ? delays : null;
                    ImgGroupIconPreview.Source = preview;
                    UpdateGroupMediaPlaceholders();
                }
                else
                {
                    _pendingGroupBgLocal = outPath;
                    _pendingGroupBgListPath = isGif ? outPath : null;
                    _pendingGroupBgFrames = frames != null && frames.Count > 1 ? frames : null;
                    _pendingGroupBgDelays = _pendingGroupBgFrames != null ? delays : null;
                    ImgGroupBgPreview.Source = preview;
                    UpdateGroupMediaPlaceholders();
                }

                HideMarketOverlay(MediaCropOverlay);
            }
            catch (Exception ex)
            {
                ShowChatAlert(ex.Message);
            }
        }

        /// <summary>
        /// Cancel closes the overlay without exporting and leaves any earlier pending icon or
        /// background unchanged.
        /// </summary>
        private void BtnMediaCropCancel_Click(object sender, RoutedEventArgs e)
        {
            HideMarketOverlay(MediaCropOverlay);
            e.Handled = true;
        }

        /// <summary>
        /// A click on the dimmed backdrop closes the overlay in the same way as Cancel.
        /// </summary>
        private void MediaCropOverlay_Backdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            HideMarketOverlay(MediaCropOverlay);
            e.Handled = true;
        }

        private void MediaCropCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 只吃掉事件，不关闭裁剪层
            if (!e.Handled)
                e.Handled = true;
        }

        /// <summary>裁剪框在图片原始像素坐标系中的区域。</summary>
        private Int32Rect GetCropPixelRect(int imgW, int imgH)
        {
            // Layout and transform are brought up to date first so the stage size and image
            // placement read below are current.
            MediaCropStage.UpdateLayout();
            ApplyGroupCropTransform();

            GetCropStageSize(out double sw, out double sh);

            double maskW = _groupCropMaskW;
            double maskH = _groupCropMaskH;
            // The mask is centred in the stage. The image is centred at zoom z and offset by the
            // pan, so a stage point p maps to the image pixel (p - origin) / z.
            double left = (sw - maskW) / 2;
            double top = (sh - maskH) / 2;
            // The zoom is floored at 1e-6 so the divisions below can never divide by zero.
            double z = Math.Max(1e-6, _groupCropZoom);
            double dispW = imgW * z;
            double dispH = imgH * z;
            double originX = (sw - dispW) / 2 + _groupCropPan.X;
            double originY = (sh - dispH) / 2 + _groupCropPan.Y;

            // Example: stage 400x400, mask 200x200 (left=top=100), image 800x600 at z=0.5 with no
            // pan. The displayed size is 400x300 and the origin is (0,50), giving ix0=200,
            // iy0=100, ix1=600, iy1=500.
            double ix0 = (left - originX) / z;
            double iy0 = (top - originY) / z;
            double ix1 = (left + maskW - originX) / z;
            double iy1 = (top + maskH - originY) / z;

            double cropW = maskW / z;
            double cropH = maskH / z;
            double cropRatio = cropW / Math.Max(1e-6, cropH);

            // The mask corners are floored and ceiled into a pixel box, then clamped so the box
            // starts inside the image and does not run past its edges. In the example the box is
            // 200,100,400,400 and stays unchanged.
            int x = (int)Math.Floor(Math.Min(ix0, ix1));
            int y = (int)Math.Floor(Math.Min(iy0, iy1));
            int w = (int)Math.Ceiling(Math.Abs(ix1 - ix0));
            int h = (int)Math.Ceiling(Math.Abs(iy1 - iy0));

            x = Math.Clamp(x, 0, Math.Max(0, imgW - 1));
            y = Math.Clamp(y, 0, Math.Max(0, imgH - 1));
            w = Math.Clamp(w, 1, imgW - x);
            h = Math.Clamp(h, 1, imgH - y);

            // The target size is the mask size in source pixels, clamped to at least 2 and at most
            // the image. If clamping changed the proportions, one side is shrunk back to the mask
            // ratio. Example: cropW=cropH=400 on an image 300 tall gives rh=300 and rw=400, and rw
            // is then cut to 300.
            int rw = Math.Clamp((int)Math.Round(cropW), 2, imgW);
            int rh = Math.Clamp((int)Math.Round(cropH), 2, imgH);
            if ((double)rw / rh > cropRatio + 0.001)
                rw = Math.Clamp((int)Math.Round(rh * cropRatio), 2, imgW);
            else if ((double)rw / rh < cropRatio - 0.001)
                rh = Math.Clamp((int)Math.Round(rw / cropRatio), 2, imgH);

            // The resized box keeps the centre of the clamped box and is shifted back inside the
            // image. rw never exceeds imgW, so the clamp range stays valid. In the example the
            // centre (400,300) yields 200,100,400,400.
            int cx = x + w / 2;
            int cy = y + h / 2;
            x = Math.Clamp(cx - rw / 2, 0, imgW - rw);
            y = Math.Clamp(cy - rh / 2, 0, imgH - rh);
            w = rw;
            h = rh;

            // Odd widths and heights lose one pixel to stay even for the video encoder, and the
            // box slides left or up if it would overrun the edge.
            if ((w & 1) != 0)
            {
                w = Math.Max(2, w - 1);
                if (x + w > imgW) x = imgW - w;
            }
            if ((h & 1) != 0)
            {
                h = Math.Max(2, h - 1);
                if (y + h > imgH) y = imgH - h;
            }

            return new Int32Rect(x, y, w, h);
        }

        /// <summary>
        /// Returns the path of a new temporary file, or null on failure. The source kind comes from
        /// its extension, unless forceVideo or forceGif overrides it.
        /// </summary>
        private static string? ExportCroppedMedia(string sourcePath, Int32Rect rect, int outW, int outH, bool forceVideo, bool forceGif = false)
        {
            var ext = Path.GetExtension(sourcePath).ToLowerInvariant();
            bool videoSource = forceVideo || ext == ".mp4" || ext == ".webm" || ext == ".mov" || ext == ".mkv";
            bool gifSource = forceGif || ext == ".gif" || ext == ".webp" || ext == ".avif" || ext == ".apng";
            // Every output gets a fresh GUID name in a shared temporary folder. CreateDirectory
            // does nothing if the folder already exists.
            var tmpDir = Path.Combine(Path.GetTempPath(), "garviria_group_crop");
            Directory.CreateDirectory(tmpDir);

            if (videoSource || gifSource)
            {
                var ffmpegForCrop = FindFfmpegCli();
                if (ffmpegForCrop != null)
                {
                    // GIF output is chosen when forceGif is set or when the source is animated but
                    // not a video; everything else becomes MP4.
                    bool exportGif = forceGif || (!videoSource && gifSource);
                    var outExt = exportGif ? ".gif" : ".mp4";
                    var outVideo = Path.Combine(tmpDir, $"crop_{Guid.NewGuid():N}{outExt}");
                    // The ffmpeg filter crops width:height:x:y from the source, then scales to the
                    // output size with Lanczos.
                    var crop = $"crop={rect.Width}:{rect.Height}:{rect.X}:{rect.Y},scale={outW}:{outH}:flags=lanczos";
                    string args;
                    if (exportGif)
                    {
                        // 动画 GIF 输出
                        var pal = crop + ",fps=12,split[s0][s1];[s0]palettegen=stats_mode=single[p];[s1][p]paletteuse";
                        var limit = videoSource ? "-t 8 " : "";
                        args =
                            $"-y -hide_banner -loglevel error -i \"{sourcePath}\" {limit}-vf \"{pal}\" -an -loop 0 \"{outVideo}\"";
                    }
                    else
                    {
                        // The MP4 route encodes H.264 in yuv420p, with faststart moving the index
                        // to the front of the file.
                        args =
                            $"-y -hide_banner -loglevel error -i \"{sourcePath}\" -vf \"{crop}\" -an " +
                            $"-c:v libx264 -pix_fmt yuv420p -movflags +faststart \"{outVideo}\"";
                    }
                    // Success needs exit code 0 and an output file that exists and is not empty;
                    // otherwise the fallbacks below run.
                    if (RunFfmpeg(ffmpegForCrop, args) && File.Exists(outVideo) && new FileInfo(outVideo).Length > 0)
                        return outVideo;
                }

                // Only .gif files have a managed fallback. When that also fails, video sources
                // return null, while other animated images fall through to the single-still JPEG
                // path.
                if (string.Equals(ext, ".gif", StringComparison.OrdinalIgnoreCase))
                {
                    var cropGif = CropAnimatedGif(sourcePath, rect, outW, outH, tmpDir);
                    if (cropGif != null) return cropGif;
                }

                // 裁剪視頻失敗時不回退整段原片（否則會變成「上傳整張」）
                if (forceVideo || videoSource) return null;
            }

            try
            {
                // OnLoad reads the whole file during EndInit. A relative path makes the Uri
                // constructor throw, which the catch turns into null.
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(sourcePath);
                bmp.EndInit();
                bmp.Freeze();

                // 裁剪后按输出尺寸缩放
                var cropped = new CroppedBitmap(bmp, rect);
                cropped.Freeze();

                // Separate X and Y factors stretch the crop to exactly outW by outH, with Max(1)
                // guarding against a zero size. Example: a 400x400 crop to 256x256 scales by 0.64.
                var scaled = new TransformedBitmap(cropped, new ScaleTransform(
                    outW / (double)Math.Max(1, cropped.PixelWidth),
                    outH / (double)Math.Max(1, cropped.PixelHeight)));
                scaled.Freeze();

                var jpgPath = Path.Combine(tmpDir, $"crop_{Guid.NewGuid():N}.jpg");
                // The JPEG is written at quality 90 and has no alpha channel.
                var enc = new JpegBitmapEncoder { QualityLevel = 90 };
                enc.Frames.Add(BitmapFrame.Create(scaled));
                using var fs = File.Create(jpgPath);
                enc.Save(fs);
                return jpgPath;
            }
            catch (Exception) { return null; }
        }

        /// <summary>逐帧合成并裁剪动画 GIF，输出裁剪缩放后的 GIF。</summary>
        private static string? CropAnimatedGif(string sourcePath, Int32Rect rect, int outW, int outH, string tmpDir)
        {
            // Frames are normalised to Pbgra32 so the loop below can read every pixel as 4 bytes
            // in B, G, R, A order.
            BitmapSource To32(BitmapSource src)
            {
                if (src.Format == PixelFormats.Pbgra32)
                {
                    if (src.CanFreeze && !src.IsFrozen) src.Freeze();
                    return src;
                }
                var cvt = new FormatConvertedBitmap(src, PixelFormats.Pbgra32, null, 0);
                cvt.Freeze();
                return cvt;
            }

            try
            {
                using var stream = File.OpenRead(sourcePath);
                // OnLoad decodes every frame up front, before the stream is disposed at the end of
                // the try.
                var decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                if (decoder.Frames.Count == 0) return null;

                // The compositing canvas takes the first frame's size, and the crop rectangle is
                // clamped again against that canvas.
                int fullW = decoder.Frames[0].PixelWidth;
                int fullH = decoder.Frames[0].PixelHeight;

                int cx = Math.Clamp(rect.X, 0, Math.Max(0, fullW - 1));
                int cy = Math.Clamp(rect.Y, 0, Math.Max(0, fullH - 1));
                int cw = Math.Clamp(rect.Width, 1, fullW - cx);
                int ch = Math.Clamp(rect.Height, 1, fullH - cy);
                var cropRect = new Int32Rect(cx, cy, cw, ch);

                // The canvas starts fully transparent because a zeroed buffer is written into it.
                var canvasWb = new WriteableBitmap(fullW, fullH, 96, 96, PixelFormats.Pbgra32, null);
                var canvasBuf = new byte[canvasWb.BackBufferStride * fullH];
                canvasWb.WritePixels(new Int32Rect(0, 0, fullW, fullH), canvasBuf, canvasWb.BackBufferStride, 0);

                var encoder = new GifBitmapEncoder();
                int prevDisposal = 0;
                Int32Rect prevRegion = default;
                byte[]? restoreBuf = null;

                for (int fi = 0; fi < decoder.Frames.Count; fi++)
                {
                    var frame = decoder.Frames[fi];
                    // The GIF disposal method and the frame offset come from the metadata, with 0
                    // passed as the default.
                    int disposal = ReadInt(frame, "/grctlext/Disposal", 0);
                    int left = ReadInt(frame, "/imgdesc/Left", 0);
                    int top = ReadInt(frame, "/imgdesc/Top", 0);

                    if (fi > 0)
                    {
                        // Before each later frame, the previous frame's disposal is applied.
                        // Method 2 clears that frame's rectangle to transparent; method 3 restores
                        // the whole canvas from the copy taken before that frame was drawn.
                        if (prevDisposal == 2)
                        {
                            var zero = new byte[prevRegion.Width * 4 * prevRegion.Height];
                            canvasWb.WritePixels(prevRegion, zero, prevRegion.Width * 4, 0);
                        }
                        else if (prevDisposal == 3 && restoreBuf != null)
                        {
                            canvasWb.WritePixels(new Int32Rect(0, 0, fullW, fullH), restoreBuf, canvasWb.BackBufferStride, 0);
                        }
                    }

                    // A frame with disposal 3 needs the canvas as it was before the frame drew, so
                    // the canvas is copied first.
                    if (disposal == 3)
                    {
                        restoreBuf = new byte[canvasWb.BackBufferStride * fullH];
                        canvasWb.CopyPixels(restoreBuf, canvasWb.BackBufferStride, 0);
                    }

                    var frame32 = To32(frame);
                    int fw = frame32.PixelWidth;
                    int fh = frame32.PixelHeight;
                    int stride32 = fw * 4;
                    var pixels = new byte[stride32 * fh];
                    frame32.CopyPixels(pixels, stride32, 0);

                    // The back buffer is written through a raw pointer, which needs Lock and a
                    // dirty rectangle before Unlock. The unsafe block requires unsafe code to be
                    // enabled for the project.
                    canvasWb.Lock();
                    try
                    {
                        // Each frame pixel is drawn at its offset. Pixels outside the canvas and
                        // fully transparent pixels are skipped, and opaque pixels overwrite the
                        // canvas.
                        for (int row = 0; row < fh; row++)
                        {
                            int ty = top + row;
                            if (ty < 0 || ty >= fullH) continue;
                            for (int col = 0; col < fw; col++)
                            {
                                int tx = left + col;
                                if (tx < 0 || tx >= fullW) continue;
                                int si = row * stride32 + col * 4;
                                byte a = pixels[si + 3];
                                if (a == 0) continue;
                                unsafe
                                {
                                    byte* dst = (byte*)canvasWb.BackBuffer + ty * canvasWb.BackBufferStride + tx * 4;
                                    if (a == 255)
                                    {
                                        dst[0] = pixels[si];
                                        dst[1] = pixels[si + 1];
                                        dst[2] = pixels[si + 2];
                                        dst[3] = 255;
                                    }
                                    else
                                    {
                                        // Partial alpha mixes the channels linearly. Example:
                                        // a=128, source 200, canvas 100 gives (25600+12700)/255 =
                                        // 150. Alpha is added and capped at 255.
                                        int inv = 255 - a;
                                        dst[0] = (byte)((pixels[si] * a + dst[0] * inv) / 255);
                                        dst[1] = (byte)((pixels[si + 1] * a + dst[1] * inv) / 255);
                                        dst[2] = (byte)((pixels[si + 2] * a + dst[2] * inv) / 255);
                                        dst[3] = (byte)Math.Min(255, dst[3] + a);
                                    }
                                }
                            }
                        }
                        canvasWb.AddDirtyRect(new Int32Rect(0, 0, fullW, fullH));
                    }
                    finally
                    {
                        canvasWb.Unlock();
                    }

                    // A frozen snapshot is cropped and scaled for the encoder, so later drawing on
                    // the live canvas cannot change frames already queued.
                    var snapshot = new WriteableBitmap(canvasWb);
                    snapshot.Freeze();

                    var cropped = new CroppedBitmap(snapshot, cropRect);
                    var scaled = new TransformedBitmap(cropped,
                        new ScaleTransform((double)outW / cw, (double)outH / ch));
                    encoder.Frames.Add(BitmapFrame.Create(scaled));

                    prevDisposal = disposal;
                    // This frame's disposal method and rectangle are kept for the step at the
                    // start of the next iteration.
                    prevRegion = new Int32Rect(left, top, fw, fh);
                }

                var outPath = Path.Combine(tmpDir, $"crop_{Guid.NewGuid():N}.gif");
                using var ofs = File.Create(outPath);
                encoder.Save(ofs);
                return outPath;
            }
            catch { return null; }
        }

        /// <summary>
        /// The fixed candidate folders are tried in order and the first existing ffmpeg.exe wins.
        /// PATH is searched only after that, and null means no CLI was found.
        /// </summary>
        private static string? FindFfmpegCli()
        {
            var installDir = AppPaths.InstallDirectory;
            var candidates = new[]
            {
                Path.Combine(installDir, "ffmpeg.exe"),
                Path.Combine(installDir, "dll", "ffmpeg.exe"),
                Path.Combine(installDir, "tools", "ffmpeg.exe"),
                Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe"),
                Path.Combine(AppContext.BaseDirectory, "dll", "ffmpeg.exe"),
            };
            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate))
                    return candidate;
            }

            try
            {
                var pathVar = Environment.GetEnvironmentVariable("PATH");
                if (!string.IsNullOrEmpty(pathVar))
                {
                    // Empty PATH entries are dropped and the rest are trimmed. Any exception
                    // during the scan is swallowed and leads to null.
                    foreach (var dir in pathVar.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var exe = Path.Combine(dir.Trim(), "ffmpeg.exe");
                        if (File.Exists(exe))
                            return exe;
                    }
                }
            }
            catch { }

            return null;
        }

        private static bool RunFfmpeg(string ffmpeg, string args)
        {
            try
            {
                using var proc = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = ffmpeg,
                        Arguments = args,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardError = true,
                        RedirectStandardOutput = true,
                    }
                };
                proc.Start();
                // Both redirected pipes are drained in the background so ffmpeg never blocks
                // writing to them, while the wait below still times out.
                _ = proc.StandardError.ReadToEndAsync();
                _ = proc.StandardOutput.ReadToEndAsync();
                // ffmpeg gets 180000 ms (3 minutes). On timeout the whole process tree is killed
                // and the run counts as failed.
                if (!proc.WaitForExit(180000))
                {
                    try { proc.Kill(true); } catch { }
                    return false;
                }
                // Only exit code 0 counts as success; a failed start or any other exception also
                // returns false.
                return proc.ExitCode == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Requires a market client and a login. With awaitMedia the method also waits for all
        /// media loads; without it, loads are started and not awaited. Errors are swallowed.
        /// </summary>
        private async Task LoadGroupsAsync(bool awaitMedia = false)
        {
            if (_market == null || string.IsNullOrEmpty(_login))
                return;

            try
            {
                // ConfigureAwait(false) may resume off the UI thread, so the chat list is changed
                // only inside Dispatcher.InvokeAsync.
                var groups = await _market.GetGroupsAsync(default).ConfigureAwait(false);
                var mediaTargets = new List<ChatListItemVm>();
                // mediaTargets is filled inside the dispatcher callback and read only after that
                // call completes.
                await Dispatcher.InvokeAsync(() => ApplyGroupsToChatList(groups, mediaTargets));
                if (mediaTargets.Count == 0)
                    return;

                if (awaitMedia)
                {
                    await Task.WhenAll(mediaTargets.Select(LoadGroupMediaAsync)).ConfigureAwait(true);
                    return;
                }

                foreach (var item in mediaTargets)
                    _ = LoadGroupMediaAsync(item);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Merges the server's groups into _chatList and collects into mediaOut the items whose
        /// icon or background must be (re)loaded. Must run on the UI thread, as LoadGroupsAsync
        /// arranges.
        /// </summary>
        private void ApplyGroupsToChatList(IReadOnlyList<MarketGroupInfo> groups, List<ChatListItemVm> mediaOut)
        {
            EnsureGlobalChatItem();
            var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var group in groups)
            {
                // The global channel is recognised by its flag or by the key "global". It reuses
                // the existing item or creates one, and is kept at index 0.
                if (group.IsGlobal || string.Equals(group.ChannelKey, "global", StringComparison.OrdinalIgnoreCase))
                {
                    var globalItem = FindChatItem("global") ?? ChatListItemVm.Global();
                    if (!_chatList.Contains(globalItem))
                        _chatList.Insert(0, globalItem);

                    // The old relative paths are read before ApplyGroupInfo overwrites them, so
                    // NeedsGroupMediaLoad can tell whether they changed.
                    var prevIconRel = globalItem.IconRel;
                    var prevBgRel = globalItem.BgRel;
                    globalItem.ApplyGroupInfo(group, _login);
                    globalItem.GroupId = group.Id;
                    // Editing is allowed for the "chatadmin" login or when the group grants it.
                    globalItem.CanEdit = string.Equals(_login, "chatadmin", StringComparison.OrdinalIgnoreCase) || group.CanEdit;
                    globalItem.IsPinned = _pinnedChatKeys.Contains(globalItem.Key);
                    seenKeys.Add(globalItem.Key);
                    TryAdoptSharedGroupMedia(globalItem);
                    if (NeedsGroupMediaLoad(globalItem, prevIconRel, prevBgRel))
                        mediaOut.Add(globalItem);
                }
                else
                {
                    var item = FindGroupItem(group.Id);
                    // New items are built from the group with their pin state and start with null
                    // previous paths, so any icon or background they have counts as changed. Only
                    // existing items go through ApplyGroupInfo.
                    bool isNew = item == null;
                    if (item == null)
                    {
                        item = ChatListItemVm.FromGroup(group, _login);
                        item.IsPinned = _pinnedChatKeys.Contains(item.Key);
                        _chatList.Add(item);
                    }

                    var prevIconRel = isNew ? null : item.IconRel;
                    var prevBgRel = isNew ? null : item.BgRel;
                    if (!isNew)
                        item.ApplyGroupInfo(group, _login);
                    else
                        TryAdoptSharedGroupMedia(item);

                    seenKeys.Add(item.Key);
                    if (NeedsGroupMediaLoad(item, prevIconRel, prevBgRel))
                        mediaOut.Add(item);
                }
            }

            // Walks backwards so RemoveAt does not shift entries still to be visited. Group
            // entries missing from this response are dropped, while the global item and entries
            // that are not groups stay.
            for (int i = _chatList.Count - 1; i >= 0; i--)
            {
                var entry = _chatList[i];
                if (entry.IsGroup && !entry.IsGlobal && !seenKeys.Contains(entry.Key))
                    _chatList.RemoveAt(i);
            }
        }

        /// <summary>
        /// An icon is needed when it has a path and that path changed, no image is loaded, or it is
        /// a GIF with no local file. A background is needed when it has a path and that path
        /// changed, no image is loaded, or no local file is recorded. Paths are compared ignoring
        /// case.
        /// </summary>
        private static bool NeedsGroupMediaLoad(ChatListItemVm item, string? prevIconRel, string? prevBgRel)
        {
            bool iconChanged = !string.Equals(prevIconRel, item.IconRel, StringComparison.OrdinalIgnoreCase);
            bool bgChanged = !string.Equals(prevBgRel, item.BgRel, StringComparison.OrdinalIgnoreCase);

            bool needIcon = !string.IsNullOrEmpty(item.IconRel)
                && (iconChanged
                    || item.AvatarImage == null
                    || (string.IsNullOrEmpty(item.IconLocalPath)
                        && Path.GetExtension(item.IconRel ?? "").Equals(".gif", StringComparison.OrdinalIgnoreCase)));
            bool needBg = !string.IsNullOrEmpty(item.BgRel)
                && (bgChanged || item.BackgroundImage == null || string.IsNullOrEmpty(item.BgLocalPath));

            return needIcon | needBg;
        }

        private ChatListItemVm? FindGroupItem(long groupId)
        {
            // The global item is excluded, so group ids match only ordinary groups, and the first
            // match is returned.
            return _chatList.FirstOrDefault(c => c.IsGroup && !c.IsGlobal && c.GroupId == groupId);
        }

        /// <summary>
        /// Returns the first of the two paths that exists on disk and ends in .gif, or null when
        /// neither qualifies.
        /// </summary>
        private static string? PreferGifPath(string? primary, string? fallback)
        {
            if (!string.IsNullOrEmpty(primary) && File.Exists(primary)
                && Path.GetExtension(primary).Equals(".gif", StringComparison.OrdinalIgnoreCase))
                return primary;
            if (!string.IsNullOrEmpty(fallback) && File.Exists(fallback)
                && Path.GetExtension(fallback).Equals(".gif", StringComparison.OrdinalIgnoreCase))
                return fallback;
            return null;
        }

        private static string GroupMediaCacheKey(string? fileRel)
        {
            // Backslashes become '/', and surrounding whitespace and leading slashes are removed.
            // Any character other than a letter, digit, '-', '.' or '_' becomes '_'. Example:
            // "\groups/12/icon 1.gif" gives "groups_12_icon_1.gif", and empty input gives "media".
            var rel = (fileRel ?? "").Replace('\\', '/').Trim().TrimStart('/');
            var sb = new StringBuilder(rel.Length);
            foreach (var ch in rel)
            {
                if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_')
                    sb.Append(ch);
                else
                    sb.Append('_');
            }
            return sb.Length > 0 ? sb.ToString() : "media";
        }

        private static string GroupAnimCacheDir()
        {
            // The animation cache lives under the local application data folder and is created on
            // every call.
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarviRia", "group_anim");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Copies an animated file into the cache under a name built from its relative path (or
        /// fallbackKey) plus the source extension, defaulting to .gif. It records the copy under
        /// that path and returns the cached path. On any error the source path is returned
        /// unchanged.
        /// </summary>
        private static string CacheGroupAnimFile(string sourcePath, string? fileRel, string fallbackKey)
        {
            try
            {
                var dir = GroupAnimCacheDir();
                var key = !string.IsNullOrEmpty(fileRel) ? GroupMediaCacheKey(fileRel) : fallbackKey;
                var ext = Path.GetExtension(sourcePath);
                if (string.IsNullOrEmpty(ext))
                    ext = ".gif";
                var dest = Path.Combine(dir, key + ext);
                // The copy is skipped when the source already is the cache file; otherwise an
                // existing cache file is overwritten.
                if (!string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
                    File.Copy(sourcePath, dest, true);
                RememberGroupMediaLocal(fileRel, dest, null);
                return dest;
            }
            catch
            {
                return sourcePath;
            }
        }

        /// <summary>
        /// With no relative path, RememberGroupMediaLocal returns early, so this overload caches
        /// the file without recording it in the map.
        /// </summary>
        private static string CacheGroupAnimFile(string sourcePath, string key)
        {
            return CacheGroupAnimFile(sourcePath, null, key);
        }

        private static void RememberGroupMediaLocal(string? fileRel, string? animPath, ImageSource? still)
        {
            if (string.IsNullOrEmpty(fileRel))
                return;

            // The map key is the normalised relative path, not the sanitised file name, and
            // matches the lookup in TryGetRememberedGroupMedia. Fields are only overwritten with
            // non-null values, and the animation path only when its file exists.
            var rel = fileRel.Replace('\\', '/').Trim().TrimStart('/');
            var entry = GroupMediaLocalByRel.GetOrAdd(rel, _ => new GroupMediaLocalEntry());
            if (!string.IsNullOrEmpty(animPath) && File.Exists(animPath))
                entry.AnimPath = animPath;
            if (still != null)
                entry.Still = still;
        }

        private static bool TryGetRememberedGroupMedia(string? fileRel, out string? animPath, out ImageSource? still)
        {
            animPath = null;
            still = null;
            if (string.IsNullOrEmpty(fileRel))
                return false;

            var rel = fileRel.Replace('\\', '/').Trim().TrimStart('/');
            // On a map miss, the cache folder is searched for key.* and the first hit is adopted.
            // Example: "icons/a.gif" is cached as "icons_a.gif.gif" and found by the pattern
            // "icons_a.gif.*". Folder errors count as not found.
            if (!GroupMediaLocalByRel.TryGetValue(rel, out var entry))
            {
                var key = GroupMediaCacheKey(fileRel);
                var dir = GroupAnimCacheDir();
                string? found = null;
                try
                {
                    foreach (var file in Directory.EnumerateFiles(dir, key + ".*"))
                    {
                        found = file;
                        break;
                    }
                }
                catch { }

                if (found == null)
                    return false;

                entry = GroupMediaLocalByRel.GetOrAdd(rel, _ => new GroupMediaLocalEntry());
                entry.AnimPath = found;
            }

            // A remembered animation path is returned only while its file still exists. The result
            // is true when an animation path or a still image is available.
            if (!string.IsNullOrEmpty(entry.AnimPath) && File.Exists(entry.AnimPath))
                animPath = entry.AnimPath;
            still = entry.Still;
            return animPath != null || still != null;
        }
    }
}
