using System.IO;
using GarviRia.Operator.UI;

namespace GarviRia.Operator.Tests;

public sealed class MediaTests
{
    [Fact]
    public void LoadErrorsMapToTheCodesThePlayersShow()
    {
        Assert.Equal(1, MediaLoadErrorCodes.FromException(new FileNotFoundException()));
        Assert.Equal(1, MediaLoadErrorCodes.FromException(new DirectoryNotFoundException()));
        Assert.Equal(6, MediaLoadErrorCodes.FromException(new TimeoutException()));
        // HttpClient's own timeout: a cancellation around a TimeoutException
        Assert.Equal(6, MediaLoadErrorCodes.FromException(new TaskCanceledException("t", new TimeoutException())));
        // Plain cancellation maps to 9; only a cancellation wrapping a TimeoutException counts as
        // a timeout.
        Assert.Equal(9, MediaLoadErrorCodes.FromException(new OperationCanceledException()));
        Assert.Equal(9, MediaLoadErrorCodes.FromException(new HttpRequestException("404")));
    }

    [Fact]
    public void EachCodeHasItsOwnRussianTextNamingIt()
    {
        // Codes 4 and 5 have texts even though no exception above maps to them.
        int[] codes = [1, 4, 5, 6, 9];
        var texts = codes.Select(MediaLoadErrorCodes.FormatUi).ToList();

        // A distinct count equal to the code count means no two codes share a text.
        Assert.Equal(codes.Length, texts.Distinct().Count());
        for (var i = 0; i < codes.Length; i++)
        {
            Assert.Contains($"код {codes[i]}", texts[i]);
            Assert.Matches("[А-Яа-я]", texts[i]);
        }
        Assert.Contains("Файл не найден", texts[0]);
    }

    [Theory]
    [InlineData("https://www.youtube.com/shorts/abc123", true)]
    [InlineData("https://www.tiktok.com/@user/video/7123", true)]
    [InlineData("https://www.instagram.com/reel/Cxyz/", true)]
    [InlineData("https://www.instagram.com/reels/Cxyz/", true)]
    [InlineData("https://www.youtube.com/watch?v=abc123", false)]
    [InlineData("https://example.com/page", false)]
    [InlineData(null, false)]
    public void VerticalPlatformsAreRecognisedByTheirLinks(string? url, bool vertical)
        => Assert.Equal(vertical, VideoPosterHelper.IsVerticalPlatformUrl(url));
}
