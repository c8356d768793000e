using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;

namespace GarviRia.StandIn;

public sealed record ReplyDto(long Id, string Sender, string? Body);
public sealed record ReactionDto(string Emoji, List<string> Users);
public sealed record LotDto(long Id, string Title, string Description, string Price, string Seller, string? Buyer, string Status);
public sealed record MessageDto(long Id, string Channel, string Sender, string? Body, string Kind, string CreatedAt, string? EditedAt,
    string? FileRel, string? FileName, bool Deleted, bool MediaExpired, long? ReplyToId, ReplyDto? ReplyTo, LotDto? Lot,
    List<ReactionDto> Reactions);
public sealed record PostMessageRequest(string? Channel, string? Body, string? Kind, long? ReplyToId);
public sealed record EditMessageRequest(string? Body);
public sealed record ReactionRequest(string? Emoji);
public sealed record CreditRequest(string? Login, long Amount);

/// <summary>
/// The market chat: message pages, posts (text and files), edits, deletes, reactions, the files
/// served back, presence, link previews and the push channel; lots and groups are in their own files.
/// </summary>
public static class MarketRoutes
{
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();
    private static readonly HttpClient PreviewHttp = new() { Timeout = TimeSpan.FromSeconds(5) };

    public static string Now() => DateTime.UtcNow.ToString("o");

    public static IResult Unauthorized() => Results.Json(new { error = "Требуется вход" }, statusCode: 401);
    public static IResult Forbidden(string error) => Results.Json(new { error }, statusCode: 403);
    public static IResult NotFound(string error) => Results.NotFound(new { error });
    public static IResult Bad(string error) => Results.BadRequest(new { error });

    public static LotDto Lot(Lot l) =>
        new(l.Id, l.Title, l.Description, l.Price.ToString(), l.Seller, l.Buyer, l.Status);

    public static MessageDto Message(State state, ChatMessage m)
    {
        ReplyDto? reply = null;
        if (m.ReplyToId is { } rid && state.Messages.FirstOrDefault(x => x.Id == rid) is { } r)
            reply = new ReplyDto(r.Id, r.Sender, r.Deleted ? null : r.Body);
        LotDto? lot = m.LotId is { } lid && state.Lots.TryGetValue(lid, out var l) ? Lot(l) : null;
        // An attachment the admin's storage purge removed is reported as expired.
        bool expired = m.FileRel is { } rel && !state.Files.ContainsKey(rel);
        return new MessageDto(m.Id, m.Channel, m.Sender, m.Body, m.Kind, m.CreatedAt, m.EditedAt, m.FileRel, m.FileName,
            m.Deleted, expired, m.ReplyToId, reply, lot, Reactions(m));
    }

    public static List<ReactionDto> Reactions(ChatMessage m) =>
        m.Reactions.Select(r => new ReactionDto(r.Emoji, r.Users.ToList())).ToList();

    /// <summary>A channel a user may name: "global", a group, or "dm:a:b" in its canonical form with two known users.</summary>
    public static bool IsValidChannel(State state, string channel)
    {
        if (channel == "global" || channel.StartsWith("group:", StringComparison.Ordinal)) return true;
        var parts = channel.Split(':');
        return parts.Length == 3 && parts[0] == "dm" && parts[1].Length > 0
               && string.CompareOrdinal(parts[1], parts[2]) <= 0
               && parts[1] == parts[1].ToLowerInvariant() && parts[2] == parts[2].ToLowerInvariant()
               && state.Users.ContainsKey(parts[1]) && state.Users.ContainsKey(parts[2]);
    }

    /// <summary>Appends a message and pushes it to the channel's audience (call under Gate; await the task outside).</summary>
    public static (MessageDto dto, Task push) Append(State state, ChatMessage m)
    {
        state.Messages.Add(m);
        var dto = Message(state, m);
        return (dto, state.Push.SendAsync(state.Audience(m.Channel), new { type = "message", message = dto }));
    }

    public static string ContentTypeOf(string name) =>
        ContentTypes.TryGetContentType(name, out var ct) ? ct : "application/octet-stream";

    public static string SafeName(string name) =>
        string.Join("_", Path.GetFileName(name).Split(Path.GetInvalidFileNameChars().Append('/').ToArray()));

    public static void MapMarket(this WebApplication app, State state)
    {
        app.UseWebSockets();

        app.MapGet("/api/market/messages", (HttpContext ctx, string channel,
            [FromQuery(Name = "before_id")] long? beforeId, [FromQuery(Name = "after_id")] long? afterId, int? limit) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            int n = Math.Clamp(limit ?? 30, 1, 200);
            lock (state.Gate)
            {
                if (!state.CanAccess(login, channel)) return Forbidden("Нет доступа к каналу");
                var all = state.Messages.Where(m => m.Channel == channel).ToList();
                List<ChatMessage> range = beforeId is { } b ? all.Where(m => m.Id < b).ToList()
                    : afterId is { } a ? all.Where(m => m.Id > a).ToList()
                    : all;
                var page = beforeId == null && afterId != null ? range.Take(n) : range.TakeLast(n);
                return Results.Ok(new
                {
                    messages = page.Select(m => Message(state, m)).ToList(),
                    has_more = range.Count > n,
                    newest_id = all.LastOrDefault()?.Id,
                });
            }
        });

        app.MapPost("/api/market/messages", async (HttpContext ctx, PostMessageRequest req) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            string channel = req.Channel ?? "";
            if (string.IsNullOrWhiteSpace(req.Body)) return Bad("Пустое сообщение");
            if ((req.Kind ?? "text") != "text") return Bad("Неизвестный вид сообщения");
            (MessageDto dto, Task push) r;
            lock (state.Gate)
            {
                if (!IsValidChannel(state, channel)) return Bad("Неизвестный канал");
                if (!state.CanAccess(login, channel)) return Forbidden("Нет доступа к каналу");
                long? replyTo = req.ReplyToId is { } rid && state.Messages.Any(m => m.Id == rid && m.Channel == channel) ? rid : null;
                r = Append(state, new ChatMessage
                {
                    Id = state.NextMessageId(), Channel = channel, Sender = login, Body = req.Body, Kind = "text",
                    CreatedAt = Now(), ReplyToId = replyTo,
                });
            }
            await r.push;
            return Results.Ok(r.dto);
        });

        app.MapPost("/api/market/messages/file", async (HttpContext ctx) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            if (!ctx.Request.HasFormContentType) return Bad("Нужен файл");
            var form = await ctx.Request.ReadFormAsync();
            string channel = form["channel"].ToString();
            string? caption = form["caption"].ToString() is { Length: > 0 } c ? c : null;
            if (form.Files["file"] is not { } file) return Bad("Нужен файл");
            string name = SafeName(file.FileName);
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            (MessageDto dto, Task push) r;
            lock (state.Gate)
            {
                if (!IsValidChannel(state, channel)) return Bad("Неизвестный канал");
                if (!state.CanAccess(login, channel)) return Forbidden("Нет доступа к каналу");
                string rel = $"files/{Guid.NewGuid():N}"[..14] + "_" + name;
                state.Files[rel] = new StoredFile(ms.ToArray(), ContentTypeOf(name));
                // Counted in the admin's storage report as media, and deleted by its purge.
                state.StorageMedia[rel] = state.Files[rel].Data;
                r = Append(state, new ChatMessage
                {
                    Id = state.NextMessageId(), Channel = channel, Sender = login, Body = caption ?? name, Kind = "file",
                    CreatedAt = Now(), FileRel = rel, FileName = name,
                });
            }
            await r.push;
            return Results.Ok(r.dto);
        });

        app.MapPatch("/api/market/messages/{id:long}", async (HttpContext ctx, long id, EditMessageRequest req) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            if (string.IsNullOrWhiteSpace(req.Body)) return Bad("Пустое сообщение");
            MessageDto dto;
            Task push;
            lock (state.Gate)
            {
                if (state.Messages.FirstOrDefault(m => m.Id == id) is not { Deleted: false } m) return NotFound("Нет такого сообщения");
                if (!string.Equals(m.Sender, login, StringComparison.OrdinalIgnoreCase) || m.Kind != "text")
                    return Forbidden("Это сообщение нельзя изменить");
                m.Body = req.Body;
                m.EditedAt = Now();
                dto = Message(state, m);
                push = state.Push.SendAsync(state.Audience(m.Channel), new { type = "edit", message = dto });
            }
            await push;
            return Results.Ok(dto);
        });

        app.MapDelete("/api/market/messages/{id:long}", async (HttpContext ctx, long id) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            Task push;
            lock (state.Gate)
            {
                if (state.Messages.FirstOrDefault(m => m.Id == id) is not { } m) return NotFound("Нет такого сообщения");
                if (!string.Equals(m.Sender, login, StringComparison.OrdinalIgnoreCase) && !state.IsAdmin(login))
                    return Forbidden("Это сообщение нельзя удалить");
                // A tombstone stays in the channel, so the pages keep their ids.
                m.Deleted = true;
                m.Body = null;
                m.FileRel = null;
                m.FileName = null;
                m.Reactions.Clear();
                push = state.Push.SendAsync(state.Audience(m.Channel), new { type = "delete", id = m.Id, channel = m.Channel });
            }
            await push;
            return Results.Ok(new { });
        });

        app.MapPost("/api/market/messages/{id:long}/reactions", async (HttpContext ctx, long id, ReactionRequest req) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            if (string.IsNullOrEmpty(req.Emoji)) return Bad("Нет реакции");
            List<ReactionDto> list;
            Task push;
            lock (state.Gate)
            {
                if (state.Messages.FirstOrDefault(m => m.Id == id) is not { Deleted: false } m) return NotFound("Нет такого сообщения");
                if (!state.CanAccess(login, m.Channel)) return Forbidden("Нет доступа к каналу");
                int i = m.Reactions.FindIndex(r => r.Emoji == req.Emoji);
                if (i < 0) m.Reactions.Add((req.Emoji, [login]));
                else if (m.Reactions[i].Users.RemoveAll(u => string.Equals(u, login, StringComparison.OrdinalIgnoreCase)) == 0)
                    m.Reactions[i].Users.Add(login);
                else if (m.Reactions[i].Users.Count == 0)
                    m.Reactions.RemoveAt(i);
                list = Reactions(m);
                push = state.Push.SendAsync(state.Audience(m.Channel), new { type = "reactions", id = m.Id, channel = m.Channel, reactions = list });
            }
            await push;
            return Results.Ok(new { reactions = list });
        });

        app.MapGet("/api/market/files/{**rel}", (HttpContext ctx, string rel) => ServeFile(state, ctx, rel));

        app.MapGet("/api/market/presence", (HttpContext ctx) =>
            state.LoginOf(ctx) is null ? Unauthorized() : Results.Ok(Presence(state)));

        app.MapGet("/api/market/link-preview", async (HttpContext ctx, string url) =>
        {
            if (state.LoginOf(ctx) is null) return Unauthorized();
            var preview = await LinkPreviewAsync(url);
            return preview == null ? NotFound("Нет превью") : Results.Ok(preview);
        });

        app.Map("/api/market/ws", async (HttpContext ctx) =>
        {
            if (state.LoginOf(ctx) is not { } login)
            {
                ctx.Response.StatusCode = 401;
                return;
            }
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = 400;
                return;
            }
            using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            await state.Push.RunAsync(login, socket, () => new { type = "presence", users = Presence(state) }, ctx.RequestAborted);
        });

        // For tests and trying the market out: an admin puts money on a user's balance.
        app.MapPost("/api/admin/credit", (HttpContext ctx, CreditRequest req) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            if (!state.IsAdmin(login)) return Forbidden("Только для администратора");
            if (req.Login is null || !state.Users.ContainsKey(req.Login)) return NotFound("Нет такого пользователя");
            lock (state.Gate)
            {
                state.Balances[req.Login] = state.Balances.GetValueOrDefault(req.Login) + req.Amount;
                return Results.Ok(new { login = req.Login, balance = state.Balances[req.Login] });
            }
        });

        app.MapLots(state);
        app.MapGroups(state);
    }

    public static IResult ServeFile(State state, HttpContext ctx, string rel)
    {
        if (state.LoginOf(ctx) is null) return Unauthorized();
        lock (state.Gate)
            return state.Files.TryGetValue(rel, out var f)
                ? Results.File(f.Data, f.ContentType, enableRangeProcessing: true)
                : NotFound("Нет такого файла");
    }

    public static List<object> Presence(State state) =>
        state.Users.Keys.Order(StringComparer.OrdinalIgnoreCase)
            .Select(l => (object)new { login = l, status = state.Push.StatusOf(l) }).ToList();

    private static readonly Regex MetaTag = new(@"<meta\s[^>]*>", RegexOptions.IgnoreCase);
    private static readonly Regex Attr = new(@"([\w:-]+)\s*=\s*(""[^""]*""|'[^']*')", RegexOptions.IgnoreCase);
    private static readonly Regex TitleTag = new(@"<title[^>]*>([^<]*)</title>", RegexOptions.IgnoreCase);

    /// <summary>The page's og:title, og:image, og:site_name and author, when it can be fetched in time; else null.</summary>
    private static async Task<object?> LinkPreviewAsync(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https")) return null;
        string html;
        try
        {
            using var resp = await PreviewHttp.GetAsync(uri);
            if (!resp.IsSuccessStatusCode || resp.Content.Headers.ContentType?.MediaType?.Contains("html") != true) return null;
            html = await resp.Content.ReadAsStringAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
        var meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match tag in MetaTag.Matches(html))
        {
            var attrs = Attr.Matches(tag.Value).ToDictionary(a => a.Groups[1].Value.ToLowerInvariant(),
                a => System.Net.WebUtility.HtmlDecode(a.Groups[2].Value[1..^1]), StringComparer.OrdinalIgnoreCase);
            if ((attrs.GetValueOrDefault("property") ?? attrs.GetValueOrDefault("name")) is { } key
                && attrs.GetValueOrDefault("content") is { } content)
                meta.TryAdd(key, content);
        }
        string? title = meta.GetValueOrDefault("og:title")
                        ?? (TitleTag.Match(html) is { Success: true } t ? System.Net.WebUtility.HtmlDecode(t.Groups[1].Value.Trim()) : null);
        string? image = meta.GetValueOrDefault("og:image");
        if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(image)) return null;
        int? duration = int.TryParse(meta.GetValueOrDefault("og:video:duration") ?? meta.GetValueOrDefault("video:duration"), out var d) ? d : null;
        return new
        {
            // the client's provider keys (MessageVm.GuessLinkProvider), by the link's host
            provider = uri.Host.ToLowerInvariant() switch
            {
                var h when h.Contains("youtube") || h.EndsWith("youtu.be") => "youtube",
                var h when h.Contains("tiktok") => "tiktok",
                var h when h.Contains("instagram") || h.Contains("instagr.am") => "instagram",
                _ => "other",
            },
            title,
            author = meta.GetValueOrDefault("author") ?? meta.GetValueOrDefault("article:author"),
            duration_sec = duration,
            can_play = meta.ContainsKey("og:video") || meta.ContainsKey("og:video:url"),
            thumbnail_url = image,
        };
    }
}
