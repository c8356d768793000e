using System.Net.Http;
using System.Net.Http.Json;

namespace GarviRia.Operator.Services;

// The admin's storage calls of the cabinet (MarketService's other parts are in MarketService*.cs).
public sealed partial class MarketService
{
    /// <summary>Sizes of the server's media, previews, cache and legacy attachments; null when refused.</summary>
    public async Task<MarketStorageReport?> GetAdminStorageAsync()
    {
        using var resp = await _http.GetAsync("api/admin/storage").ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadFromJsonAsync<MarketStorageReport>(ServerJson.Options).ConfigureAwait(false);
    }

    /// <summary>Deletes every stored file the report counts; throws with the server's reason when refused.</summary>
    public async Task PurgeAdminStorageAsync()
    {
        using var resp = await _http.PostAsync("api/admin/storage/purge", null).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException(await ServerJson.ReadErrorAsync(resp).ConfigureAwait(false));
    }
}
