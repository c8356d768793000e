using System.Net;
using System.Net.Http;
using GarviRia.Operator.Services;
using GarviRia.Operator.UI;

namespace GarviRia.Operator.Tests;

[Collection("stand-in")]
public sealed class CabinetTests(StandInFixture server)
{
    [Fact]
    public async Task SpendHistoryHasHourlyBarsForADayAndDailyBarsForAWeek()
    {
        var auth = new AuthService(server.Settings());
        string token = await server.TokenAsync("operator");

        var day = await auth.GetSpendHistoryAsync(token, "day");
        var week = await auth.GetSpendHistoryAsync(token, "week");

        Assert.Equal("day", day!.Period);
        // A day is 24 hourly points labelled like "13:00"; a week is 7 daily points labelled
        // "dd.MM".
        Assert.Equal(24, day.Points.Count);
        Assert.All(day.Points, p => Assert.EndsWith(":00", p.Label));
        Assert.Equal("week", week!.Period);
        Assert.Equal(7, week.Points.Count);
        Assert.Matches(@"^\d\d\.\d\d$", week.Points[0].Label);
        Assert.True(day.Points.Sum(p => p.Amount) > 0);
        // This needs spending on more than the last day, so the week total exceeds the day total.
        Assert.True(week.Points.Sum(p => p.Amount) > day.Points.Sum(p => p.Amount));
    }

    [Fact]
    public async Task SpendHistoryIsNullWhenTheServerRefuses()
    {
        var auth = new AuthService(server.Settings());

        // A refused request gives null rather than throwing.
        Assert.Null(await auth.GetSpendHistoryAsync("not-a-token", "day"));
    }

    [Fact]
    public async Task UploadedAvatarIsServedAtAvatarUrlWithoutToken()
    {
        var settings = server.Settings();
        using var http = new HttpClient();
        string url = AuthService.AvatarUrl(settings, "chatadmin");
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, .. Enumerable.Range(0, 60).Select(i => (byte)i), 0xFF, 0xD9];
        string path = Path.Combine(Path.GetTempPath(), $"cabinet_test_{Guid.NewGuid():N}.jpg");
        File.WriteAllBytes(path, jpeg);

        // Fetched before uploading, so chatadmin must start without an avatar.
        using var before = await http.GetAsync(url);
        await new AuthService(settings).UploadAvatarAsync(await server.TokenAsync("chatadmin"), path);
        // Plain client with no token: the avatar URL must be public.
        using var after = await http.GetAsync(url + "?t=1");
        File.Delete(path);

        Assert.Equal(HttpStatusCode.NotFound, before.StatusCode);
        Assert.Equal("image/jpeg", after.Content.Headers.ContentType?.MediaType);
        Assert.Equal(jpeg, await after.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task AccountStatusAndPcsComeWithOnlineStateAndEstimate()
    {
        var auth = new AuthService(server.Settings());
        string op = await server.TokenAsync("operator");
        var unpaid = await auth.GetAccountStatusAsync(op);
        await server.CreditAsync("operator", 250);

        var status = await auth.GetAccountStatusAsync(op);
        var pcs = await auth.GetComputersAsync(op);
        var admin = await auth.GetAccountStatusAsync(await server.TokenAsync("admin"));

        // Read before crediting, so the operator must start at a zero balance.
        Assert.Equal(0, unpaid!.Balance);
        Assert.False(status!.IsAdmin);
        Assert.Equal(250, status.Balance);
        Assert.Equal(12.5, status.HourlyRate);
        // 250 at 12.5 an hour for each of the 2 online PCs lasts 10 hours.
        Assert.Equal(36000, status.EstimatedSecondsLeft);
        Assert.Equal(4, pcs!.Count);
        // Only the first two PCs are online, in this order.
        Assert.Equal(["9F3E-11AA-0001", "9F3E-11AA-0002"], pcs.Where(p => p.IsOnline).Select(p => p.Hwid));
        // A PC without an address reports an empty string, not null.
        Assert.Equal("", pcs.Single(p => p.Name == "LAPTOP").Ip);
        Assert.True(admin!.IsAdmin);
        // Admins get no estimate.
        Assert.Null(admin.EstimatedSecondsLeft);
    }

    [Fact]
    public void LettersForTakesTwoPartsOrTwoCharacters()
    {
        // An underscore splits the login into two parts; surrounding spaces are trimmed; one
        // character gives one letter; blank gives "?".
        Assert.Equal("AB", AvatarHelper.LettersFor("anna_berg"));
        Assert.Equal("OP", AvatarHelper.LettersFor(" operator "));
        Assert.Equal("X", AvatarHelper.LettersFor("x"));
        Assert.Equal("?", AvatarHelper.LettersFor("  "));
    }
}
