/*
 * Builds the app's logo as a frozen WPF vector drawing on a 512-unit square and reuses it for an
 * ImageSource and a tray icon. Drawing combines the static path geometries with gradient and solid
 * brushes, or with one mono brush that replaces every colour. Image wraps that drawing, and
 * TrayIcon scales it down, rasterizes it and converts the pixels into a Windows icon.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlviDex;

namespace FendaRex;

internal static class BrandMark
{
    /// <summary>
    /// Parses path markup and freezes the result, so the shared static geometries cannot be changed
    /// and can be drawn from any thread.
    /// </summary>
    private static Geometry Path(string data)
    {
        var g = Geometry.Parse(data);
        g.Freeze();
        return g;
    }

    // the one drawing the renderings share, drawn in the 512px design
    public static DrawingGroup Drawing(Brush? mono = null)
    {
        // With a mono brush every stroke and dot uses it and the soft halos are skipped; otherwise
        // each route gets a gradient from its start point (200,256) to the centre of its end dot,
        // so the line reaches the dot's colour where it meets the dot.
        var routeTop = mono ?? Gradient(BrandColor.LogoBlue, BrandColor.LogoViolet, new Point(180, 80), new Point(332, 432));
        var aiGlow = mono ?? Gradient(BrandColor.LogoRoute, BrandColor.LogoTeal, new Point(200, 256), new Point(401.9, 157.6));
        var centerGlow = mono ?? Gradient(BrandColor.LogoRoute, BrandColor.LogoBlue, new Point(200, 256), new Point(432, 256));
        var appGlow = mono ?? Gradient(BrandColor.LogoRoute, BrandColor.LogoViolet, new Point(200, 256), new Point(401.9, 354.4));

        var group = new DrawingGroup();
        // hit target, otherwise the image has no render size and draws nothing
        group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 512, 512))));
        group.Children.Add(Stroke(Ring, routeTop, 44));
        group.Children.Add(Stroke(Trunk, routeTop, 40));
        group.Children.Add(Stroke(RouteTop, aiGlow, 18));
        group.Children.Add(Stroke(RouteMid, centerGlow, 18));
        group.Children.Add(Stroke(RouteBot, appGlow, 18));
        (double x, double y, uint hex)[] ends = [(401.9, 157.6, BrandColor.LogoTeal), (432, 256, BrandColor.LogoBlue), (401.9, 354.4, BrandColor.LogoViolet)];
        // Each end centre lies 176 units from (256,256), the ring's radius: for (401.9,157.6), dx
        // 145.9 and dy 98.4 give about 176, so the dots sit on the ring's circle inside its gap.
        foreach (var (x, y, hex) in ends)
        {
            var end = mono ?? Solid(hex);
            if (mono == null)
            {
                // Halo of radius 39 at 18% opacity behind the 30-radius dot, drawn only in the
                // colour rendering.
                group.Children.Add(new GeometryDrawing(Solid(hex, 0.18), null, new EllipseGeometry(new Point(x, y), 39, 39)));
            }
            group.Children.Add(new GeometryDrawing(end, null, new EllipseGeometry(new Point(x, y), 30, 30)));
        }
        group.Freeze();
        return group;
    }

    public static DrawingImage Image(Brush? mono = null)
    {
        var image = new DrawingImage(Drawing(mono));
        image.Freeze();
        return image;
    }

    // the mark rendered in one colour at icon size
    public static System.Drawing.Icon TrayIcon(bool dark, int size = 32)
    {
        var mono = dark ? Brushes.White : new SolidColorBrush(Theme.Rgb(BrandColor.Ink.Light));
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Maps 512 design units to the icon size, e.g. 32/512 = 0.0625, so the 30-unit end
            // dots become about 1.9 pixels across in radius.
            dc.PushTransform(new ScaleTransform(size / 512.0, size / 512.0));
            dc.DrawDrawing(Drawing(mono));
            dc.Pop();
        }
        // At 96 DPI one bitmap pixel equals one device-independent unit, and Pbgra32 keeps the
        // transparent background.
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // The PNG round trip moves the WPF pixels into a GDI+ Bitmap, which is the type that
        // offers GetHicon.
        using var png = new MemoryStream();
        encoder.Save(png);
        png.Position = 0;
        using var raw = new System.Drawing.Bitmap(png);
        // FromHandle does not own the handle: keep an owned copy and free the original.
        var handle = raw.GetHicon();
        using var borrowed = System.Drawing.Icon.FromHandle(handle);
        var icon = (System.Drawing.Icon)borrowed.Clone();
        Native.DestroyIcon(handle);
        return icon;
    }

    private static GeometryDrawing Stroke(Geometry g, Brush b, double width) =>
        new(null, new Pen(b, width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, g);

    private static SolidColorBrush Solid(uint hex, double opacity = 1)
    {
        var brush = new SolidColorBrush(Theme.Rgb(hex)) { Opacity = opacity };
        brush.Freeze();
        return brush;
    }

    // 512px absolute coordinates, not the 0 to 1 bounding box default
    private static LinearGradientBrush Gradient(uint from, uint to, Point a, Point b)
    {
        var brush = new LinearGradientBrush(Theme.Rgb(from), Theme.Rgb(to), a, b) { MappingMode = BrushMappingMode.Absolute };
        brush.Freeze();
        return brush;
    }

    // 512px design
    private static readonly Geometry Ring = Path("M349.3 405.3 A176 176 0 1 1 349.3 106.7");
    private static readonly Geometry Trunk = Path("M132 256 H200");
    private static readonly Geometry RouteTop = Path("M200 256 C 276 256, 336 190, 401.9 157.6");
    private static readonly Geometry RouteMid = Path("M200 256 H432.0");
    private static readonly Geometry RouteBot = Path("M200 256 C 276 256, 336 322, 401.9 354.4");
}
