using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;

namespace GarviRia.Operator.UI;

/// <summary>
/// The chat's emoji: the picker's list, emoji-only message detection, the code-point key that
/// names an emoji's Twemoji PNG and Noto Lottie file, and the Lottie files kept on disk.
/// </summary>
public static class EmojiCatalog
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly object Gate = new();
    private static readonly Dictionary<string, Task<string?>> Inflight = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The emoji the picker and the reaction list offer.</summary>
    public static IReadOnlyList<string> PickerEmojis { get; } =
    [
        "😀", "😁", "😂", "🤣", "😊", "😉", "😍", "🥰", "😘", "😎",
        "🤔", "😐", "🙄", "😏", "😢", "😭", "😡", "🤯", "😱", "🥳",
        "😴", "🤝", "👍", "👎", "👌", "👏", "🙏", "💪", "🫡", "👀",
        "❤\uFE0F", "💔", "🔥", "💯", "✅", "❌", "⭐", "🎉", "💰", "🚀",
    ];

    /// <summary>
    /// True when the text, whitespace aside, is nothing but whole emoji (ZWJ sequences, skin
    /// tones, flags and keycaps count as one each); emojis gets them in order.
    /// </summary>
    public static bool TryParseEmojiOnly(string text, out IReadOnlyList<string> emojis)
    {
        emojis = Array.Empty<string>();
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var found = new List<string>();
        var e = StringInfo.GetTextElementEnumerator(text);
        while (e.MoveNext())
        {
            string element = e.GetTextElement();
            if (string.IsNullOrWhiteSpace(element))
                continue;
            if (!IsWholeEmoji(element))
                return false;
            found.Add(element);
        }
        emojis = found;
        return true;
    }

    /// <summary>The emoji's code points in lower-case hex joined by '_', e.g. "1f44d_1f3fb"; FE0F is kept.</summary>
    public static string? ToNotoKey(string emoji)
    {
        if (string.IsNullOrWhiteSpace(emoji))
            return null;
        var sb = new StringBuilder();
        foreach (Rune r in emoji.Trim().EnumerateRunes())
        {
            if (sb.Length > 0) sb.Append('_');
            sb.Append(r.Value.ToString("x", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Local path of the emoji's animated Noto Lottie JSON, downloaded once and kept in
    /// %LOCALAPPDATA%\GarviRia.Operator\emoji-lottie; null when there is none or the download fails.
    /// </summary>
    public static Task<string?> GetLottiePathAsync(string emoji)
    {
        string? key = ToNotoKey(emoji);
        if (key == null) return Task.FromResult<string?>(null);

        lock (Gate)
        {
            // Concurrent requests for one emoji share a download; a failure is not remembered.
            if (Inflight.TryGetValue(key, out Task<string?>? existing))
                return existing;
            var task = DownloadLottieAsync(key);
            Inflight[key] = task;
            _ = task.ContinueWith(_ =>
            {
                lock (Gate) Inflight.Remove(key);
            }, TaskScheduler.Default);
            return task;
        }
    }

    private static async Task<string?> DownloadLottieAsync(string key)
    {
        try
        {
            string cache = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GarviRia.Operator", "emoji-lottie");
            Directory.CreateDirectory(cache);
            string path = Path.Combine(cache, key + ".json");
            if (File.Exists(path) && new FileInfo(path).Length > 32)
                return path;

            string url = $"https://fonts.gstatic.com/s/e/notoemoji/latest/{key}/lottie.json";
            using HttpResponseMessage resp = await Http.GetAsync(url).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            byte[] bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            if (bytes.Length <= 32) return null;
            await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
            return path;
        }
        catch
        {
            return null;
        }
    }

    private static bool IsWholeEmoji(string element)
    {
        var cps = new List<int>();
        foreach (Rune r in element.EnumerateRunes())
            cps.Add(r.Value);

        int first = cps[0];
        // A flag is exactly two regional indicators.
        if (IsRegionalIndicator(first))
            return cps.Count == 2 && IsRegionalIndicator(cps[1]);
        // A keycap: 0-9, # or *, an optional FE0F, then U+20E3.
        if (first is >= '0' and <= '9' or '#' or '*')
            return (cps.Count == 2 && cps[1] == 0x20E3)
                   || (cps.Count == 3 && cps[1] == 0xFE0F && cps[2] == 0x20E3);
        if (!IsPictographic(first))
            return false;

        for (int i = 1; i < cps.Count; i++)
        {
            int cp = cps[i];
            if (cp == 0x200D)
            {
                // A joiner must join two pictographs.
                if (i + 1 >= cps.Count || !IsPictographic(cps[i + 1]))
                    return false;
                i++;
            }
            else if (cp != 0xFE0F
                     && cp is not (>= 0x1F3FB and <= 0x1F3FF) // skin tones
                     && cp is not (>= 0xE0020 and <= 0xE007F)) // tag sequence (subdivision flags)
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsRegionalIndicator(int cp) => cp is >= 0x1F1E6 and <= 0x1F1FF;

    private static bool IsPictographic(int cp) => cp switch
    {
        0x00A9 or 0x00AE or 0x203C or 0x2049 or 0x2122 or 0x2139 => true,
        >= 0x2194 and <= 0x2199 or >= 0x21A9 and <= 0x21AA => true,
        >= 0x231A and <= 0x231B or 0x2328 or 0x23CF or >= 0x23E9 and <= 0x23F3 or >= 0x23F8 and <= 0x23FA => true,
        0x24C2 or >= 0x25AA and <= 0x25AB or 0x25B6 or 0x25C0 or >= 0x25FB and <= 0x25FE => true,
        >= 0x2600 and <= 0x27BF => true,
        >= 0x2934 and <= 0x2935 or >= 0x2B05 and <= 0x2B07 or >= 0x2B1B and <= 0x2B1C or 0x2B50 or 0x2B55 => true,
        0x3030 or 0x303D or 0x3297 or 0x3299 => true,
        >= 0x1F000 and <= 0x1FAFF => !IsRegionalIndicator(cp),
        >= 0x1FC00 and <= 0x1FFFD => true,
        _ => false,
    };
}
