using System.Net.Http;
using System.Text.Json;

namespace GarviRia.Operator.Services;

/// <summary>JSON as the server speaks it (snake_case) and the HTTP client every service starts from.</summary>
internal static class ServerJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    public static HttpClient CreateClient(AppSettings settings) => new()
    {
        BaseAddress = new Uri(settings.ServerUrl.TrimEnd('/') + "/"),
        Timeout = TimeSpan.FromSeconds(30),
    };

    /// <summary>The server's "error" text of a refused call, or the status line.</summary>
    public static async Task<string> ReadErrorAsync(HttpResponseMessage resp)
    {
        try
        {
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                return e.GetString() ?? "";
        }
        catch (JsonException) { }
        return $"{(int)resp.StatusCode} {resp.ReasonPhrase}";
    }
}
