/*
 * Keeps one running instance per session. The first launch takes a named mutex, starts the App and
 * listens on a named pipe; later launches send their arguments through the pipe and exit.
 * Arguments travel as one line joined by NUL characters, and the listener splits them and calls
 * HandleArgs on the UI dispatcher.
 */
using System.IO.Pipes;
using AlviDex;

namespace FendaRex;

/// <summary>Single-instance entry: a second launch forwards its arguments to the running one.</summary>
internal static class Program
{
    private const string MutexName = @"Local\ai.fendarex.win";
    private const string PipeName = "ai.fendarex.win.link";

    [STAThread]
    private static int Main(string[] args)
    {
        // Command-line work that must not disturb the running instance.
        if (args.Contains("--probe-notepad")) return NotepadProbe.Run();
        // The Local prefix limits the mutex to the current session, and the using declaration
        // holds it until Main returns.
        using var mutex = new Mutex(initiallyOwned: true, MutexName, out var first);
        if (!first)
        {
            Forward(args);
            return 0;
        }
        if (args.Contains("--quit")) return 0;
        var app = new App(args);
        _ = Task.Run(() => Listen(app));
        return app.Run();
    }

    private static void Forward(string[] args)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // The client waits up to two seconds; if connecting or writing fails, the arguments
            // are dropped.
            pipe.Connect(timeout: 2000);
            using var writer = new StreamWriter(pipe);
            // A launch with no arguments asks for the main window. For example, a second launch
            // with only --quiet still sends "--quiet", which HandleArgs ignores.
            writer.WriteLine(args.Length == 0 ? "solrodor://main" : string.Join('\0', args));
        }
        catch (Exception ex) when (
            ex is IOException or TimeoutException or UnauthorizedAccessException) { }
    }

    private static async Task Listen(App app)
    {
        while (true)
        {
            try
            {
                // Only one server instance exists at a time; after a client disconnects, the loop
                // creates a fresh pipe.
                using var pipe = new NamedPipeServerStream(
                    PipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync();
                using var reader = new StreamReader(pipe);
                while (await reader.ReadLineAsync() is { } line)
                {
                    var current = line;
                    app.Dispatcher.Invoke(
                        () => app.HandleArgs(current.Split('\0', StringSplitOptions.RemoveEmptyEntries)));
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) when (
                ex is IOException or ObjectDisposedException or UnauthorizedAccessException) { }
        }
    }
}
