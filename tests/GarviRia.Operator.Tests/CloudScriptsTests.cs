using System.Net;
using GarviRia.Operator.Services;

namespace GarviRia.Operator.Tests;

// Each test signs in as its own user: every user's script tree starts from the same seed.
[Collection("stand-in")]
public sealed class CloudScriptsTests(StandInFixture server)
{
    /// <summary>
    /// Ordinal sorting makes the expected strings independent of server order: Latin names sort
    /// before Cyrillic ones, and capital Cyrillic letters sort before lowercase.
    /// </summary>
    private static string Names(CloudScriptsListResult r) =>
        string.Join(",", r.Entries.OrderBy(e => e.Name, StringComparer.Ordinal).Select(e => $"{e.Name}:{e.Type}"));

    [Fact]
    public async Task ListsTheRootAndAFolder()
    {
        var scripts = new CloudScriptsHttpClient(server.Settings());
        string token = await server.TokenAsync("chatadmin");

        var root = await scripts.ListAsync(token, "");
        var farm = await scripts.ListAsync(token, "Фарм");

        Assert.Equal("hello.gfl:gfl,Торговля:dir,Фарм:dir", Names(root));
        Assert.Equal("farm_basic.gfl:gfl,farm_night.gfl:gfl", Names(farm));
        Assert.All(farm.Entries, e => Assert.True(e.Size > 0));
    }

    [Fact]
    public async Task RenameMovesAScriptAndDeleteRemovesIt()
    {
        var scripts = new CloudScriptsHttpClient(server.Settings());
        string token = await server.TokenAsync("operator");

        // The target folder Торговля/Архив already holds old_trade.gfl, so this is a move across
        // folders plus a rename in one call.
        await scripts.RenameAsync(token, "Фарм/farm_basic.gfl", "Торговля/Архив/farm.gfl");
        var farm = await scripts.ListAsync(token, "Фарм");
        var archive = await scripts.ListAsync(token, "Торговля/Архив");
        await scripts.DeleteAsync(token, "Торговля/Архив/farm.gfl");
        var afterDelete = await scripts.ListAsync(token, "Торговля/Архив");

        Assert.Equal("farm_night.gfl:gfl", Names(farm));
        Assert.Equal("farm.gfl:gfl,old_trade.gfl:gfl", Names(archive));
        Assert.Equal("old_trade.gfl:gfl", Names(afterDelete));
    }

    [Fact]
    public async Task CopyFolderPutsACopyBesideTheOriginal()
    {
        var scripts = new CloudScriptsHttpClient(server.Settings());
        string token = await server.TokenAsync("buyer");

        string first = await scripts.CopyFolderAsync(token, "Торговля");
        // The second copy is made while the first still exists, so it gets the numbered suffix "
        // (копия 2)" instead of a clash.
        string second = await scripts.CopyFolderAsync(token, "Торговля");
        var copy = await scripts.ListAsync(token, first);
        var nested = await scripts.ListAsync(token, first + "/Архив");

        Assert.Equal("Торговля (копия)", first);
        Assert.Equal("Торговля (копия 2)", second);
        Assert.Equal("auction.gfl:gfl,Архив:dir", Names(copy));
        Assert.Equal("old_trade.gfl:gfl", Names(nested));
        // Copying leaves the original folder in place at the root.
        Assert.Contains((await scripts.ListAsync(token, "")).Entries, e => e.Name == "Торговля");
    }

    [Fact]
    public async Task RenameThatOnlyChangesLetterCaseIsAccepted()
    {
        var scripts = new CloudScriptsHttpClient(server.Settings());
        string token = await server.TokenAsync("admin");

        // A rename that differs only in letter case must not be refused as a clash with the
        // existing name.
        await scripts.RenameAsync(token, "Фарм", "фарм");

        // The lowercase "фарм" now sorts after "Торговля", and its contents moved with it.
        Assert.Equal("hello.gfl:gfl,Торговля:dir,фарм:dir", Names(await scripts.ListAsync(token, "")));
        Assert.Equal("farm_basic.gfl:gfl,farm_night.gfl:gfl", Names(await scripts.ListAsync(token, "фарм")));
    }

    [Fact]
    public async Task ListingAMissingFolderThrowsNotFound()
    {
        var scripts = new CloudScriptsHttpClient(server.Settings());
        string token = await server.TokenAsync("admin");

        // A missing folder surfaces as HttpRequestException carrying the status code, not as an
        // empty listing.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => scripts.ListAsync(token, "Нет/такой"));

        Assert.Equal(HttpStatusCode.NotFound, ex.StatusCode);
    }
}
