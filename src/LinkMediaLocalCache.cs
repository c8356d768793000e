using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarviRia.Operator.UI;

/// <summary>
/// What the chat learnt about links, kept across runs under %LOCALAPPDATA%\GarviRia\link_media:
/// titles, thumbnails (files beside the index) and the attachment a link's video was resolved to.
/// The index is one JSON file keyed by url, read on first use and rewritten on every change.
/// </summary>
internal static class LinkMediaLocalCache
{
    private sealed class Entry
    {
        public string? Title { get; set; }
        public string? ThumbFile { get; set; }
        public string? FileRel { get; set; }
        public string? FileName { get; set; }
    }

    private static readonly object Gate = new();
    private static Dictionary<string, Entry>? s_index;

    public static string? TryGetTitle(string url)
    {
        lock (Gate)
            return Index().TryGetValue(url, out var e) && !string.IsNullOrWhiteSpace(e.Title) ? e.Title : null;
    }

    public static void RememberTitle(string url, string title)
    {
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(title)) return;
        lock (Gate)
        {
            EntryFor(url).Title = title.Trim();
            Save();
        }
    }

    /// <summary>The saved thumbnail's file, or null when there is none or it was deleted.</summary>
    public static string? TryGetThumbPath(string url)
    {
        lock (Gate)
        {
            if (!Index().TryGetValue(url, out var e) || string.IsNullOrEmpty(e.ThumbFile)) return null;
            var path = Path.Combine(Dir(), e.ThumbFile);
            return File.Exists(path) ? path : null;
        }
    }

    /// <summary>Stores a downloaded thumbnail's bytes as the link's thumbnail.</summary>
    public static void RememberThumb(string url, byte[] bytes)
    {
        if (string.IsNullOrWhiteSpace(url) || bytes.Length == 0) return;
        lock (Gate)
        {
            var name = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant() + ".thumb";
            try { File.WriteAllBytes(Path.Combine(Dir(), name), bytes); }
            catch (IOException) { return; }
            catch (UnauthorizedAccessException) { return; }
            EntryFor(url).ThumbFile = name;
            Save();
        }
    }

    /// <summary>
    /// The attachment a link was resolved to before; fileName falls back to the path's last
    /// segment, title is the link's remembered title.
    /// </summary>
    public static bool TryGetResolved(string url, out string fileRel, out string fileName, out string? title)
    {
        fileRel = "";
        fileName = "";
        title = null;
        lock (Gate)
        {
            if (string.IsNullOrEmpty(url) || !Index().TryGetValue(url, out var e) || string.IsNullOrEmpty(e.FileRel))
                return false;
            fileRel = e.FileRel;
            fileName = string.IsNullOrEmpty(e.FileName) ? Path.GetFileName(e.FileRel) : e.FileName;
            title = string.IsNullOrWhiteSpace(e.Title) ? null : e.Title;
            return true;
        }
    }

    /// <summary>A blank title keeps the one already remembered.</summary>
    public static void RememberResolved(string url, string fileRel, string? fileName, string? title)
    {
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(fileRel)) return;
        lock (Gate)
        {
            var e = EntryFor(url);
            e.FileRel = fileRel;
            e.FileName = fileName;
            if (!string.IsNullOrWhiteSpace(title)) e.Title = title.Trim();
            Save();
        }
    }

    private static string Dir()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarviRia", "link_media");
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string IndexPath() => Path.Combine(Dir(), "index.json");

    private static Entry EntryFor(string url)
    {
        var index = Index();
        if (!index.TryGetValue(url, out var e))
            index[url] = e = new Entry();
        return e;
    }

    /// <summary>Called under Gate. A missing or unreadable index starts empty.</summary>
    private static Dictionary<string, Entry> Index()
    {
        if (s_index != null) return s_index;
        try
        {
            var path = IndexPath();
            if (File.Exists(path))
                s_index = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return s_index ??= new Dictionary<string, Entry>(StringComparer.Ordinal);
    }

    /// <summary>Called under Gate. A failed write keeps the change for this run only.</summary>
    private static void Save()
    {
        try { File.WriteAllText(IndexPath(), JsonSerializer.Serialize(s_index)); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
