using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace GarviRia.Operator.Services;

// Messages: pages of a channel, posting text and files, edits, deletes and reactions.
public sealed partial class MarketService
{
    /// <summary>"dm:" and the two logins, lower-cased and sorted, so both sides get the same key.</summary>
    public static string DmChannel(string me, string peer)
    {
        string a = (me ?? "").Trim().ToLowerInvariant();
        string b = (peer ?? "").Trim().ToLowerInvariant();
        return string.CompareOrdinal(a, b) <= 0 ? $"dm:{a}:{b}" : $"dm:{b}:{a}";
    }

    private sealed class MessagesPage
    {
        public List<MarketMessageInfo> Messages { get; set; } = [];
        public bool HasMore { get; set; }
        public long? NewestId { get; set; }
    }

    /// <summary>
    /// With beforeId, the messages just older than it (hasMore: older ones remain); with afterId,
    /// the ones just newer (hasMore: newer ones remain); with neither, the newest page. The page is
    /// in ascending id order; newestId is the channel's newest message id, null when it is empty.
    /// </summary>
    public async Task<(IReadOnlyList<MarketMessageInfo> page, bool hasMore, long? newestId)> GetMessagesPageAsync(
        string channel, long? beforeId, long? afterId, int limit = 30)
    {
        string url = $"api/market/messages?channel={Uri.EscapeDataString(channel)}&limit={limit}";
        if (beforeId is { } b) url += $"&before_id={b}";
        if (afterId is { } a) url += $"&after_id={a}";
        var page = await GetJsonAsync<MessagesPage>(url).ConfigureAwait(false);
        return (page.Messages, page.HasMore, page.NewestId);
    }

    public Task<MarketMessageInfo> PostMessageAsync(string channel, string body, string kind, long? replyToId) =>
        SendJsonAsync<MarketMessageInfo>(HttpMethod.Post, "api/market/messages",
            new { channel, body, kind, reply_to_id = replyToId });

    /// <summary>Uploads a file to the channel; the caption (null for plain files) becomes the body.</summary>
    public async Task<MarketMessageInfo> PostFileAsync(string channel, string filePath, string? caption)
    {
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(channel), "channel");
        if (!string.IsNullOrEmpty(caption))
            form.Add(new StringContent(caption), "caption");
        await using var fs = File.OpenRead(filePath);
        var file = new StreamContent(fs);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        form.Add(file, "file", Path.GetFileName(filePath));
        using var resp = await _http.PostAsync("api/market/messages/file", form).ConfigureAwait(false);
        return await ReadJsonAsync<MarketMessageInfo>(resp).ConfigureAwait(false);
    }

    /// <summary>The server's copy of the edited message (Body, EditedAt).</summary>
    public Task<MarketMessageInfo> EditMessageAsync(long messageId, string body) =>
        SendJsonAsync<MarketMessageInfo>(HttpMethod.Patch, $"api/market/messages/{messageId}", new { body });

    public Task DeleteMessageAsync(long messageId) =>
        SendAsync(HttpMethod.Delete, $"api/market/messages/{messageId}", null);

    private sealed class ReactionsAnswer
    {
        public List<MarketReactionInfo> Reactions { get; set; } = [];
    }

    /// <summary>Adds or takes back the caller's reaction; answers the message's whole reaction list.</summary>
    public async Task<IReadOnlyList<MarketReactionInfo>> ToggleReactionAsync(long messageId, string emoji)
    {
        var r = await SendJsonAsync<ReactionsAnswer>(HttpMethod.Post, $"api/market/messages/{messageId}/reactions",
            new { emoji }).ConfigureAwait(false);
        return r.Reactions;
    }

    // -------------------- HTTP helpers shared by the partial files --------------------

    private async Task<T> GetJsonAsync<T>(string url, CancellationToken ct = default)
    {
        using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
        return await ReadJsonAsync<T>(resp, ct).ConfigureAwait(false);
    }

    private async Task<T> SendJsonAsync<T>(HttpMethod method, string url, object? body)
    {
        using var resp = await SendCoreAsync(method, url, body).ConfigureAwait(false);
        return await ReadJsonAsync<T>(resp).ConfigureAwait(false);
    }

    private async Task SendAsync(HttpMethod method, string url, object? body)
    {
        using var resp = await SendCoreAsync(method, url, body).ConfigureAwait(false);
        await EnsureOkAsync(resp).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendCoreAsync(HttpMethod method, string url, object? body)
    {
        using var req = new HttpRequestMessage(method, url);
        if (body != null)
            req.Content = JsonContent.Create(body, body.GetType(), options: ServerJson.Options);
        return await _http.SendAsync(req).ConfigureAwait(false);
    }

    private static async Task<T> ReadJsonAsync<T>(HttpResponseMessage resp, CancellationToken ct = default)
    {
        await EnsureOkAsync(resp).ConfigureAwait(false);
        return await resp.Content.ReadFromJsonAsync<T>(ServerJson.Options, ct).ConfigureAwait(false)
               ?? throw new HttpRequestException("empty answer");
    }

    /// <summary>A refused call throws with the server's reason and status.</summary>
    private static async Task EnsureOkAsync(HttpResponseMessage resp)
    {
        if (resp.IsSuccessStatusCode) return;
        throw new HttpRequestException(await ServerJson.ReadErrorAsync(resp).ConfigureAwait(false), null, resp.StatusCode);
    }
}
