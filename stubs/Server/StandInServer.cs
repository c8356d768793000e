using System.Text.Json;

namespace GarviRia.StandIn;

public static class StandInServer
{
    /// <summary>Builds the stand-in; call Start() or Run() on the result. Port 0 takes a free port.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o =>
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        builder.Services.AddSingleton<State>();
        var app = builder.Build();
        var state = app.Services.GetRequiredService<State>();
        app.MapAuth(state);
        app.MapMarket(state);
        app.MapScripts(state);
        return app;
    }
}
