/*
 * Holds one global hotkey through a hidden window that receives its WM_HOTKEY messages, and calls
 * the given action on each press. Register releases the current key, then tries the candidates in
 * order and records the winner in Active and FellBack. Hook answers only the message carrying this
 * class's id. Dispose releases the key and then destroys the window.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using AlviDex;

namespace FendaRex
{
    // ---------------------------------------------------- The global shortcut
    // RegisterHotKey on a message-only window: the preset when it is free, else
    // the fallback preset, else none. Registering again releases the old key.
    internal sealed class HotkeyCenter : IDisposable
    {
        /// <summary>
        /// WmHotkey is WM_HOTKEY. Every registration uses the same id, so at most one key is held
        /// at a time.
        /// </summary>
        private const int WmHotkey = 0x0312, HotkeyId = 0x5352;
        /// <summary>
        /// MOD_NOREPEAT stops a held key from firing again and again.
        /// </summary>
        private const uint ModNoRepeat = 0x4000;

        [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);
        [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool UnregisterHotKey(nint hwnd, int id);

        private readonly Action _onPressed;
        private readonly HwndSource _source;

        /// <summary>The key in force, or null when none could be had.</summary>
        public Hotkey? Active { get; private set; }

        /// <summary>The chosen preset was taken and the fallback answers instead.</summary>
        public bool FellBack { get; private set; }

        public HotkeyCenter(Action onPressed)
        {
            _onPressed = onPressed;
            // A parent handle of -3 (HWND_MESSAGE) makes the window message-only: it is never
            // shown and receives no broadcasts.
            _source = new HwndSource(new HwndSourceParameters("FendaRex hotkeys") { ParentWindow = new nint(-3), WindowStyle = 0 });
            _source.AddHook(Hook);
        }

        public Hotkey? Register(string preset)
        {
            Release();
            var wanted = Hotkey.Named(preset);
            // When the wanted preset is already the fallback, it is tried only once.
            Hotkey[] candidates = wanted.Preset == Hotkey.FallbackPreset ? [wanted] : [wanted, Hotkey.Named(Hotkey.FallbackPreset)];
            foreach (var candidate in candidates)
            {
                if (!RegisterHotKey(_source.Handle, HotkeyId, candidate.Modifiers | ModNoRepeat, candidate.VirtualKey)) continue;
                Active = candidate;
                // FellBack is true when the key that registered differs from the one asked for.
                FellBack = candidate != wanted;
                return candidate;
            }
            return null;
        }

        private nint Hook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
        {
            if (message == WmHotkey && wParam == HotkeyId)
            {
                handled = true;
                _onPressed();
            }
            // Any other message passes on with handled left false.
            return 0;
        }

        private void Release()
        {
            // Unregister runs only when a key was actually registered.
            if (Active is not null) UnregisterHotKey(_source.Handle, HotkeyId);
            Active = null;
            FellBack = false;
        }

        public void Dispose()
        {
            Release();
            _source.Dispose();
        }
    }
}
