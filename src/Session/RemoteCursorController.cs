using System.Buffers.Binary;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GarviRia.Operator.Session;

/// <summary>
/// Keeps the overlay cursor aligned with the remote Host desktop.
/// </summary>
public sealed class RemoteCursorController
{
    BitmapSource? _cachedCursorSource;
    private double _hotspotX;
    private double _hotspotY;

    Func<(double width, double height)>? _sourceSizeProvider;

    /// <summary>
    /// Binds the local overlay cursor artifacts to the session view.
    /// </summary>
    public void Attach(
        Image cursorImage,
        TranslateTransform cursorTransform,
        FrameworkElement screenDisplay,
        Func<(double width, double height)>? sourceSizeProvider = null)
    {
        CursorImage = cursorImage;
        CursorTransform = cursorTransform;
        ScreenDisplay = screenDisplay;
        _sourceSizeProvider = sourceSizeProvider;
    }

    Image? CursorImage { get; set; }
    TranslateTransform? CursorTransform { get; set; }
    FrameworkElement? ScreenDisplay { get; set; }

    (double width, double height) GetSourceSize() =>
        _sourceSizeProvider?.Invoke() ?? (0, 0);

    bool TryGetContent(out Rect content)
    {
        content = default;
        if (ScreenDisplay is null)
            return false;

        var (srcW, srcH) = GetSourceSize();
        return Helpers.VideoSurfaceBounds.TryGetContentLocalRect(ScreenDisplay, srcW, srcH, out content);
    }

    public void HandlePacket(byte[] data, bool isInputCaptured)
    {
        // Header is 11 bytes: kind, x, y, hotspot x, hotspot y as little-endian ushorts, then
        // format; byte 0 is not read.
        if (data.Length < 11 || CursorImage is null || CursorTransform is null || ScreenDisplay is null)
            return;

        byte kind = data[1];
        ushort rx = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2));
        ushort ry = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(4));
        ushort hx = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(6));
        ushort hy = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(8));
        byte format = data[10];

        // Captured input moves by offsetting the current transform, so the previous hotspot must
        // be saved before it is replaced.
        double oldHotX = _hotspotX;
        double oldHotY = _hotspotY;
        _hotspotX = hx;
        _hotspotY = hy;

        // Kind 0 hides the pointer and drops the cached shape.
        if (kind == 0)
        {
            CursorImage.Visibility = Visibility.Collapsed;
            _cachedCursorSource = null;
            return;
        }

        CursorImage.Visibility = Visibility.Visible;
        // Restores the cached shape when the image was cleared but the pointer is shown again
        // without new pixels.
        if (_cachedCursorSource is not null && CursorImage.Source is null)
            CursorImage.Source = _cachedCursorSource;

        if (format == 1 && data.Length >= 15)
        {
            ushort cw = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(11));
            ushort ch = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(13));
            int offset = 15;
            int dataLen = data.Length - offset;

            // A shape is accepted only when the payload holds at least width*height*4 bytes of
            // BGRA; otherwise the previous image stays.
            if (cw > 0 && ch > 0 && dataLen >= (long)cw * ch * 4)
            {
                byte[] pixels = new byte[cw * ch * 4];
                System.Array.Copy(data, offset, pixels, 0, pixels.Length);

                _cachedCursorSource = BitmapSource.Create(
                    cw,
                    ch,
                    96,
                    96,
                    PixelFormats.Bgra32,
                    null,
                    pixels,
                    cw * 4
                );
                CursorImage.Source = _cachedCursorSource;
                CursorImage.Width = cw;
                CursorImage.Height = ch;
            }
        }

        // While input is captured the local mouse drives the position, so the remote coordinates
        // are ignored.
        if (isInputCaptured)
        {
            if (format == 1)
            {
                // Keep the pointer tip fixed when the shape changes: rebuild the tip from the old
                // hotspot, then offset by the new one so the image moves rather than the tip.
                double absX = CursorTransform.X + oldHotX;
                double absY = CursorTransform.Y + oldHotY;
                CursorTransform.X = absX - _hotspotX;
                CursorTransform.Y = absY - _hotspotY;
            }
            ClampCursorToContent();
            return;
        }

        if (TryGetContent(out var c))
        {
            // rx and ry are fractions of the remote desktop scaled to 0..65535, so 32767 lands
            // near the middle of the content rect, e.g. Left 10, Width 800 gives about 410.
            double localX = c.Left + (rx / 65535.0 * c.Width);
            double localY = c.Top + (ry / 65535.0 * c.Height);
            CursorTransform.X = localX - _hotspotX;
            CursorTransform.Y = localY - _hotspotY;
            ClampCursorToContent();
        }
    }

    void ClampCursorToContent()
    {
        if (CursorTransform is null || CursorImage is null || !TryGetContent(out var c))
            return;

        // The clamp acts on the hotspot, not the image corner, so the tip stays inside the picture
        // while the bitmap may hang over the edge.
        double clampedX = System.Math.Clamp(CursorTransform.X + _hotspotX, c.Left, c.Right);
        double clampedY = System.Math.Clamp(CursorTransform.Y + _hotspotY, c.Top, c.Bottom);

        CursorTransform.X = clampedX - _hotspotX;
        CursorTransform.Y = clampedY - _hotspotY;
    }

    public void UpdateLocalPosition(Point positionOnSurface)
    {
        if (CursorTransform is null || CursorImage is null || ScreenDisplay is null)
            return;

        CursorImage.Visibility = Visibility.Visible;
        CursorTransform.X = positionOnSurface.X - _hotspotX;
        CursorTransform.Y = positionOnSurface.Y - _hotspotY;
        ClampCursorToContent();
    }
}
