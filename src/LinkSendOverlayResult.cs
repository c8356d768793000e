using System.Windows.Media;

namespace GarviRia.Operator.UI;

/// <summary>
/// What the link send overlay confirmed: the link, its caption, and the preview it loaded, which
/// the pending message shows at once.
/// </summary>
internal sealed class LinkSendOverlayResult
{
    public string Url { get; init; } = "";
    public string? Caption { get; init; }
    public string? Title { get; init; }
    public string? Provider { get; init; }
    public string? Author { get; init; }
    public int? DurationSec { get; init; }
    public bool CanPlay { get; init; }
    public ImageSource? Thumb { get; init; }
    public int NaturalWidth { get; init; }
    public int NaturalHeight { get; init; }
}
