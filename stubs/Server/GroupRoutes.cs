using System.Text.Json;
using static GarviRia.StandIn.MarketRoutes;

namespace GarviRia.StandIn;

public sealed record CreateGroupRequest(string? Title, string? TitleColor, string? Description, string? Access, string? Password,
    string? IconRel, string? BgRel, string? IconBorderColor, string? PreviewColor);
public sealed record JoinByCodeRequest(string? Code, string? Password);

/// <summary>Groups: open (anyone joins), invite (by code) or password (code or password); the global chat is group 0.</summary>
public static class GroupRoutes
{
    private static readonly string[] Accesses = ["open", "invite", "password"];

    private static bool CanEdit(State state, Group g, string login) =>
        g.IsGlobal
            ? state.IsAdmin(login) || string.Equals(login, "chatadmin", StringComparison.OrdinalIgnoreCase)
            : string.Equals(g.CreatorLogin, login, StringComparison.OrdinalIgnoreCase);

    private static object Dto(State state, Group g, string login) => new
    {
        id = g.Id,
        channel = g.Channel,
        channel_key = g.Channel,
        title = g.Title,
        title_color = g.TitleColor,
        description = g.Description,
        access = g.Access,
        invite_code = g.InviteCode,
        has_password = !string.IsNullOrEmpty(g.Password),
        icon_rel = g.IconRel,
        icon_border_color = g.IconBorderColor,
        preview_color = g.PreviewColor,
        bg_rel = g.BgRel,
        creator_login = g.CreatorLogin,
        can_edit = CanEdit(state, g, login),
        is_global = g.IsGlobal,
    };

    private static string NewInviteCode(State state)
    {
        const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        while (true)
        {
            string code = string.Concat(Enumerable.Range(0, 6).Select(_ => letters[Random.Shared.Next(letters.Length)]));
            if (!state.Groups.Values.Any(g => g.InviteCode == code)) return code;
        }
    }

    /// <summary>Adds the member and tells the group (call under Gate; await the task outside).</summary>
    private static Task Join(State state, Group g, string login)
    {
        if (!g.Members.Add(login)) return Task.CompletedTask;
        return state.Push.SendAsync(g.Members.ToList(), new { type = "member_joined", group_id = g.Id, login });
    }

    public static void MapGroups(this WebApplication app, State state)
    {
        app.MapGet("/api/market/groups", (HttpContext ctx) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            lock (state.Gate)
                return Results.Ok(state.Groups.Values.Where(g => g.IsGlobal || g.Members.Contains(login))
                    .OrderBy(g => g.Id).Select(g => Dto(state, g, login)).ToList());
        });

        app.MapGet("/api/market/groups/{id:long}/members", (HttpContext ctx, long id) =>
        {
            if (state.LoginOf(ctx) is null) return Unauthorized();
            lock (state.Gate)
            {
                if (!state.Groups.TryGetValue(id, out var g)) return NotFound("Нет такой группы");
                return g.IsGlobal
                    ? Results.Ok(new { all = true, members = Array.Empty<string>() })
                    : Results.Ok(new { all = false, members = g.Members.Order(StringComparer.OrdinalIgnoreCase).ToList() });
            }
        });

        app.MapGet("/api/market/groups/invite/{code}", (HttpContext ctx, string code) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            lock (state.Gate)
            {
                var g = state.Groups.Values.FirstOrDefault(x => !x.IsGlobal && string.Equals(x.InviteCode, code.Trim(), StringComparison.OrdinalIgnoreCase));
                if (g == null) return NotFound("Приглашение не найдено");
                return Results.Ok(new { group = Dto(state, g, login), is_member = g.Members.Contains(login) });
            }
        });

        app.MapGet("/api/market/groups/search", (HttpContext ctx, string? q) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            string query = (q ?? "").Trim();
            if (query.Length < 2) return Results.Ok(Array.Empty<object>());
            lock (state.Gate)
                return Results.Ok(state.Groups.Values
                    .Where(g => !g.IsGlobal && g.Access != "invite" && g.Title.Contains(query, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(g => g.Title, StringComparer.OrdinalIgnoreCase).Select(g => Dto(state, g, login)).ToList());
        });

        app.MapPost("/api/market/groups/{id:long}/join", async (HttpContext ctx, long id) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            object dto;
            Task push;
            lock (state.Gate)
            {
                if (!state.Groups.TryGetValue(id, out var g) || g.IsGlobal) return NotFound("Нет такой группы");
                if (g.Access == "invite" && !g.Members.Contains(login)) return Forbidden("Вступить можно только по приглашению");
                if (g.Access == "password" && !g.Members.Contains(login)) return Forbidden("Нужен пароль группы");
                push = Join(state, g, login);
                dto = Dto(state, g, login);
            }
            await push;
            return Results.Ok(dto);
        });

        app.MapPost("/api/market/groups/join", async (HttpContext ctx, JoinByCodeRequest req) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            string code = (req.Code ?? "").Trim();
            object dto;
            Task push;
            lock (state.Gate)
            {
                // With no code, the password alone names the group.
                var g = code.Length > 0
                    ? state.Groups.Values.FirstOrDefault(x => !x.IsGlobal && string.Equals(x.InviteCode, code, StringComparison.OrdinalIgnoreCase))
                    : state.Groups.Values.FirstOrDefault(x => x.Access == "password" && !string.IsNullOrEmpty(req.Password) && x.Password == req.Password);
                if (g == null) return NotFound(code.Length > 0 ? "Приглашение не найдено" : "Неверный пароль");
                if (g.Access == "password" && g.Password != req.Password && !g.Members.Contains(login)) return Forbidden("Неверный пароль");
                push = Join(state, g, login);
                dto = Dto(state, g, login);
            }
            await push;
            return Results.Ok(dto);
        });

        app.MapPost("/api/market/groups/{id:long}/leave", async (HttpContext ctx, long id) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            Task push;
            lock (state.Gate)
            {
                if (!state.Groups.TryGetValue(id, out var g) || g.IsGlobal) return NotFound("Нет такой группы");
                if (!g.Members.Remove(login)) return Bad("Вы не в этой группе");
                push = state.Push.SendAsync(g.Members.Append(login).ToList(), new { type = "member_left", group_id = g.Id, login });
            }
            await push;
            return Results.Ok(new { });
        });

        app.MapPost("/api/market/groups", (HttpContext ctx, CreateGroupRequest req) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            string access = req.Access ?? "open";
            if (string.IsNullOrWhiteSpace(req.Title)) return Bad("Укажите название группы");
            if (!Accesses.Contains(access)) return Bad("Неизвестный доступ");
            if (access == "password" && string.IsNullOrWhiteSpace(req.Password)) return Bad("Укажите пароль");
            lock (state.Gate)
            {
                var g = new Group
                {
                    Id = state.NextGroupId(), Title = req.Title.Trim(), TitleColor = req.TitleColor, Description = req.Description,
                    Access = access, Password = access == "password" ? req.Password : null, InviteCode = NewInviteCode(state),
                    IconRel = req.IconRel, BgRel = req.BgRel, IconBorderColor = req.IconBorderColor, PreviewColor = req.PreviewColor,
                    CreatorLogin = login,
                };
                g.Members.Add(login);
                state.Groups[g.Id] = g;
                return Results.Ok(Dto(state, g, login));
            }
        });

        app.MapPatch("/api/market/groups/{id:long}", (HttpContext ctx, long id, Dictionary<string, JsonElement> patch) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            string? Str(string key) => patch.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            lock (state.Gate)
            {
                if (!state.Groups.TryGetValue(id, out var g)) return NotFound("Нет такой группы");
                if (!CanEdit(state, g, login)) return Forbidden("Группу меняет её создатель");
                string access = Str("access") ?? g.Access;
                string? password = Str("password") ?? g.Password;
                if (!Accesses.Contains(access)) return Bad("Неизвестный доступ");
                if (access == "password" && string.IsNullOrWhiteSpace(password)) return Bad("Укажите пароль");
                if (patch.ContainsKey("title") && string.IsNullOrWhiteSpace(Str("title"))) return Bad("Укажите название группы");
                if (!g.IsGlobal) g.Access = access;
                g.Password = g.Access == "password" ? password : null;
                g.Title = Str("title")?.Trim() ?? g.Title;
                if (patch.ContainsKey("title_color")) g.TitleColor = Str("title_color");
                if (patch.ContainsKey("description")) g.Description = Str("description");
                if (patch.ContainsKey("icon_border_color")) g.IconBorderColor = Str("icon_border_color");
                if (patch.ContainsKey("preview_color")) g.PreviewColor = Str("preview_color");
                if (patch.ContainsKey("icon_rel")) g.IconRel = Str("icon_rel");
                if (patch.ContainsKey("bg_rel")) g.BgRel = Str("bg_rel");
                return Results.Ok(Dto(state, g, login));
            }
        });

        app.MapPost("/api/market/groups/media", async (HttpContext ctx) =>
        {
            if (state.LoginOf(ctx) is null) return Unauthorized();
            if (!ctx.Request.HasFormContentType) return Bad("Нужен файл");
            var form = await ctx.Request.ReadFormAsync();
            string kind = form["kind"].ToString() == "bg" ? "bg" : "icon";
            if (form.Files["file"] is not { } file) return Bad("Нужен файл");
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            string rel = $"group_media/{kind}_{Guid.NewGuid():N}{Path.GetExtension(SafeName(file.FileName)).ToLowerInvariant()}";
            lock (state.Gate)
                state.Files[rel] = new StoredFile(ms.ToArray(), ContentTypeOf(file.FileName));
            return Results.Ok(new { rel });
        });

        app.MapGet("/api/market/groups/media/{**rel}", (HttpContext ctx, string rel) => ServeFile(state, ctx, rel));
    }
}
