using System.Net;
using System.Net.Http;
using System.Net.Http.Json;

namespace GarviRia.Operator.Services;

// The market: lots, purchases, reviews, ratings and trades; presence and link previews.
public sealed partial class MarketService
{
    /// <summary>The server's preview of a link (read from the page by the server); null when it has none.</summary>
    public async Task<MarketLinkPreviewInfo?> GetLinkPreviewAsync(string url)
    {
        using var resp = await _http.GetAsync("api/market/link-preview?url=" + Uri.EscapeDataString(url)).ConfigureAwait(false);
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        return await ReadJsonAsync<MarketLinkPreviewInfo?>(resp).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<MarketPresenceUser>> GetPresenceAsync() =>
        await GetJsonAsync<List<MarketPresenceUser>>("api/market/presence").ConfigureAwait(false);

    /// <summary>The caller's purchases and sales, newest first.</summary>
    public async Task<IReadOnlyList<MarketTradeInfo>> GetTradesAsync() =>
        await GetJsonAsync<List<MarketTradeInfo>>("api/market/trades").ConfigureAwait(false);

    /// <summary>Every rated seller's rating, by login.</summary>
    public async Task<IReadOnlyDictionary<string, MarketRatingInfo>> GetRatingsAsync()
    {
        var map = await GetJsonAsync<Dictionary<string, MarketRatingInfo>>("api/market/ratings").ConfigureAwait(false);
        return new Dictionary<string, MarketRatingInfo>(map, StringComparer.OrdinalIgnoreCase);
    }

    private sealed class UserReviews
    {
        public MarketRatingInfo Rating { get; set; } = new();
        public List<MarketReviewInfo> Reviews { get; set; } = [];
    }

    public async Task<(MarketRatingInfo rating, IReadOnlyList<MarketReviewInfo> reviews)> GetUserReviewsAsync(string login)
    {
        var r = await GetJsonAsync<UserReviews>($"api/market/users/{Uri.EscapeDataString(login)}/reviews").ConfigureAwait(false);
        return (r.Rating, r.Reviews);
    }

    /// <summary>The buyer's review of a bought lot: rating 1..5, text up to 120 characters.</summary>
    public Task CreateReviewAsync(long lotId, int rating, string text) =>
        SendAsync(HttpMethod.Post, $"api/market/lots/{lotId}/review", new { rating, text });

    /// <summary>Offers a cloud script for sale in the channel; answers the lot's message.</summary>
    public Task<MarketMessageInfo> CreateLotAsync(string channel, string title, string description, string price, string scriptRel) =>
        SendJsonAsync<MarketMessageInfo>(HttpMethod.Post, "api/market/lots",
            new { channel, title, description, price, script_rel = scriptRel });

    public Task<MarketLotDetail> GetLotDetailAsync(long lotId) =>
        GetJsonAsync<MarketLotDetail>($"api/market/lots/{lotId}");

    public Task EditLotAsync(long lotId, string title, string description, string price) =>
        SendAsync(HttpMethod.Patch, $"api/market/lots/{lotId}", new { title, description, price });

    /// <summary>Buys the lot; a refusal comes back as Ok = false with the status (402: the balance is too low).</summary>
    public async Task<MarketBuyResult> BuyLotAsync(long lotId)
    {
        using var resp = await SendCoreAsync(HttpMethod.Post, $"api/market/lots/{lotId}/buy", null).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            return new MarketBuyResult
            {
                Ok = false,
                StatusCode = (int)resp.StatusCode,
                Error = await ServerJson.ReadErrorAsync(resp).ConfigureAwait(false),
            };
        var r = await resp.Content.ReadFromJsonAsync<MarketBuyResult>(ServerJson.Options).ConfigureAwait(false) ?? new();
        r.Ok = true;
        r.StatusCode = (int)resp.StatusCode;
        return r;
    }
}
