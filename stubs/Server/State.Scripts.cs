using System.Text;

namespace GarviRia.StandIn;

/// <summary>
/// One user's cloud scripts: relative paths with forward slashes mapped to a file's bytes, or to
/// null for a folder. The root ("") always exists.
/// </summary>
public sealed class ScriptTree
{
    private readonly SortedDictionary<string, byte[]?> _entries = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The path in canonical form, or null when it is not a plain relative path.</summary>
    public static string? Normalize(string? rel)
    {
        string p = (rel ?? "").Replace('\\', '/').Trim('/');
        if (p.Length == 0) return "";
        var parts = p.Split('/');
        return parts.Any(s => s.Length == 0 || s == "." || s == "..") ? null : p;
    }

    private static string ParentOf(string rel) => rel.Contains('/') ? rel[..rel.LastIndexOf('/')] : "";
    private static string NameOf(string rel) => rel.Contains('/') ? rel[(rel.LastIndexOf('/') + 1)..] : rel;

    public bool IsDir(string rel) => rel == "" || (_entries.TryGetValue(rel, out var v) && v == null);
    public bool Exists(string rel) => rel == "" || _entries.ContainsKey(rel);
    public byte[]? ReadFile(string rel) => _entries.TryGetValue(rel, out var v) ? v : null;

    /// <summary>The folder's direct children: (name, isDir, size).</summary>
    public IEnumerable<(string Name, bool IsDir, long Size)> List(string folder) =>
        _entries.Where(kv => string.Equals(ParentOf(kv.Key), folder, StringComparison.OrdinalIgnoreCase))
            .Select(kv => (NameOf(kv.Key), kv.Value == null, (long)(kv.Value?.Length ?? 0)));

    public void AddFolder(string rel)
    {
        if (rel == "") return;
        AddFolder(ParentOf(rel));
        _entries.TryAdd(rel, null);
    }

    public void AddFile(string rel, byte[] data)
    {
        AddFolder(ParentOf(rel));
        _entries[rel] = data;
    }

    /// <summary>A free path for name in folder: "name", then "name (2)", "name (3)"... before the extension.</summary>
    public string FreePath(string folder, string name)
    {
        string stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
        for (int i = 1; ; i++)
        {
            string candidate = i == 1 ? name : $"{stem} ({i}){ext}";
            string rel = folder == "" ? candidate : $"{folder}/{candidate}";
            if (!Exists(rel)) return rel;
        }
    }

    private List<string> Subtree(string rel) =>
        _entries.Keys.Where(k => string.Equals(k, rel, StringComparison.OrdinalIgnoreCase)
                                 || k.StartsWith(rel + "/", StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>Renames or moves; null on success, else the reason.</summary>
    public string? Move(string src, string dst)
    {
        if (src == "" || !Exists(src)) return "Нет такого файла или папки";
        // A change of letter case only is a rename too, though the names compare equal.
        if (dst == "" || (Exists(dst) && !string.Equals(dst, src, StringComparison.OrdinalIgnoreCase))) return "Такое имя уже занято";
        if (!IsDir(ParentOf(dst))) return "Нет папки назначения";
        if (dst.StartsWith(src + "/", StringComparison.OrdinalIgnoreCase)) return "Нельзя переместить папку в саму себя";
        foreach (var key in Subtree(src))
        {
            var value = _entries[key];
            _entries.Remove(key);
            _entries[dst + key[src.Length..]] = value;
        }
        return null;
    }

    public bool Delete(string rel)
    {
        if (rel == "" || !Exists(rel)) return false;
        foreach (var key in Subtree(rel)) _entries.Remove(key);
        return true;
    }

    /// <summary>Copies a folder beside itself as "name (копия)", "name (копия 2)"...; answers the copy's path.</summary>
    public string CopyFolder(string rel)
    {
        string parent = ParentOf(rel), name = NameOf(rel), dst;
        for (int i = 1; ; i++)
        {
            string candidate = i == 1 ? $"{name} (копия)" : $"{name} (копия {i})";
            dst = parent == "" ? candidate : $"{parent}/{candidate}";
            if (!Exists(dst)) break;
        }
        foreach (var key in Subtree(rel))
            _entries[dst + key[rel.Length..]] = _entries[key]?.ToArray();
        return dst;
    }

    /// <summary>Every user starts with the same few folders and scripts.</summary>
    public static ScriptTree Seeded(string login)
    {
        var t = new ScriptTree();
        void Add(string rel, string text) => t.AddFile(rel, Encoding.UTF8.GetBytes($"// {login}: {rel}\n{text}\n"));
        Add("hello.gfl", "print(\"hello\")");
        Add("Фарм/farm_basic.gfl", "loop { click(420, 310); wait(1500) }");
        Add("Фарм/farm_night.gfl", "loop { click(420, 310); wait(3000) }");
        Add("Торговля/auction.gfl", "open(\"auction\"); buy_cheapest()");
        Add("Торговля/Архив/old_trade.gfl", "open(\"trade\")");
        return t;
    }
}

public sealed partial class State
{
    private readonly Dictionary<string, ScriptTree> _scripts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The user's script tree, seeded on first use (call under Gate).</summary>
    public ScriptTree ScriptsOf(string login)
    {
        if (!_scripts.TryGetValue(login, out var t))
            _scripts[login] = t = ScriptTree.Seeded(login);
        return t;
    }
}
