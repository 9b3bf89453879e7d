/*
 * Static user32 wrappers with no state of their own. Each helper calls straight into the system
 * for the window or input handle it is given. The extended-style pair picks its entry points by
 * pointer size, so the same code runs in 32-bit and 64-bit processes.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace FendaRex
{
    // ---------------------------------------------------- user32
    // The few window calls WPF does not wrap: the foreground window and its
    // process, focus hand-back, a synthetic Ctrl+key, and the extended styles
    // that keep our floating surfaces out of Alt+Tab and off the focus chain.
    internal static class Native
    {
        /// <summary>
        /// These are GWL_EXSTYLE and the WS_EX_TOOLWINDOW, WS_EX_APPWINDOW and WS_EX_NOACTIVATE
        /// style bits.
        /// </summary>
        private const int GwlExStyle = -20;
        private const long WsExToolWindow = 0x80, WsExAppWindow = 0x40000, WsExNoActivate = 0x08000000;
        /// <summary>
        /// These are KEYEVENTF_KEYUP and the virtual-key code for Ctrl.
        /// </summary>
        private const uint KeyUp = 0x0002;
        private const byte VkControl = 0x11;

        [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
        [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] public static extern bool IsWindow(nint hwnd);
        [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool IsIconic(nint hwnd);
        [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool ShowWindow(nint hwnd, int cmd);
        [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool SetForegroundWindow(nint hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextLength(nint hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint hwnd, StringBuilder text, int max);
        [DllImport("user32.dll")] private static extern void keybd_event(byte vk, byte scan, uint flags, nuint extra);
        /// <summary>
        /// The Ptr entry points exist only in 64-bit user32, so the 32-bit pair below is bound as
        /// well. ExStyle and SetExStyle choose between them at run time.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint hwnd, int index);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong32(nint hwnd, int index);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] private static extern int SetWindowLong32(nint hwnd, int index, int value);
        [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] internal static extern bool GetCursorPos(out CursorPoint point);
        [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] internal static extern bool DestroyIcon(nint icon);

        /// <summary>
        /// Matches the Win32 POINT layout: two 32-bit integers in order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct CursorPoint { public int X, Y; }

        public static string WindowTitle(nint hwnd)
        {
            var length = GetWindowTextLength(hwnd);
            // A window with no title, or a failed call, gives 0, which returns "" with no buffer.
            if (length <= 0) return "";
            // One extra slot holds the terminating null. For example, the title "Mail" (4) gets a
            // buffer of 5, and 5 is passed as the maximum.
            var text = new StringBuilder(length + 1);
            GetWindowText(hwnd, text, text.Capacity);
            return text.ToString();
        }

        public static void BringToFront(nint hwnd)
        {
            if (IsIconic(hwnd)) ShowWindow(hwnd, 9);   // SW_RESTORE
            SetForegroundWindow(hwnd);
        }

        /// <summary>Presses Ctrl+<paramref name="vk"/> in whatever window has the focus.</summary>
        public static void CtrlKey(byte vk)
        {
            // Ctrl goes down first and comes up last, so the target window sees the key while Ctrl
            // is held. For example, CtrlKey(0x41) sends Ctrl+A.
            keybd_event(VkControl, 0, 0, 0);
            keybd_event(vk, 0, 0, 0);
            keybd_event(vk, 0, KeyUp, 0);
            keybd_event(VkControl, 0, KeyUp, 0);
        }

        /// <summary>Out of the taskbar and Alt+Tab.</summary>
        public static void MakeToolWindow(nint hwnd) =>
            SetExStyle(hwnd, (ExStyle(hwnd) | WsExToolWindow) & ~WsExAppWindow);

        /// <summary>A window that shows without ever taking the focus from the app being typed in.</summary>
        public static void MakeNonActivating(nint hwnd) =>
            SetExStyle(hwnd, (ExStyle(hwnd) | WsExNoActivate | WsExToolWindow) & ~WsExAppWindow);

        /// <summary>
        /// On 32 bits, the int style is widened to long, so both branches give the caller the same
        /// type.
        /// </summary>
        private static long ExStyle(nint hwnd) =>
            IntPtr.Size == 8 ? GetWindowLongPtr(hwnd, GwlExStyle) : GetWindowLong32(hwnd, GwlExStyle);

        private static void SetExStyle(nint hwnd, long style)
        {
            // On 32 bits, the cast keeps the low 32 bits. Every style bit set here lies within
            // them, the highest being 0x08000000.
            if (IntPtr.Size == 8) SetWindowLongPtr(hwnd, GwlExStyle, (nint)style);
            else SetWindowLong32(hwnd, GwlExStyle, (int)style);
        }
    }
}
