using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Threading;

namespace GarviRia.Operator.Services;

/// <summary>
/// The chat and market backend: HTTP calls with the session's Bearer token, and the push channel
/// whose events are raised on the UI dispatcher. The other parts of the class are in MarketService.*.cs.
/// </summary>
public sealed partial class MarketService : IDisposable
{
    private readonly AppSettings _settings;
    private readonly Dispatcher _dispatcher;
    private readonly HttpClient _http;
    private string _token = "";
    private string _login = "";
    private bool _disposed;

    public MarketService(AppSettings settings, Dispatcher uiDispatcher)
    {
        _settings = settings;
        _dispatcher = uiDispatcher;
        _http = ServerJson.CreateClient(settings);
    }

    /// <summary>Replaces the session; may be called again for a new sign-in.</summary>
    public void SetSession(string token, string login)
    {
        _token = token ?? "";
        _login = login ?? "";
        _http.DefaultRequestHeaders.Authorization =
            string.IsNullOrEmpty(_token) ? null : new AuthenticationHeaderValue("Bearer", _token);
        OnSessionChanged();
    }

    partial void OnSessionChanged();
    partial void OnDisposing();

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        OnDisposing();
        _http.Dispose();
    }
}
