/*
 * Shows an emoji as a downloaded Twemoji image, with the same text in an emoji font visible until
 * the image arrives, or for good if it never does. Reload runs on every Emoji change and calls
 * LoadTwemojiAsync. That method serves a bitmap from a shared memory cache, joins a download
 * already running for the same key, or starts DownloadAsync. DownloadAsync reads a disk cache or
 * fetches candidate file names, then decodes and freezes the bitmap and stores it in memory. The
 * static dictionaries are only touched while holding Gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GarviRia.Operator.UI;

/// <summary>
/// Colour emoji. PresentationCore/DirectWrite on Windows 7 frequently fails to draw
/// COLR (Segoe UI Emoji) glyphs. Render via Twemoji PNG, cached on disk.
/// </summary>
public sealed class EmojiIconView : Grid
{
    /// <summary>
    /// One client is shared by all instances, and each request gives up after eight seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly object Gate = new();
    /// <summary>
    /// Only successful loads are stored here, so an emoji that failed is tried again on its next
    /// request.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> MemCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Task<ImageSource?>> Inflight = new(StringComparer.OrdinalIgnoreCase);

    private readonly Image _image;
    private readonly TextBlock _fallback;
    /// <summary>
    /// Generation counter. Each Reload takes a new value, so a load that finishes after a later
    /// Reload can tell that it is stale.
    /// </summary>
    private int _gen;

    public EmojiIconView()
    {
        // These match the EmojiSize default of 22, whose change callback does not run for the
        // default value. The font size of 18 is close to 0.85 × 22.
        Width = 22;
        Height = 22;
        _image = new Image
        {
            Stretch = Stretch.Uniform,
            Visibility = Visibility.Collapsed,
            SnapsToDevicePixels = true
        };
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
        _fallback = new TextBlock
        {
            FontFamily = new FontFamily("Segoe UI Emoji"),
            FontSize = 18,
            Foreground = Brushes.Black,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        Children.Add(_fallback);
        // The image is added last so it draws over the fallback text.
        Children.Add(_image);
    }

    public static readonly DependencyProperty EmojiProperty =
        DependencyProperty.Register(nameof(Emoji), typeof(string), typeof(EmojiIconView),
            new PropertyMetadata(null, OnEmojiChanged));

    public static readonly DependencyProperty EmojiSizeProperty =
        DependencyProperty.Register(nameof(EmojiSize), typeof(double), typeof(EmojiIconView),
            new PropertyMetadata(22.0, OnSizeChanged));

    public string? Emoji
    {
        get => (string?)GetValue(EmojiProperty);
        set => SetValue(EmojiProperty, value);
    }

    public double EmojiSize
    {
        get => (double)GetValue(EmojiSizeProperty);
        set => SetValue(EmojiSizeProperty, value);
    }

    private static void OnEmojiChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is EmojiIconView v) v.Reload();
    }

    private static void OnSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not EmojiIconView v) return;
        var s = (double)e.NewValue;
        v.Width = s;
        v.Height = s;
        // For example, an EmojiSize of 40 gives a fallback font size of 34.
        v._fallback.FontSize = s * 0.85;
    }

    private async void Reload()
    {
        int gen = ++_gen;
        string? emoji = Emoji;
        // The fallback text is shown straight away and the old image is cleared, so a slow or
        // failed load never leaves the previous emoji on screen.
        _fallback.Text = emoji ?? "";
        _fallback.Visibility = Visibility.Visible;
        _image.Visibility = Visibility.Collapsed;
        _image.Source = null;
        if (string.IsNullOrWhiteSpace(emoji)) return;

        ImageSource? src = await LoadTwemojiAsync(emoji).ConfigureAwait(true);
        // A newer Reload started while this one was waiting, and showing this result would bring
        // back an older emoji.
        if (gen != _gen) return;
        if (src == null) return; // keep inky fallback visible
        _image.Source = src;
        _image.Visibility = Visibility.Visible;
        _fallback.Visibility = Visibility.Collapsed;
    }

    public static Task<ImageSource?> LoadTwemojiAsync(string emoji)
    {
        string? key = EmojiCatalog.ToNotoKey(emoji);
        if (key == null) return Task.FromResult<ImageSource?>(null);
        string twKey = key.Replace('_', '-');

        lock (Gate)
        {
            if (MemCache.TryGetValue(twKey, out ImageSource? hit))
                return Task.FromResult(hit);
            if (Inflight.TryGetValue(twKey, out Task<ImageSource?>? existing))
                return existing;
            // The continuation's lock waits until this block releases Gate, so the task is always
            // registered before it is removed. Callers that arrive in between all share the same
            // task.
            var task = DownloadAsync(twKey);
            Inflight[twKey] = task;
            _ = task.ContinueWith(_ =>
            {
                lock (Gate) Inflight.Remove(twKey);
            }, TaskScheduler.Default);
            return task;
        }
    }

    private static async Task<ImageSource?> DownloadAsync(string twKey)
    {
        try
        {
            string cache = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GarviRia.Operator", "emoji-twemoji");
            Directory.CreateDirectory(cache);
            string path = Path.Combine(cache, twKey + ".png");

            byte[]? bytes = null;
            // Cached files of 32 bytes or fewer are treated as broken and fetched again.
            if (File.Exists(path) && new FileInfo(path).Length > 32)
            {
                bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
            }
            else
            {
                // Candidates are tried in order. A non-success status or a body under 32 bytes
                // moves on to the next one, and the first good body is written to disk before the
                // loop stops.
                foreach (string key in TwemojiKeyCandidates(twKey))
                {
                    string url =
                        $"https://cdn.jsdelivr.net/gh/jdecked/twemoji@15.1.0/assets/72x72/{key}.png";
                    using HttpResponseMessage resp = await Http.GetAsync(url).ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode) continue;
                    bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    if (bytes.Length < 32)
                    {
                        bytes = null;
                        continue;
                    }
                    await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
                    break;
                }
            }

            if (bytes == null || bytes.Length < 32) return null;

            var bmp = new BitmapImage();
            using (var ms = new MemoryStream(bytes))
            {
                bmp.BeginInit();
                bmp.StreamSource = ms;
                // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                // disposed right after.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                bmp.DecodePixelWidth = 72;
                bmp.EndInit();
            }
            // This code runs on a pool thread after ConfigureAwait(false). Freezing the bitmap
            // lets the UI thread use it.
            if (bmp.CanFreeze) bmp.Freeze();
            lock (Gate) MemCache[twKey] = bmp;
            return bmp;
        }
        catch
        {
            // Any disk, network or decode failure returns null, which leaves the fallback text
            // showing.
            return null;
        }
    }

    private static IEnumerable<string> TwemojiKeyCandidates(string twKey)
    {
        yield return twKey;
        // A few jdecked names omit the ending variation selector.
        string trimmed = twKey.Replace("-fe0f", "").Replace("fe0f-", "").Replace("--", "-").Trim('-');
        if (trimmed != twKey) yield return trimmed;
    }
}
