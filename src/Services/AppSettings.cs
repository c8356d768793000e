using System.IO;
using System.Text.Json;
using GarviRia.Operator.Core;

namespace GarviRia.Operator.Services;

/// <summary>
/// The program's settings: the server's address and the chat's remembered layout,
/// kept as JSON in %LOCALAPPDATA%\GarviRia\Operator\settings.json.
/// </summary>
public sealed class AppSettings
{
    private static readonly JsonSerializerOptions FileJson = new() { WriteIndented = true };

    /// <summary>Base URL of the server (auth, cabinet, market and cloud scripts).</summary>
    public string ServerUrl { get; set; } = "http://127.0.0.1:5080";

    /// <summary>0 = none, 1 = scripts panel, 2 = chats panel.</summary>
    public int MarketLeftPanelKind { get; set; } = 2;
    public bool MarketParticipantsPanelVisible { get; set; } = true;
    public double MarketScriptsFoldersRatio { get; set; } = 0.6216;
    /// <summary>Comma-separated keys of the pinned chat rows.</summary>
    public string? MarketPinnedChats { get; set; }
    /// <summary>SOCKS5 proxy ("host:port") the link players' browser profile goes through; none = direct.</summary>
    public string? MediaProxy { get; set; }

    public static string FilePath => Path.Combine(AppPaths.DataDirectory, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            System.Diagnostics.Debug.WriteLine($"[Settings] load failed: {ex.Message}");
        }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, FileJson));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            System.Diagnostics.Debug.WriteLine($"[Settings] save failed: {ex.Message}");
        }
    }
}
