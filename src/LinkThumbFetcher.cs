using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GarviRia.Operator.UI;

/// <summary>
/// Loads a link's poster: YouTube's from the video id, any other from the thumbnail its page
/// names. Downloaded posters are kept in LinkMediaLocalCache for the next run.
/// </summary>
internal static class LinkThumbFetcher
{
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AutomaticDecompression = DecompressionMethods.All,
    })
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    private static readonly Regex YouTubeId = new(
        @"(?:youtu\.be/|youtube\.com/(?:watch\?(?:.*&)?v=|shorts/|embed/|live/))([\w-]{11})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A given thumbnailUrl is used as is. The image is decoded decodeWidth pixels wide and frozen,
    /// so it may be handed to the UI thread; null when there is no poster or it does not load.
    /// </summary>
    public static async Task<ImageSource?> TryLoadAsync(string url, string? thumbnailUrl = null, int decodeWidth = 640)
    {
        try
        {
            var source = thumbnailUrl;
            if (string.IsNullOrWhiteSpace(source))
            {
                var id = YouTubeId.Match(url ?? "");
                source = id.Success
                    ? $"https://i.ytimg.com/vi/{id.Groups[1].Value}/hqdefault.jpg"
                    : (await LinkMetaClient.TryFetchAsync(url ?? "").ConfigureAwait(false))?.ThumbnailUrl;
            }
            if (string.IsNullOrWhiteSpace(source)) return null;

            var bytes = await Http.GetByteArrayAsync(source).ConfigureAwait(false);
            var image = AvatarHelper.DecodeImage(bytes, decodeWidth);
            if (image != null && !string.IsNullOrEmpty(url))
                LinkMediaLocalCache.RememberThumb(url, bytes);
            return image;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Posters of the vertical platforms (Shorts, TikTok, Reels) often come letterboxed in a
    /// landscape frame: they are cut to 9:16. Other images, and null, pass unchanged.
    /// </summary>
    public static ImageSource? MaybeCropPortrait(string url, ImageSource? image)
        => image is BitmapSource bmp && VideoPosterHelper.IsVerticalPlatformUrl(url)
            ? VideoPosterHelper.CropToPortrait(bmp)
            : image;
}
