using System.Globalization;

namespace GarviRia.StandIn;

// The cabinet's calls: account status, PCs, spend history, avatars, and the admin's storage stats and purge.
public static class CabinetRoutes
{
    private const long MaxAvatarBytes = 2 * 1024 * 1024;

    public static void MapCabinet(this WebApplication app, State state)
    {
        app.MapGet("/api/account/status", (HttpContext ctx) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            lock (state.Gate)
            {
                bool admin = state.IsAdmin(login);
                double balance = state.Balances.GetValueOrDefault(login);
                int online = state.Pcs.GetValueOrDefault(login)?.Count(p => p.IsOnline) ?? 0;
                double hourly = State.HourlyRate * online;
                int? secondsLeft = admin || hourly <= 0 ? null : (int)(Math.Max(0, balance) / hourly * 3600);
                return Results.Ok(new
                {
                    is_admin = admin,
                    balance,
                    hourly_rate = State.HourlyRate,
                    estimated_seconds_left = secondsLeft,
                });
            }
        });

        app.MapGet("/api/account/pcs", (HttpContext ctx) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            lock (state.Gate)
                return Results.Ok(state.Pcs.GetValueOrDefault(login)?.ToList() ?? []);
        });

        app.MapGet("/api/account/spend", (HttpContext ctx, string? period) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            // Hourly bars over the last 24 hours, or daily bars over the last 7 or 30 days.
            period ??= "day";
            (int count, bool hourly) = period switch
            {
                "day" => (24, true),
                "week" => (7, false),
                "month" => (30, false),
                _ => (0, false),
            };
            if (count == 0) return Results.BadRequest(new { error = "Неизвестный период" });

            DateTime now = DateTime.UtcNow;
            DateTime end = hourly
                ? new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc).AddHours(1)
                : now.Date.AddDays(1);
            TimeSpan step = hourly ? TimeSpan.FromHours(1) : TimeSpan.FromDays(1);
            DateTime start = end - step * count;
            var sums = new double[count];
            lock (state.Gate)
            {
                foreach (var r in state.Spend.GetValueOrDefault(login) ?? [])
                    if (r.At >= start && r.At < end)
                        sums[(int)((r.At - start) / step)] += r.Amount;
            }
            var points = Enumerable.Range(0, count).Select(i => new
            {
                label = (start + step * i).ToString(hourly ? "HH:00" : "dd.MM", CultureInfo.InvariantCulture),
                amount = sums[i],
            });
            return Results.Ok(new { period, points });
        });

        // No token: the avatar is fetched like any picture.
        app.MapGet("/api/avatar/{login}", (string login) =>
        {
            lock (state.Gate)
                return state.Avatars.TryGetValue(login.Trim(), out var a)
                    ? Results.Bytes(a.Data, a.ContentType)
                    : Results.NotFound();
        });

        app.MapPost("/api/account/avatar", async (HttpContext ctx) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            if (!ctx.Request.HasFormContentType)
                return Results.BadRequest(new { error = "Ожидается файл" });
            var form = await ctx.Request.ReadFormAsync();
            if (form.Files.GetFile("file") is not { Length: > 0 } file)
                return Results.BadRequest(new { error = "Ожидается файл" });
            if (file.Length > MaxAvatarBytes)
                return Results.BadRequest(new { error = "Файл слишком большой" });
            if (file.ContentType is not ("image/jpeg" or "image/png" or "image/webp"))
                return Results.BadRequest(new { error = "Нужен PNG, JPEG или WebP" });
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            lock (state.Gate)
                state.Avatars[login] = new Avatar(ms.ToArray(), file.ContentType);
            return Results.Ok(new { ok = true });
        });

        app.MapGet("/api/admin/storage", (HttpContext ctx) =>
        {
            if (AdminRefusal(state, ctx) is { } refusal) return refusal;
            lock (state.Gate)
            {
                var buckets = new[] { state.StorageMedia, state.StoragePreviews, state.StorageCache, state.StorageAttachmentsLegacy };
                return Results.Ok(new
                {
                    total_bytes = buckets.Sum(b => b.Values.Sum(d => (long)d.Length)),
                    media = Bucket(state.StorageMedia),
                    previews = Bucket(state.StoragePreviews),
                    cache = Bucket(state.StorageCache),
                    attachments_legacy = Bucket(state.StorageAttachmentsLegacy),
                });
            }
        });

        app.MapPost("/api/admin/storage/purge", (HttpContext ctx) =>
        {
            if (AdminRefusal(state, ctx) is { } refusal) return refusal;
            lock (state.Gate)
            {
                // The chat's attachments among the media go too.
                foreach (var rel in state.StorageMedia.Keys) state.Files.Remove(rel);
                state.StorageMedia.Clear();
                state.StoragePreviews.Clear();
                state.StorageCache.Clear();
                state.StorageAttachmentsLegacy.Clear();
            }
            return Results.Ok(new { ok = true });
        });
    }

    private static object Bucket(Dictionary<string, byte[]> files) =>
        new { bytes = files.Values.Sum(d => (long)d.Length), files = files.Count };

    private static IResult Unauthorized() => Results.Json(new { error = "Нужен вход" }, statusCode: 401);

    private static IResult? AdminRefusal(State state, HttpContext ctx) =>
        state.LoginOf(ctx) is not { } login ? Unauthorized()
        : state.IsAdmin(login) ? null
        : Results.Json(new { error = "Только для администратора" }, statusCode: 403);
}
