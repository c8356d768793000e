using static GarviRia.StandIn.MarketRoutes;

namespace GarviRia.StandIn;

public sealed record CreateLotRequest(string? Channel, string? Title, string? Description, string? Price, string? ScriptRel);
public sealed record EditLotRequest(string? Title, string? Description, string? Price);
public sealed record ReviewRequest(int Rating, string? Text);

/// <summary>Lots of cloud scripts: offer, view, edit, buy (from the account balance the cabinet shows), review; trades and ratings.</summary>
public static class LotRoutes
{
    private static long? ParsePrice(string? price) =>
        long.TryParse((price ?? "").Trim(), out var p) && p >= 1 ? p : null;

    private static Task PushLot(State state, Lot lot) =>
        state.Push.SendAsync(state.Audience(lot.Channel), new { type = "lot", lot = Lot(lot) });

    public static void MapLots(this WebApplication app, State state)
    {
        app.MapPost("/api/market/lots", async (HttpContext ctx, CreateLotRequest req) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            string channel = req.Channel ?? "";
            if (string.IsNullOrWhiteSpace(req.Title)) return Bad("Укажите название");
            if (ParsePrice(req.Price) is not { } price) return Bad("Цена должна быть целым числом не меньше 1");
            (MessageDto dto, Task push) r;
            lock (state.Gate)
            {
                if (!IsValidChannel(state, channel)) return Bad("Неизвестный канал");
                if (!state.CanAccess(login, channel)) return Forbidden("Нет доступа к каналу");
                var tree = state.ScriptsOf(login);
                if (ScriptTree.Normalize(req.ScriptRel) is not { Length: > 0 } rel || tree.ReadFile(rel) is not { } script)
                    return NotFound("Нет такого скрипта");
                var lot = new Lot
                {
                    Id = state.NextLotId(), Channel = channel, Title = req.Title.Trim(), Description = req.Description?.Trim() ?? "",
                    Price = price, Seller = login, ScriptName = Path.GetFileName(rel), Script = script.ToArray(),
                };
                state.Lots[lot.Id] = lot;
                lot.MessageId = state.NextMessageId();
                r = Append(state, new ChatMessage
                {
                    Id = lot.MessageId, Channel = channel, Sender = login, Body = lot.Title, Kind = "lot", CreatedAt = Now(), LotId = lot.Id,
                });
            }
            await r.push;
            return Results.Ok(r.dto);
        });

        app.MapGet("/api/market/lots/{id:long}", (HttpContext ctx, long id) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            lock (state.Gate)
            {
                if (!state.Lots.TryGetValue(id, out var lot) || !state.CanAccess(login, lot.Channel)) return NotFound("Нет такого лота");
                bool canReview = lot.Buyer != null && !lot.Reviewed
                                 && string.Equals(lot.Buyer, login, StringComparison.OrdinalIgnoreCase);
                return Results.Ok(new { lot = Lot(lot), can_review = canReview });
            }
        });

        app.MapPatch("/api/market/lots/{id:long}", async (HttpContext ctx, long id, EditLotRequest req) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            if (string.IsNullOrWhiteSpace(req.Title)) return Bad("Укажите название");
            if (ParsePrice(req.Price) is not { } price) return Bad("Цена должна быть целым числом не меньше 1");
            Task push;
            lock (state.Gate)
            {
                if (!state.Lots.TryGetValue(id, out var lot)) return NotFound("Нет такого лота");
                if (!string.Equals(lot.Seller, login, StringComparison.OrdinalIgnoreCase)) return Forbidden("Это не ваш лот");
                if (lot.Buyer != null) return Results.Conflict(new { error = "Лот уже продан" });
                lot.Title = req.Title.Trim();
                lot.Description = req.Description?.Trim() ?? "";
                lot.Price = price;
                push = PushLot(state, lot);
            }
            await push;
            return Results.Ok(new { });
        });

        app.MapPost("/api/market/lots/{id:long}/buy", async (HttpContext ctx, long id) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            Task push;
            long gross;
            lock (state.Gate)
            {
                if (!state.Lots.TryGetValue(id, out var lot) || !state.CanAccess(login, lot.Channel)) return NotFound("Нет такого лота");
                if (lot.Buyer != null) return Results.Conflict(new { error = "Лот уже продан" });
                if (string.Equals(lot.Seller, login, StringComparison.OrdinalIgnoreCase)) return Bad("Свой лот купить нельзя");
                double balance = state.Balances.GetValueOrDefault(login);
                if (balance < lot.Price) return Results.Json(new { error = "Недостаточно средств" }, statusCode: 402);
                gross = lot.Price;
                state.Balances[login] = balance - gross;
                state.Balances[lot.Seller] = state.Balances.GetValueOrDefault(lot.Seller) + gross;
                lot.Buyer = login;
                // The buyer gets a copy of the script in the "Покупки" folder.
                var tree = state.ScriptsOf(login);
                tree.AddFile(tree.FreePath("Покупки", lot.ScriptName), lot.Script.ToArray());
                state.Trades.Add(new Trade(lot.Id, lot.Title, lot.Seller, login, gross, Now()));
                push = PushLot(state, lot);
            }
            await push;
            return Results.Ok(new { gross = gross.ToString() });
        });

        app.MapPost("/api/market/lots/{id:long}/review", async (HttpContext ctx, long id, ReviewRequest req) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            string text = (req.Text ?? "").Trim();
            if (req.Rating is < 1 or > 5) return Bad("Оценка от 1 до 5");
            if (text.Length > 120) return Bad("Отзыв длиннее 120 символов");
            Task push;
            lock (state.Gate)
            {
                if (!state.Lots.TryGetValue(id, out var lot)) return NotFound("Нет такого лота");
                if (!string.Equals(lot.Buyer, login, StringComparison.OrdinalIgnoreCase)) return Forbidden("Отзыв оставляет покупатель");
                if (lot.Reviewed) return Results.Conflict(new { error = "Отзыв уже оставлен" });
                lot.Reviewed = true;
                state.Reviews.Add(new Review(lot.Seller, login, lot.Id, lot.Title, req.Rating, text, Now()));
                push = state.Push.SendAsync(null, new { type = "rating", login = lot.Seller, rating = state.RatingOf(lot.Seller) });
            }
            await push;
            return Results.Ok(new { });
        });

        app.MapGet("/api/market/trades", (HttpContext ctx) =>
        {
            if (state.LoginOf(ctx) is not { } login) return Unauthorized();
            lock (state.Gate)
                return Results.Ok(state.Trades
                    .Where(t => string.Equals(t.Buyer, login, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(t.Seller, login, StringComparison.OrdinalIgnoreCase))
                    .Reverse()
                    .Select(t => new { lot_id = t.LotId, title = t.Title, seller = t.Seller, buyer = t.Buyer, gross = t.Gross.ToString(), created_at = t.CreatedAt })
                    .ToList());
        });

        app.MapGet("/api/market/ratings", (HttpContext ctx) =>
        {
            if (state.LoginOf(ctx) is null) return Unauthorized();
            lock (state.Gate)
                return Results.Ok(state.Reviews.Select(r => r.Seller).Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(s => s, state.RatingOf));
        });

        app.MapGet("/api/market/users/{login}/reviews", (HttpContext ctx, string login) =>
        {
            if (state.LoginOf(ctx) is null) return Unauthorized();
            lock (state.Gate)
                return Results.Ok(new
                {
                    rating = state.RatingOf(login),
                    reviews = state.Reviews.Where(r => string.Equals(r.Seller, login, StringComparison.OrdinalIgnoreCase))
                        .Select(r => new { buyer = r.Buyer, lot_title = r.LotTitle, text = r.Text, rating = r.Rating, created_at = r.CreatedAt })
                        .ToList(),
                });
        });
    }
}
