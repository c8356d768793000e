namespace GarviRia.StandIn;

public sealed record Pc(string Name, string Hwid, string Ip, string Country, bool IsOnline);
public sealed record SpendRecord(DateTime At, double Amount);
public sealed record Avatar(byte[] Data, string ContentType);

// The cabinet's part of the stand-in's state: balances, PCs, spend records, avatars and the
// server's stored files that the admin's storage stats count and purge empties.
public sealed partial class State
{
    public const double HourlyRate = 12.5;

    /// <summary>Every balance starts at zero (unpaid); only an admin's /api/admin/credit adds to it.</summary>
    public Dictionary<string, double> Balances { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, List<Pc>> Pcs { get; } = SeedPcs();

    /// <summary>Per login, what the billing charged, one record per hour with PCs online.</summary>
    public Dictionary<string, List<SpendRecord>> Spend { get; } = SeedSpend(SeedPcs(), DateTime.UtcNow);

    public Dictionary<string, Avatar> Avatars { get; } = new(StringComparer.OrdinalIgnoreCase);

    // Stored files by name, one list per bucket of the admin's storage report; the market part
    // adds what it keeps here.
    public Dictionary<string, byte[]> StorageMedia { get; } = new(StringComparer.Ordinal)
    {
        ["seed/clip.mp4"] = new byte[1_572_864],
        ["seed/photo.jpg"] = new byte[204_800],
    };
    public Dictionary<string, byte[]> StoragePreviews { get; } = new(StringComparer.Ordinal)
    {
        ["seed/clip.jpg"] = new byte[24_576],
    };
    public Dictionary<string, byte[]> StorageCache { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, byte[]> StorageAttachmentsLegacy { get; } = new(StringComparer.Ordinal)
    {
        ["seed/old.zip"] = new byte[65_536],
    };

    private static Dictionary<string, List<Pc>> SeedPcs() => new(StringComparer.OrdinalIgnoreCase)
    {
        ["admin"] = [new("ADMIN-WS", "A1B2-C3D4-0001", "10.0.0.5", "RU", true)],
        ["operator"] =
        [
            new("FARM-01", "9F3E-11AA-0001", "185.12.40.7", "RU", true),
            new("FARM-02", "9F3E-11AA-0002", "185.12.40.8", "RU", true),
            new("FARM-03", "9F3E-11AA-0003", "91.200.14.3", "KZ", false),
            new("LAPTOP", "9F3E-11AA-0004", "", "", false),
        ],
        ["buyer"] = [new("HOME-PC", "77C0-52BE-0001", "46.8.19.120", "BY", true)],
    };

    private static Dictionary<string, List<SpendRecord>> SeedSpend(Dictionary<string, List<Pc>> pcsByLogin, DateTime now)
    {
        // The last 31 days of hourly charges: PC i runs from 5*i o'clock for 8 to 16 hours, a length
        // that changes from day to day, and each running hour costs the rate. The admin is not billed.
        DateTime hour = new(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
        var spend = new Dictionary<string, List<SpendRecord>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (login, pcs) in pcsByLogin)
        {
            if (login == "admin") continue;
            var records = new List<SpendRecord>();
            for (int h = 31 * 24; h >= 1; h--)
            {
                DateTime at = hour.AddHours(-h);
                int running = Enumerable.Range(0, pcs.Count).Count(i => (at.Hour + 24 - 5 * i % 24) % 24 < 8 + (at.DayOfYear + 3 * i) % 9);
                if (running > 0) records.Add(new(at, running * HourlyRate));
            }
            spend[login] = records;
        }
        return spend;
    }
}
