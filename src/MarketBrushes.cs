using System.Windows.Media;

namespace GarviRia.Operator.UI;

/// <summary>The chat's brushes: message bubbles, offline status, and helpers for one-off colours.</summary>
internal static class MarketBrushes
{
    public static Brush OwnBubbleBrush { get; } = Freeze(43, 82, 120);
    public static Brush OtherBubbleBrush { get; } = Freeze(24, 37, 51);
    public static Brush SystemBubbleBrush { get; } = Freeze(30, 40, 54);
    public static Brush OfflineBrush { get; } = Freeze(138, 155, 176);

    /// <summary>A frozen brush: shareable between rows and threads, but it can't be animated.</summary>
    public static Brush Freeze(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>A new unfrozen brush, for elements whose colour is animated later.</summary>
    public static Brush BrushFrom(byte r, byte g, byte b) => new SolidColorBrush(Color.FromRgb(r, g, b));
}
