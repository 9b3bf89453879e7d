using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace FendaRex
{
    // ---------------------------------------------------- Backdrops
    // Acrylic and Mica through DwmSetWindowAttribute, on Windows 11 22H2 and
    // later; nothing at all in a remote session or with animations turned off.
    internal static class Glass
    {
        private const int DwmwaSystemBackdropType = 38;
        private const int BackdropMica = 2, BackdropAcrylic = 3;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

        /// <summary>Effects off: a remote session, or the user asked for less animation.</summary>
        public static bool Flat => SystemParameters.IsRemoteSession || !SystemParameters.ClientAreaAnimation;

        public static bool BackdropAvailable =>
            OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22621);

        public static void Acrylic(Window window) => Backdrop(window, BackdropAcrylic);

        public static void Mica(Window window) => Backdrop(window, BackdropMica);

        private static void Backdrop(Window window, int kind)
        {
            if (Flat || !BackdropAvailable) return;
            var hwnd = new WindowInteropHelper(window).EnsureHandle();
            DwmSetWindowAttribute(hwnd, DwmwaSystemBackdropType, ref kind, sizeof(int));
        }
    }
}
