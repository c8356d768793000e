using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using GarviRia.Operator.Models;

namespace GarviRia.Operator.Services;

/// <summary>The outcome of a sign-in: the session on success, the server's reason otherwise.</summary>
public sealed record LoginResult(bool Ok, string? Token, string? Login, bool IsAdmin, string? Error);

/// <summary>Sign-in and the account calls of the server.</summary>
public sealed class AuthService
{
    private readonly HttpClient _http;

    public AuthService(AppSettings settings)
    {
        _http = ServerJson.CreateClient(settings);
    }

    public async Task<LoginResult> LoginAsync(string login, string password)
    {
        using var resp = await _http.PostAsJsonAsync("api/auth/login", new { login, password }, ServerJson.Options).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            return new LoginResult(false, null, null, false, await ServerJson.ReadErrorAsync(resp).ConfigureAwait(false));
        var s = await resp.Content.ReadFromJsonAsync<LoginResult>(ServerJson.Options).ConfigureAwait(false);
        return s is { Token: not null } ? s with { Ok = true } : new LoginResult(false, null, null, false, "empty answer");
    }

    /// <summary>Where the login's avatar is served; a plain GET without a token.</summary>
    public static string AvatarUrl(AppSettings settings, string login) =>
        settings.ServerUrl.TrimEnd('/') + "/api/avatar/" + Uri.EscapeDataString(login.Trim());

    /// <summary>Sends the image as the account's avatar; throws with the server's reason when refused.</summary>
    public async Task UploadAvatarAsync(string token, string filePath)
    {
        using var content = new MultipartFormDataContent();
        var file = new ByteArrayContent(await File.ReadAllBytesAsync(filePath).ConfigureAwait(false));
        file.Headers.ContentType = new MediaTypeHeaderValue(Path.GetExtension(filePath).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            _ => "image/jpeg",
        });
        content.Add(file, "file", Path.GetFileName(filePath));
        using var req = Request(HttpMethod.Post, "api/account/avatar", token);
        req.Content = content;
        using var resp = await _http.SendAsync(req).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException(await ServerJson.ReadErrorAsync(resp).ConfigureAwait(false));
    }

    /// <summary>Spending over "day", "week" or "month"; null when the server refuses.</summary>
    public Task<SpendHistory?> GetSpendHistoryAsync(string token, string period) =>
        GetAsync<SpendHistory>("api/account/spend?period=" + Uri.EscapeDataString(period), token);

    /// <summary>Balance and tariff; null when the server refuses (an unreachable server throws).</summary>
    public Task<AccountStatus?> GetAccountStatusAsync(string token) =>
        GetAsync<AccountStatus>("api/account/status", token);

    /// <summary>The operator's PCs with their online state; null when the server refuses (an unreachable server throws).</summary>
    public Task<List<CabinetPcItem>?> GetComputersAsync(string token) =>
        GetAsync<List<CabinetPcItem>>("api/account/pcs", token);

    private async Task<T?> GetAsync<T>(string path, string token) where T : class
    {
        using var req = Request(HttpMethod.Get, path, token);
        using var resp = await _http.SendAsync(req).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadFromJsonAsync<T>(ServerJson.Options).ConfigureAwait(false);
    }

    private static HttpRequestMessage Request(HttpMethod method, string path, string token)
    {
        var req = new HttpRequestMessage(method, path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return req;
    }
}
