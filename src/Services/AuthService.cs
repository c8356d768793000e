using System.Net.Http;
using System.Net.Http.Json;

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
}
