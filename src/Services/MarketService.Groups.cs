using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace GarviRia.Operator.Services;

// Groups: the caller's list (with the global chat), members, invites, search, join and leave,
// creating and editing a group, and its icon and background.
public sealed partial class MarketService
{
    /// <summary>The global chat's entry (IsGlobal) and the groups the caller belongs to.</summary>
    public async Task<IReadOnlyList<MarketGroupInfo>> GetGroupsAsync(CancellationToken ct) =>
        await GetJsonAsync<List<MarketGroupInfo>>("api/market/groups", ct).ConfigureAwait(false);

    private sealed class GroupMembers
    {
        public bool All { get; set; }
        public List<string> Members { get; set; } = [];
    }

    /// <summary>all = true: the group is everybody's (the global chat) and no list is given.</summary>
    public async Task<(bool all, IReadOnlyList<string> members)> GetGroupMembersAsync(long groupId)
    {
        var r = await GetJsonAsync<GroupMembers>($"api/market/groups/{groupId}/members").ConfigureAwait(false);
        return (r.All, r.Members);
    }

    private sealed class InviteLookup
    {
        public MarketGroupInfo Group { get; set; } = new();
        public bool IsMember { get; set; }
    }

    public async Task<(MarketGroupInfo group, bool isMember)> GetGroupByInviteAsync(string inviteCode)
    {
        var r = await GetJsonAsync<InviteLookup>("api/market/groups/invite/" + Uri.EscapeDataString(inviteCode.Trim()))
            .ConfigureAwait(false);
        return (r.Group, r.IsMember);
    }

    /// <summary>Groups anyone may find (open or with a password) whose title holds the query.</summary>
    public async Task<IReadOnlyList<MarketGroupInfo>> SearchOpenGroupsAsync(string query) =>
        await GetJsonAsync<List<MarketGroupInfo>>("api/market/groups/search?q=" + Uri.EscapeDataString(query))
            .ConfigureAwait(false);

    /// <summary>Joins an open group.</summary>
    public Task<MarketGroupInfo> JoinGroupAsync(long groupId) =>
        SendJsonAsync<MarketGroupInfo>(HttpMethod.Post, $"api/market/groups/{groupId}/join", null);

    /// <summary>Joins by invite code, with the password for a password group (the code may be empty then).</summary>
    public Task<MarketGroupInfo> JoinGroupByCodeAsync(string inviteCode, string? password) =>
        SendJsonAsync<MarketGroupInfo>(HttpMethod.Post, "api/market/groups/join",
            new { code = inviteCode ?? "", password });

    public Task LeaveGroupAsync(long groupId) =>
        SendAsync(HttpMethod.Post, $"api/market/groups/{groupId}/leave", null);

    /// <summary>Creates a group; access is "open", "invite" or "password" (then with the password).</summary>
    public Task<MarketGroupInfo> CreateGroupAsync(string title, string titleColor, string description, string access,
        string? password, string? iconRel, string? bgRel, string iconBorderColor, string previewColor) =>
        SendJsonAsync<MarketGroupInfo>(HttpMethod.Post, "api/market/groups", new
        {
            title,
            title_color = titleColor,
            description,
            access,
            password,
            icon_rel = iconRel,
            bg_rel = bgRel,
            icon_border_color = iconBorderColor,
            preview_color = previewColor,
        });

    /// <summary>Changes the given fields only; the keys are the server's (snake_case) names.</summary>
    public Task<MarketGroupInfo> PatchGroupAsync(long groupId, Dictionary<string, object?> patch) =>
        SendJsonAsync<MarketGroupInfo>(HttpMethod.Patch, $"api/market/groups/{groupId}", patch);

    private sealed class MediaAnswer
    {
        public string? Rel { get; set; }
    }

    /// <summary>Uploads a group's icon ("icon") or background ("bg"); answers its relative path.</summary>
    public async Task<string?> UploadGroupMediaAsync(string kind, string localPath, long? groupId)
    {
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(kind), "kind");
        if (groupId is { } id)
            form.Add(new StringContent(id.ToString(System.Globalization.CultureInfo.InvariantCulture)), "group_id");
        await using var fs = File.OpenRead(localPath);
        var file = new StreamContent(fs);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        form.Add(file, "file", Path.GetFileName(localPath));
        using var resp = await _http.PostAsync("api/market/groups/media", form).ConfigureAwait(false);
        return (await ReadJsonAsync<MediaAnswer>(resp).ConfigureAwait(false)).Rel;
    }

    /// <summary>The absolute URL of a group's icon or background (fetched with the Bearer token).</summary>
    public string GroupMediaUrl(string fileRel) =>
        _settings.ServerUrl.TrimEnd('/') + "/api/market/groups/media/" +
        string.Join("/", fileRel.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.EscapeDataString));
}
