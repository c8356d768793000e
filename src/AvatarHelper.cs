/*
 * Builds avatar images for chat users: either a coloured square with one or two initials, or a
 * photo downloaded over HTTP and decoded into a frozen bitmap. One lock guards three shared
 * collections. The cache holds photos keyed by trimmed login and letter bitmaps keyed with a
 * "letter:" prefix and a size; one set lists logins whose download is in flight and another lists
 * logins whose download failed. GetAvatar returns a letter avatar at once and fetches the photo in
 * the background, while TryLoadPhotoAsync awaits the same steps. Both record failures, so a login
 * is not fetched again until Invalidate clears it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GarviRia.Operator.UI;

/// <summary>
/// Avatar resolver for operator chat.
/// Falls back to letter avatars; caches decoded images by login.
/// </summary>
public static class AvatarHelper
{
    /// <summary>
    /// Eight background colours; ColorFor picks one per login so a user keeps the same colour
    /// everywhere.
    /// </summary>
    private static readonly System.Windows.Media.Color[] Palette = new[]
    {
        System.Windows.Media.Color.FromRgb(225, 112, 118),
        System.Windows.Media.Color.FromRgb(250, 167, 116),
        System.Windows.Media.Color.FromRgb(166, 149, 225),
        System.Windows.Media.Color.FromRgb(123, 200, 98),
        System.Windows.Media.Color.FromRgb(110, 201, 203),
        System.Windows.Media.Color.FromRgb(101, 170, 221),
        System.Windows.Media.Color.FromRgb(238, 122, 174),
        System.Windows.Media.Color.FromRgb(228, 181, 93),
    };

    /// <summary>
    /// Case-insensitive, so "Alice" and "alice" share photo and letter entries.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> PhotoFetchStarted = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A login here makes GetAvatar and TryLoadPhotoAsync skip the network until Invalidate removes
    /// it or a later successful download clears it.
    /// </summary>
    private static readonly HashSet<string> PhotoFetchFailed = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Gate = new();

    /// <summary>
    /// A request taking longer than eight seconds throws, lands in the catch blocks below and marks
    /// the login as failed.
    /// </summary>
    private static readonly HttpClient SharedHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(8),
    };

    public static void Invalidate(string? login = null)
    {
        lock (Gate)
        {
            if (string.IsNullOrEmpty(login))
            {
                // A full invalidation drops only photos; letter bitmaps depend solely on login and
                // size, so they stay cached.
                foreach (var k in Cache.Keys.Where(k => !k.StartsWith("letter:", StringComparison.Ordinal)).ToList())
                    Cache.Remove(k);
                PhotoFetchStarted.Clear();
                PhotoFetchFailed.Clear();
                return;
            }

            // A per-login call removes the photo and both flags, allowing a new download on the
            // next request, but keeps that login's letter bitmaps.
            var key = login.Trim();
            Cache.Remove(key);
            PhotoFetchStarted.Remove(key);
            PhotoFetchFailed.Remove(key);
        }
    }

    /// <summary>Cached photo only — no letter fallback (caller shows letter separately).</summary>
    public static ImageSource? TryGetCachedPhoto(string? login)
    {
        var key = (login ?? "").Trim();
        if (string.IsNullOrEmpty(key))
            return null;
        lock (Gate)
        {
            // A login that itself begins with "letter:" never yields a photo here, since such keys
            // are reserved for letter bitmaps.
            if (Cache.TryGetValue(key, out var hit) && !IsLetterKey(key))
                return hit;
        }
        return null;
    }

    public static ImageSource? GetBestAvatar(string? login, int pixelSize = 128)
        => TryGetCachedPhoto(login) ?? CreateLetterAvatar(login, pixelSize);

    private static bool IsLetterKey(string key)
        => key.StartsWith("letter:", StringComparison.OrdinalIgnoreCase);

    /// <summary>Two-letter stack, e.g. GarviRia.Windows.Client → GW.</summary>
    public static string LettersFor(string? login)
    {
        // Null, empty or whitespace-only logins show "?".
        if (string.IsNullOrWhiteSpace(login))
            return "?";
        var trimmed = login.Trim();
        var parts = trimmed.Split(new[] { ' ', '_', '-', '.' }, StringSplitOptions.RemoveEmptyEntries);
        // With separators the initials come from the first two parts; otherwise from the first two
        // characters, e.g. "anna" gives "AN" and "x" gives "X".
        if (parts.Length >= 2)
            return $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[1][0])}";
        if (trimmed.Length >= 2)
            return $"{char.ToUpperInvariant(trimmed[0])}{char.ToUpperInvariant(trimmed[1])}";
        return $"{char.ToUpperInvariant(trimmed[0])}";
    }

    public static System.Windows.Media.Color ColorFor(string? login)
    {
        if (string.IsNullOrWhiteSpace(login))
            return Palette[0];
        unchecked
        {
            // Lower-cased and trimmed first, so the colour ignores case and surrounding spaces.
            // Example: "ab" hashes to 97*31+98 = 3105, and 3105 % 8 = 1 selects the second colour.
            var hash = 0;
            var key = login.Trim().ToLowerInvariant();
            foreach (var c in key)
                hash = hash * 31 + c;
            // The hash is taken as unsigned so that every value, int.MinValue included, gives an
            // index; the remainder picks one of eight palette colours.
            return Palette[(uint)hash % (uint)Palette.Length];
        }
    }

    public static Brush BrushFor(string? login)
    {
        // A new brush is made per call; freezing it makes it immutable and usable across threads.
        var brush = new SolidColorBrush(ColorFor(login));
        if (brush.CanFreeze)
            brush.Freeze();
        return brush;
    }

    /// <summary>Solid square with centered letters (login, not vCard display name).</summary>
    public static ImageSource CreateLetterAvatar(string? login, int pixelSize = 128)
    {
        // Sizes are clamped to 32–512 before building the key, e.g. a request for 20 with login
        // "Bob " becomes key "letter:bob:32".
        pixelSize = Math.Clamp(pixelSize, 32, 512);
        var cacheKey = "letter:" + (login ?? "?").Trim().ToLowerInvariant() + ":" + pixelSize;
        lock (Gate)
        {
            // The lookup and the later store are separate locks, so two threads can both render
            // the same key; the last write wins with an equivalent bitmap.
            if (Cache.TryGetValue(cacheKey, out var hit))
                return hit;
        }

        var letters = LettersFor(login);
        var bg = ColorFor(login);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var rect = new Rect(0, 0, pixelSize, pixelSize);
            dc.DrawRectangle(new SolidColorBrush(bg), null, rect);

            // One letter is drawn larger than two: at 128 pixels, two letters use 48.64 and one
            // uses 61.44.
            var fontSize = pixelSize * (letters.Length >= 2 ? 0.38 : 0.48);
            double pixelsPerDip = 1.0;
            try
            {
                // DPI scaling is taken from the main window when one exists; otherwise, or if the
                // query throws, 1.0 is used.
                if (Application.Current?.MainWindow is not null)
                    pixelsPerDip = VisualTreeHelper.GetDpi(Application.Current.MainWindow).PixelsPerDip;
            }
            catch { }
            var ft = new FormattedText(
                letters,
                CultureInfo.CurrentUICulture,
                System.Windows.FlowDirection.LeftToRight,
                new Typeface(new System.Windows.Media.FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
                fontSize,
                System.Windows.Media.Brushes.White,
                pixelsPerDip);
            // Centres the text box inside the square using its measured width and height.
            var x = (pixelSize - ft.Width) / 2;
            var y = (pixelSize - ft.Height) / 2;
            dc.DrawText(ft, new System.Windows.Point(x, y));
        }

        // Rendered at 96 DPI so one device-independent unit equals one pixel and the bitmap is
        // exactly pixelSize square.
        var bmp = new RenderTargetBitmap(
            pixelSize,
            pixelSize,
            96,
            96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(visual);
        if (bmp.CanFreeze)
            bmp.Freeze();

        lock (Gate)
        {
            Cache[cacheKey] = bmp;
        }

        return bmp;
    }

    /// <summary>
    /// Photo from HTTP URL, else deterministic letter avatar.
    /// </summary>
    public static ImageSource GetAvatar(
        string? login,
        string? avatarUrl,
        int decodeWidth = 128,
        Action<ImageSource>? onPhotoReady = null)
    {
        var key = (login ?? "").Trim();
        // Without a login the "?" letter avatar is returned and no download is tried.
        if (string.IsNullOrEmpty(key))
            return CreateLetterAvatar("?", decodeWidth);

        if (TryGetCachedPhoto(key) is { } cached)
            return cached;

        // The letter avatar is never smaller than 64 pixels here, even for smaller decode widths.
        var letter = CreateLetterAvatar(key, Math.Max(decodeWidth, 64));

        if (string.IsNullOrWhiteSpace(avatarUrl))
            return letter;

        bool shouldStart;
        lock (Gate)
        {
            if (PhotoFetchFailed.Contains(key))
                return letter;
            // Add returns false when a download for this login is already running, so concurrent
            // callers get the letter avatar and only one request is made.
            shouldStart = PhotoFetchStarted.Add(key);
        }

        if (!shouldStart)
            return letter;

        var url = avatarUrl;
        var width = decodeWidth;
        _ = Task.Run(async () =>
        {
            try
            {
                using var resp = await SharedHttp.GetAsync(url).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    lock (Gate)
                        PhotoFetchFailed.Add(key);
                    return;
                }

                var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (bytes.Length < 32)
                {
                    lock (Gate)
                        PhotoFetchFailed.Add(key);
                    return;
                }

                // The photo is decoded at the first caller's width and cached once; later calls
                // with other widths get that same image.
                var img = DecodeImage(bytes, width);
                if (img is null)
                {
                    lock (Gate)
                        PhotoFetchFailed.Add(key);
                    return;
                }

                lock (Gate)
                {
                    Cache[key] = img;
                    PhotoFetchFailed.Remove(key);
                }

                // The callback runs on a thread-pool thread; the image is frozen, but callers must
                // marshal any UI update themselves.
                onPhotoReady?.Invoke(img);
            }
            catch
            {
                lock (Gate)
                    PhotoFetchFailed.Add(key);
            }
            finally
            {
                // Clearing the in-flight flag in every outcome keeps a success or failure from
                // blocking later requests for this login.
                lock (Gate)
                    PhotoFetchStarted.Remove(key);
            }
        });

        return letter;
    }

    public static async Task<ImageSource?> TryLoadPhotoAsync(
        string? login,
        string? avatarUrl,
        int decodeWidth = 128)
    {
        var key = (login ?? "").Trim();
        if (string.IsNullOrEmpty(key) || string.IsNullOrWhiteSpace(avatarUrl))
            return null;

        if (TryGetCachedPhoto(key) is { } cached)
            return cached;

        // Unlike GetAvatar this path ignores the in-flight set, so it can download alongside a
        // background fetch for the same login.
        lock (Gate)
        {
            if (PhotoFetchFailed.Contains(key))
                return null;
        }

        try
        {
            using var resp = await SharedHttp.GetAsync(avatarUrl).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                lock (Gate)
                    PhotoFetchFailed.Add(key);
                return null;
            }

            var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            // Responses shorter than 32 bytes are treated as failures without trying to decode
            // them.
            if (bytes.Length < 32)
            {
                lock (Gate)
                    PhotoFetchFailed.Add(key);
                return null;
            }

            var img = DecodeImage(bytes, decodeWidth);
            if (img is null)
            {
                lock (Gate)
                    PhotoFetchFailed.Add(key);
                return null;
            }

            lock (Gate)
            {
                Cache[key] = img;
                PhotoFetchFailed.Remove(key);
            }

            return img;
        }
        catch
        {
            lock (Gate)
                PhotoFetchFailed.Add(key);
            return null;
        }
    }

    public static ImageSource? DecodeImage(byte[] bytes, int decodeWidth = 0)
    {
        try
        {
            // OnLoad makes EndInit read the whole stream, so disposing the MemoryStream afterwards
            // does not affect the bitmap.
            using var ms = new MemoryStream(bytes);
            var img = new BitmapImage();
            img.BeginInit();
            img.StreamSource = ms;
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            // Setting only the width keeps the aspect ratio; 0 or less decodes at native size. Any
            // decode error returns null.
            if (decodeWidth > 0)
                img.DecodePixelWidth = decodeWidth;
            img.EndInit();
            if (img.CanFreeze)
                img.Freeze();
            return img;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Load image from disk (chat image messages). Decoded width capped for bubble rendering.</summary>
    public static ImageSource? LoadLocalImage(string path, int decodeWidth = 720)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad reads the file fully during EndInit, so the file is not kept open afterwards;
            // missing files and load errors return null.
            img.UriSource = new Uri(Path.GetFullPath(path));
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            if (decodeWidth > 0)
                img.DecodePixelWidth = decodeWidth;
            img.EndInit();
            if (img.CanFreeze)
                img.Freeze();
            return img;
        }
        catch
        {
            return null;
        }
    }
}
