using System.Net.Http;
using System.Net.Http.Json;
using GarviRia.Operator.Services;
using GarviRia.StandIn;
using Microsoft.AspNetCore.Builder;

namespace GarviRia.Operator.Tests;

/// <summary>Runs the stand-in server on 127.0.0.1 at a free port for the tests that talk to it.</summary>
public sealed class StandInFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = "";

    public AppSettings Settings() => new() { ServerUrl = BaseUrl };

    public async Task InitializeAsync()
    {
        _app = StandInServer.Create(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        BaseUrl = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        if (_app != null) await _app.DisposeAsync();
    }

    /// <summary>Puts money on a user's balance through the admin's credit route (balances start at zero).</summary>
    public async Task CreditAsync(string login, double amount)
    {
        using var http = new HttpClient { BaseAddress = new Uri(BaseUrl) };
        http.DefaultRequestHeaders.Authorization = new("Bearer", await TokenAsync("admin"));
        (await http.PostAsJsonAsync("api/admin/credit", new { login, amount })).EnsureSuccessStatusCode();
    }

    public async Task<string> TokenAsync(string login)
    {
        var r = await new AuthService(Settings()).LoginAsync(login, login);
        return r.Token!;
    }
}

[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StandInFixture>;
