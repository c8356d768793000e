/*
 * Draws a drag ghost. Capture renders an element into a frozen bitmap, and the adorner paints that
 * image over a soft shadow. Each SetPosition call moves the ghost so that the spot where the user
 * grabbed the element stays under the pointer.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GarviRia.Operator.UI;

/// <summary>
/// Ghost that follows the mouse during drag (live snapshot), instead of a solid swatch.
/// </summary>
internal sealed class DragGhostAdorner : Adorner
{
    private readonly ImageBrush _brush;
    private readonly Size _size;
    private Point _offset;

    public DragGhostAdorner(UIElement adorned, ImageSource snapshot, Size size)
        : base(adorned)
    {
        // Hit testing is off so the ghost never takes mouse or drop events meant for the elements
        // underneath it.
        IsHitTestVisible = false;
        _size = size;
        _brush = new ImageBrush(snapshot)
        {
            Stretch = Stretch.Fill,
            Opacity = 1.0
        };
        if (_brush.CanFreeze)
        {
            _brush.Freeze();
        }
    }

    public static ImageSource? Capture(FrameworkElement source)
    {
        // Sizes are clamped to at least one so that a collapsed or unmeasured element still gives
        // a valid bitmap. A width of 120.4 becomes 121 pixels, and at 96 DPI one pixel equals one
        // layout unit.
        double w = Math.Max(1.0, source.ActualWidth);
        double h = Math.Max(1.0, source.ActualHeight);
        int pw = Math.Max(1, (int)Math.Ceiling(w));
        int ph = Math.Max(1, (int)Math.Ceiling(h));

        var rtb = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
        var dv = new DrawingVisual();
        using (DrawingContext dc = dv.RenderOpen())
        {
            // With no stretch and top-left alignment, the element is drawn at its natural size
            // from the bitmap's origin instead of being scaled to fit.
            var vb = new VisualBrush(source)
            {
                Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top
            };
            dc.DrawRectangle(vb, null, new Rect(0, 0, w, h));
        }

        rtb.Render(dv);
        rtb.Freeze();
        return rtb;
    }

    /// <summary>Position so the grab point stays under the cursor.</summary>
    public void SetPosition(Point mouseInAdorned, Point grabOffset)
    {
        // With the mouse at (100, 50) and a grab offset of (10, 5), the ghost's top-left corner
        // lands at (90, 45).
        _offset = new Point(mouseInAdorned.X - grabOffset.X,
                            mouseInAdorned.Y - grabOffset.Y);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // The shadow sits 3 units right and 4 down at alpha 85 of 255. It is drawn first so the
        // snapshot covers most of it.
        var shadow = new Rect(_offset.X + 3, _offset.Y + 4, _size.Width, _size.Height);
        drawingContext.DrawRectangle(
            new SolidColorBrush(Color.FromArgb(85, 0, 0, 0)),
            null,
            shadow);
        drawingContext.DrawRectangle(_brush, null, new Rect(_offset, _size));
    }
}
