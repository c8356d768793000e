using GarviRia.Operator.UI;
using GarviRia.Operator.UI.Browser;

namespace GarviRia.Operator.Tests;

public sealed class EmojiAndBrowserTests
{
    [Fact]
    public void EmojiOnlyTextSplitsIntoWholeEmoji()
    {
        // family (ZWJ), thumbs up with a skin tone, a flag, a keycap, a heart with VS16
        Assert.True(EmojiCatalog.TryParseEmojiOnly(" 👨‍👩‍👧 👍🏽🇷🇺\n#️⃣❤️ ", out var emojis));
        // Spaces and newlines only separate entries; each ZWJ sequence, skin-tone modifier, flag
        // pair, keycap and VS16 stays one item.
        Assert.Equal(["👨‍👩‍👧", "👍🏽", "🇷🇺", "#️⃣", "❤️"], emojis);
    }

    [Theory]
    [InlineData("ok 👍")]
    [InlineData("👍!")]
    [InlineData("12")]
    [InlineData("🇷")]
    [InlineData("")]
    [InlineData("  ")]
    public void TextWithAnythingElseIsNotEmojiOnly(string text)
    {
        Assert.False(EmojiCatalog.TryParseEmojiOnly(text, out var emojis));
        // On false the out list is empty, never null, including for empty and blank text.
        Assert.Empty(emojis);
    }

    [Fact]
    public void NotoKeyIsLowerHexCodePointsKeepingFe0f()
    {
        // Code points become lowercase hex joined by "_", keeping FE0F and ZWJ (200d).
        Assert.Equal("1f44d_1f3fb", EmojiCatalog.ToNotoKey("👍🏻"));
        Assert.Equal("2764_fe0f", EmojiCatalog.ToNotoKey("❤️"));
        Assert.Equal("1f468_200d_1f4bb", EmojiCatalog.ToNotoKey("👨‍💻"));
    }

    [Theory]
    [InlineData("https://www.youtube.com/watch?v=dQw4w9WgXcQ&t=42", "https://garviria.player/yt.html?v=dQw4w9WgXcQ&once=1")]
    [InlineData("https://youtu.be/dQw4w9WgXcQ", "https://garviria.player/yt.html?v=dQw4w9WgXcQ&once=1")]
    [InlineData("https://youtube.com/shorts/abcDEF12345", "https://garviria.player/yt.html?v=abcDEF12345&once=1")]
    [InlineData("https://www.tiktok.com/@someone/video/7301234567890123456", "https://www.tiktok.com/embed/v2/7301234567890123456")]
    [InlineData("https://www.instagram.com/reel/Cx1Y2z3/?igsh=abc", "https://www.instagram.com/reel/Cx1Y2z3/embed")]
    public void PlayableLinksMapToTheirPlayer(string page, string play)
    {
        Assert.True(BrowserEnvironment.TryGetPlayUrl(page, out var url));
        Assert.Equal(play, url);
    }

    [Theory]
    [InlineData("https://example.com/watch?v=dQw4w9WgXcQ")]
    [InlineData("https://www.youtube.com/@channel")]
    [InlineData("https://www.tiktok.com/@someone")]
    [InlineData("not a url")]
    public void OtherLinksHaveNoPlayer(string page)
    {
        Assert.False(BrowserEnvironment.TryGetPlayUrl(page, out _));
        Assert.Null(BrowserEnvironment.TryYouTubeId(page));
    }
}
