using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace GarviRia.Operator.Services;

// Attachments: one local copy per (fileRel, fileName) under %LOCALAPPDATA%\GarviRia\market_cache\attachments,
// downloaded once and shared by the players, the previews and the uploads that seed it.
public sealed partial class MarketService
{
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> s_attachmentGates = new(StringComparer.Ordinal);

    private static string AttachmentCacheDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GarviRia", "market_cache", "attachments");

    /// <summary>
    /// The cache path of an attachment: a folder named by a hash of fileRel, holding the file under
    /// its own name (the extension kept for the players).
    /// </summary>
    private static string AttachmentCachePath(string fileRel, string? fileName)
    {
        string name = string.IsNullOrWhiteSpace(fileName) ? Path.GetFileName(fileRel.Replace('\\', '/')) : fileName;
        name = string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
        if (name.Length > 80) name = name[^80..];
        return Path.Combine(AttachmentFolder(fileRel), name);
    }

    private static string AttachmentFolder(string fileRel)
    {
        var hash = SHA1.HashData(Encoding.UTF8.GetBytes(fileRel.Replace('\\', '/')));
        return Path.Combine(AttachmentCacheDirectory, Convert.ToHexString(hash, 0, 8).ToLowerInvariant());
    }

    private string AttachmentUrl(string fileRel) =>
        "api/market/files/" + string.Join("/", fileRel.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.EscapeDataString));

    /// <summary>The local copy when it is already there, without waiting; null otherwise.</summary>
    public static string? TryPeekCachedAttachment(string fileRel, string? fileName)
    {
        if (string.IsNullOrEmpty(fileRel)) return null;
        string path = AttachmentCachePath(fileRel, fileName);
        return File.Exists(path) ? path : null;
    }

    public string? TryGetCachedAttachment(string fileRel, string? fileName) => TryPeekCachedAttachment(fileRel, fileName);

    /// <summary>Drops the local copy (a broken file), so the next request downloads it again.</summary>
    public void InvalidateLocalAttachment(string fileRel, string? fileName)
    {
        if (string.IsNullOrEmpty(fileRel)) return;
        try { File.Delete(AttachmentCachePath(fileRel, fileName)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Takes a file just uploaded from this machine as the cached copy of its attachment.</summary>
    public void SeedLocalAttachment(string fileRel, string? fileName, string localPath)
    {
        if (string.IsNullOrEmpty(fileRel) || !File.Exists(localPath)) return;
        try
        {
            string path = AttachmentCachePath(fileRel, fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.Copy(localPath, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The local path of the attachment, downloaded on the first request (concurrent requests for
    /// the same file wait for that one download); null when the server no longer has it.
    /// </summary>
    public async Task<string?> EnsureLocalAttachmentAsync(string fileRel, string? fileName, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(fileRel)) return null;
        string path = AttachmentCachePath(fileRel, fileName);
        if (File.Exists(path)) return path;

        var gate = s_attachmentGates.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (File.Exists(path)) return path;
            using var resp = await _http.GetAsync(AttachmentUrl(fileRel), HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            if (resp.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone) return null;
            await EnsureOkAsync(resp).ConfigureAwait(false);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Written under a temporary name first, so a cancelled download never passes for the file.
            string part = path + ".part";
            await using (var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var dst = File.Create(part))
                await src.CopyToAsync(dst, ct).ConfigureAwait(false);
            File.Move(part, path, overwrite: true);
            return path;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Saves a copy of the attachment at destinationPath (from the cache when it is there).</summary>
    public async Task DownloadAttachmentAsync(string fileRel, string destinationPath)
    {
        // Any name the attachment was cached under will do: the folder is fileRel's.
        string folder = AttachmentFolder(fileRel);
        string? cached = Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder).FirstOrDefault(f => !f.EndsWith(".part", StringComparison.Ordinal))
            : null;
        if (cached != null)
        {
            File.Copy(cached, destinationPath, overwrite: true);
            return;
        }
        using var resp = await _http.GetAsync(AttachmentUrl(fileRel), HttpCompletionOption.ResponseHeadersRead)
            .ConfigureAwait(false);
        await EnsureOkAsync(resp).ConfigureAwait(false);
        await using var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
        await using var dst = File.Create(destinationPath);
        await src.CopyToAsync(dst).ConfigureAwait(false);
    }
}
