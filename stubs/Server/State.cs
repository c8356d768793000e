using System.Collections.Concurrent;

namespace GarviRia.StandIn;

public sealed record User(string Login, string Password, bool IsAdmin);

/// <summary>Everything the stand-in knows, kept in memory for the life of the process.</summary>
public sealed partial class State
{
    public readonly object Gate = new();

    public Dictionary<string, User> Users { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["admin"] = new("admin", "admin", true),
        ["operator"] = new("operator", "operator", false),
        ["buyer"] = new("buyer", "buyer", false),
        ["chatadmin"] = new("chatadmin", "chatadmin", false),
    };

    public ConcurrentDictionary<string, string> Tokens { get; } = new();

    /// <summary>The login of the request's Bearer token, or null.</summary>
    public string? LoginOf(HttpContext ctx)
    {
        string? h = ctx.Request.Headers.Authorization;
        if (h is null || !h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        return Tokens.TryGetValue(h[7..].Trim(), out var login) ? login : null;
    }

    public bool IsAdmin(string login) => Users.TryGetValue(login, out var u) && u.IsAdmin;
}
