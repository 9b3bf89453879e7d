using System.Windows;
using System.Windows.Media;

namespace FendaRex
{
    // ---------------------------------------------------- Monitors
    // Windows speaks physical pixels, WPF device-independent ones; these turn
    // the first into the second for the monitor a visual is on.
    internal static class Screens
    {
        /// <summary>The cursor, in physical pixels.</summary>
        public static Point Mouse() =>
            Native.GetCursorPos(out var p) ? new Point(p.X, p.Y) : new Point(0, 0);

        /// <summary>The work area of the monitor holding <paramref name="physical"/>, in the visual's DIPs.</summary>
        public static Rect WorkArea(Visual visual, Point physical) =>
            ToDips(visual, System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)physical.X, (int)physical.Y)).WorkingArea);

        public static Rect ToDips(Visual visual, Rect physical)
        {
            if (physical.IsEmpty) return physical;
            var dpi = VisualTreeHelper.GetDpi(visual);
            return new Rect(physical.X / dpi.DpiScaleX, physical.Y / dpi.DpiScaleY,
                physical.Width / dpi.DpiScaleX, physical.Height / dpi.DpiScaleY);
        }

        public static Rect ToDips(Visual visual, System.Drawing.Rectangle physical) =>
            ToDips(visual, new Rect(physical.X, physical.Y, physical.Width, physical.Height));
    }
}
