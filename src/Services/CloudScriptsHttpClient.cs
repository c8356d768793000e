using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace GarviRia.Operator.Services;

/// <summary>
/// The operator's cloud scripts on the server: folders and .gfl files, addressed by relative paths
/// with forward slashes ("" is the root). A refused call throws with the server's reason.
/// </summary>
public sealed class CloudScriptsHttpClient
{
    private readonly HttpClient _http;

    public CloudScriptsHttpClient(AppSettings settings)
    {
        _http = ServerJson.CreateClient(settings);
    }

    /// <summary>The folder's entries (subfolders have Type "dir"); a folder that does not exist throws.</summary>
    public async Task<CloudScriptsListResult> ListAsync(string token, string folderRel)
    {
        using var resp = await SendAsync(token, HttpMethod.Get,
            "api/scripts/list?path=" + Uri.EscapeDataString(folderRel ?? ""), null).ConfigureAwait(false);
        return await resp.Content.ReadFromJsonAsync<CloudScriptsListResult>(ServerJson.Options).ConfigureAwait(false)
               ?? new CloudScriptsListResult();
    }

    /// <summary>Renames or moves a file or folder; the destination must not exist yet.</summary>
    public async Task RenameAsync(string token, string srcRel, string dstRel)
    {
        using var _ = await SendAsync(token, HttpMethod.Post, "api/scripts/rename", new { src = srcRel, dst = dstRel })
            .ConfigureAwait(false);
    }

    /// <summary>Deletes a file, or a folder with everything in it.</summary>
    public async Task DeleteAsync(string token, string rel)
    {
        using var _ = await SendAsync(token, HttpMethod.Post, "api/scripts/delete", new { path = rel }).ConfigureAwait(false);
    }

    private sealed class CopyAnswer
    {
        public string Path { get; set; } = "";
    }

    /// <summary>Copies a folder beside itself as "&lt;name&gt; (копия)" (numbered when taken); answers the copy's path.</summary>
    public async Task<string> CopyFolderAsync(string token, string rel)
    {
        using var resp = await SendAsync(token, HttpMethod.Post, "api/scripts/copy-folder", new { path = rel }).ConfigureAwait(false);
        var r = await resp.Content.ReadFromJsonAsync<CopyAnswer>(ServerJson.Options).ConfigureAwait(false);
        return r?.Path ?? "";
    }

    private async Task<HttpResponseMessage> SendAsync(string token, HttpMethod method, string url, object? body)
    {
        using var req = new HttpRequestMessage(method, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null)
            req.Content = JsonContent.Create(body, body.GetType(), options: ServerJson.Options);
        var resp = await _http.SendAsync(req).ConfigureAwait(false);
        if (resp.IsSuccessStatusCode) return resp;
        using (resp)
            throw new HttpRequestException(await ServerJson.ReadErrorAsync(resp).ConfigureAwait(false), null, resp.StatusCode);
    }
}
