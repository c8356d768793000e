namespace GarviRia.StandIn;

public sealed record ScriptRenameRequest(string? Src, string? Dst);
public sealed record ScriptPathRequest(string? Path);

/// <summary>The cloud scripts: list a folder, rename or move, delete, copy a folder.</summary>
public static class ScriptRoutes
{
    public static void MapScripts(this WebApplication app, State state)
    {
        IResult Unauthorized() => Results.Json(new { error = "Требуется вход" }, statusCode: 401);
        IResult NotFound() => Results.NotFound(new { error = "Нет такого файла или папки" });
        IResult BadPath() => Results.BadRequest(new { error = "Неверный путь" });

        app.MapGet("/api/scripts/list", (HttpContext ctx, string? path) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            if (ScriptTree.Normalize(path) is not { } rel) return BadPath();
            lock (state.Gate)
            {
                var tree = state.ScriptsOf(login);
                if (!tree.IsDir(rel)) return NotFound();
                var entries = tree.List(rel)
                    .Select(e => new { name = e.Name, type = e.IsDir ? "dir" : Path.GetExtension(e.Name).TrimStart('.').ToLowerInvariant(), size = e.Size })
                    .ToList();
                return Results.Ok(new { entries });
            }
        });

        app.MapPost("/api/scripts/rename", (HttpContext ctx, ScriptRenameRequest req) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            if (ScriptTree.Normalize(req.Src) is not { } src || ScriptTree.Normalize(req.Dst) is not { } dst) return BadPath();
            lock (state.Gate)
            {
                var tree = state.ScriptsOf(login);
                if (!tree.Exists(src)) return NotFound();
                return tree.Move(src, dst) is { } why ? Results.Conflict(new { error = why }) : Results.Ok(new { path = dst });
            }
        });

        app.MapPost("/api/scripts/delete", (HttpContext ctx, ScriptPathRequest req) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            if (ScriptTree.Normalize(req.Path) is not { Length: > 0 } rel) return BadPath();
            lock (state.Gate)
                return state.ScriptsOf(login).Delete(rel) ? Results.Ok(new { }) : NotFound();
        });

        app.MapPost("/api/scripts/copy-folder", (HttpContext ctx, ScriptPathRequest req) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            if (ScriptTree.Normalize(req.Path) is not { Length: > 0 } rel) return BadPath();
            lock (state.Gate)
            {
                var tree = state.ScriptsOf(login);
                if (!tree.IsDir(rel)) return NotFound();
                return Results.Ok(new { path = tree.CopyFolder(rel) });
            }
        });
    }
}
