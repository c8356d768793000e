namespace GarviRia.StandIn;

public sealed record LoginRequest(string? Login, string? Password);

public static class AuthRoutes
{
    public static void MapAuth(this WebApplication app, State state)
    {
        app.MapPost("/api/auth/login", (LoginRequest req) =>
        {
            if (string.IsNullOrWhiteSpace(req.Login) || string.IsNullOrEmpty(req.Password))
                return Results.BadRequest(new { error = "Укажите логин и пароль" });
            if (!state.Users.TryGetValue(req.Login.Trim(), out var user) || user.Password != req.Password)
                return Results.Json(new { error = "Неверный логин или пароль" }, statusCode: 401);
            string token = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
            state.Tokens[token] = user.Login;
            return Results.Ok(new { token, login = user.Login, is_admin = user.IsAdmin });
        });
    }
}
