using System.IO;

namespace GarviRia.Operator.UI;

/// <summary>
/// Which files go through the media send preview: the image, video and audio types of the attach
/// dialog's "Media" filter. Other files are sent as plain attachments.
/// </summary>
internal static class MediaSendWindow
{
    private static readonly HashSet<string> ImageExts = new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".webp", ".gif", ".bmp" };
    private static readonly HashSet<string> VideoExts = new(StringComparer.OrdinalIgnoreCase) { ".mp4", ".webm", ".mkv", ".mov", ".avi" };
    private static readonly HashSet<string> AudioExts = new(StringComparer.OrdinalIgnoreCase) { ".mp3", ".wav", ".ogg", ".m4a", ".aac", ".flac" };

    /// <summary>ext is the extension with its dot, as Path.GetExtension gives it.</summary>
    public static bool IsImageExt(string ext) => ImageExts.Contains(ext);

    public static bool IsVideoExt(string ext) => VideoExts.Contains(ext);

    public static bool IsAudioExt(string ext) => AudioExts.Contains(ext);

    public static bool IsMediaPath(string path)
    {
        var ext = Path.GetExtension(path ?? "");
        return IsImageExt(ext) || IsVideoExt(ext) || IsAudioExt(ext);
    }
}
