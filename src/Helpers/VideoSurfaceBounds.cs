using System.Windows;

namespace GarviRia.Operator.Helpers;

/// <summary>Where a picture shown with uniform stretch actually lies inside its element.</summary>
public static class VideoSurfaceBounds
{
    /// <summary>
    /// The rectangle, in the element's own coordinates, that a sourceWidth x sourceHeight picture
    /// fills when scaled uniformly to fit and centred (the rest is letterbox); false while either
    /// size is unknown.
    /// </summary>
    public static bool TryGetContentLocalRect(FrameworkElement surface, double sourceWidth, double sourceHeight, out Rect content)
    {
        content = default;
        double w = surface.ActualWidth;
        double h = surface.ActualHeight;
        if (!(w > 0) || !(h > 0) || !(sourceWidth > 0) || !(sourceHeight > 0))
            return false;

        double scale = Math.Min(w / sourceWidth, h / sourceHeight);
        double cw = sourceWidth * scale;
        double ch = sourceHeight * scale;
        content = new Rect((w - cw) / 2, (h - ch) / 2, cw, ch);
        return true;
    }
}
