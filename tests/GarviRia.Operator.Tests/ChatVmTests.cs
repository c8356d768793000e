using GarviRia.Operator.UI;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace GarviRia.Operator.Tests;

// MessageVm's statics are not tested here: MessageVm holds Thickness and CornerRadius fields, so
// loading the type needs PresentationFramework, which this test run does not have.
public sealed class ChatVmTests
{
    [Fact]
    public void MediaChecksFollowTheExtensionInAnyCase()
    {
        Assert.True(MediaSendWindow.IsMediaPath(@"C:\clips\Holiday.MP4"));
        Assert.True(MediaSendWindow.IsMediaPath("voice.ogg"));
        Assert.False(MediaSendWindow.IsMediaPath("notes.txt"));
        Assert.False(MediaSendWindow.IsMediaPath("README"));
        Assert.True(MediaSendWindow.IsImageExt(".webp"));
        Assert.False(MediaSendWindow.IsImageExt(".mp4"));
        Assert.True(MediaSendWindow.IsVideoExt(".mkv"));
        Assert.True(MediaSendWindow.IsAudioExt(".flac"));
        Assert.False(MediaSendWindow.IsAudioExt(".gif"));
    }

    [Fact]
    public async Task LinkMetaTakesOpenGraphFirstThenOEmbedAndNothingFromABarePage()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 makes the OS pick a free port; the bound address is only known after StartAsync,
        // hence reading app.Urls afterwards.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var app = builder.Build();
        app.MapGet("/og", () => Results.Content("""
            <html><head>
            <meta property="og:title" content="Tom &amp; Jerry">
            <meta content='/img/poster.jpg' property='og:image'>
            <meta property="og:video:duration" content="212">
            <link rel="alternate" type="application/json+oembed" href="/oembed?of=og">
            </head><body></body></html>
            """, "text/html; charset=utf-8"));
        app.MapGet("/oembed", () => Results.Text(
            """{"title":"Other title","author_name":"Hanna","thumbnail_url":"http://127.0.0.1/other.jpg"}""",
            "application/json"));
        app.MapGet("/bare", () => Results.Content(
            "<html><head><title>Bare</title></head><body>text</body></html>", "text/html"));
        await app.StartAsync();
        var baseUrl = app.Urls.First();

        // The og page carries both Open Graph tags and an oEmbed link, so each field shows which
        // source wins.
        var meta = await LinkMetaClient.TryFetchAsync(baseUrl + "/og");
        var bare = await LinkMetaClient.TryFetchAsync(baseUrl + "/bare");

        Assert.NotNull(meta);
        // The OG title wins over the oEmbed title, and its &amp; entity comes back decoded.
        Assert.Equal("Tom & Jerry", meta.Title);
        // Author comes from oEmbed because the page has no OG author tag.
        Assert.Equal("Hanna", meta.Author);
        Assert.Equal(212, meta.DurationSec);
        // The relative og:image is resolved against the page URL and wins over the oEmbed
        // thumbnail_url.
        Assert.Equal(baseUrl + "/img/poster.jpg", meta.ThumbnailUrl);
        Assert.Equal("other", meta.Provider);
        Assert.False(meta.CanPlay);
        // A page with only a <title> has neither OG tags nor oEmbed, so it yields null rather than
        // a half-filled result.
        Assert.Null(bare);
    }

    [Fact]
    public void LocalCacheFindsARememberedTitleAndResolvedFile()
    {
        // The cache is reached through static calls, so a fresh Guid URL keeps entries from other
        // tests from matching.
        var url = $"https://example.com/watch/{Guid.NewGuid():N}";

        // The padded title is expected back trimmed.
        LinkMediaLocalCache.RememberTitle(url, "  Clip title ");
        LinkMediaLocalCache.RememberResolved(url, "media/ab/clip.mp4", null, null);

        Assert.Equal("Clip title", LinkMediaLocalCache.TryGetTitle(url));
        Assert.True(LinkMediaLocalCache.TryGetResolved(url, out var rel, out var name, out var title));
        Assert.Equal("media/ab/clip.mp4", rel);
        // No file name is passed, so the last segment of the relative path serves as the name.
        Assert.Equal("clip.mp4", name);
        Assert.Equal("Clip title", title);
        // Lookups go by the exact URL; a one-character suffix misses.
        Assert.False(LinkMediaLocalCache.TryGetResolved(url + "x", out _, out _, out _));
        Assert.Null(LinkMediaLocalCache.TryGetThumbPath(url));
    }
}
