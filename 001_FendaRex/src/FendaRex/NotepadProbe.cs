using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using AlviDex;

namespace FendaRex;

/// <summary>
/// <c>--probe-notepad</c>: starts Notepad, types a line with a slip in it, reads it back the way the
/// writing assistant does and prints what it sees and whether it would check it. Exit code 0 when
/// the field was read and would be checked.
/// </summary>
internal static class NotepadProbe
{
    private const string Line = "This is a a test of teh writing assistant.";

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    public static int Run()
    {
        AttachConsole(-1);   // print to the console that started us
        var bridge = new Bridge();
        // Only a Notepad started from one second before this point is taken, so one that was
        // already open is never picked up and then killed in the finally block.
        var started = DateTime.Now.AddSeconds(-1);
        Process? notepad = null;
        try
        {
            Process.Start(new ProcessStartInfo("notepad.exe") { UseShellExecute = true });
            // Polls up to 50 times, 200 ms apart (about 10 s), until a matching process has a main
            // window.
            for (var i = 0; i < 50 && notepad is null; i++)
            {
                Thread.Sleep(200);
                // The process is found by name and start time, not taken from Process.Start.
                notepad = Process.GetProcessesByName("notepad")
                    .FirstOrDefault(p => p.MainWindowHandle != 0 && p.StartTime >= started);
            }
            if (notepad is null) { Console.WriteLine("notepad: did not start"); return 1; }
            Native.BringToFront(notepad.MainWindowHandle);
            Thread.Sleep(500);

            // This first read only confirms that a field has focus before any typing is sent.
            var field = FieldBridge.FocusedField(bridge, Assistant.MaxChars);
            if (field is null) { Console.WriteLine("notepad: no focused field"); return 1; }
            // SetText's awaits come back to this STA thread, where the paste may use the clipboard.
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());
            var typing = FieldBridge.SetText(Line, field);
            // The awaits in SetText post back to this thread, so blocking on the task here would
            // never finish. The pushed frame pumps those continuations until the task ends.
            var frame = new DispatcherFrame();
            // Runs on the default scheduler, not on this thread, so the frame can end while it is
            // pumping.
            typing.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
            Dispatcher.PushFrame(frame);
            // The task has finished by now, so this does not block. It rethrows any failure from
            // the typing.
            var outcome = typing.GetAwaiter().GetResult();
            Thread.Sleep(300);
            // Read the field again after the write has settled, so the text shows what the app now
            // holds.
            field = FieldBridge.FocusedField(bridge, Assistant.MaxChars);
            if (field is null) { Console.WriteLine("notepad: the field went away"); return 1; }

            var settings = new Store().Current().Merged.Assist;
            var (ok, why) = Assistant.ShouldCheck(field, settings, (uint)Environment.ProcessId);
            Console.WriteLine($"typed ({outcome.ToString().ToLowerInvariant()}): {Line}");
            Console.WriteLine($"sees: {field.App.Name} ({field.App.Kind.Key()}), role {field.Role}, name \"{field.Name}\", {field.Text.Length} characters: {field.Text.Trim()}");
            Console.WriteLine($"would check: {(ok ? "yes" : "no")} ({why})");
            // Exit code 0 needs both a yes from ShouldCheck and the typed line present in the
            // field.
            return ok && field.Text.Contains(Line) ? 0 : 1;
        }
        finally
        {
            // Notepad may exit between the check and Kill; those two exceptions are ignored.
            try { if (notepad is { HasExited: false }) notepad.Kill(); }
            catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        }
    }
}
