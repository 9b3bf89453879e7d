using System.ComponentModel;
using System.Diagnostics;
using System.Web;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using AlviDex;
using Application = System.Windows.Application;

namespace FendaRex;

/// <summary>
/// Owns the shared state and wires the surfaces.
/// </summary>
internal sealed class App : Application
{
    public static App Current => Application.Current as App;
    public AppModel Model { get; }
    public UpdateCenter Updates { get; }
    /// <summary>
    /// These start as null and are only assigned in OnStartup, so nothing may read them before
    /// startup has run.
    /// </summary>
    public BarWindow Bar { get; private set; } = null!;
    public Assistant Assistant { get; private set; } = null!;
    public IslandWindow Island { get; private set; } = null!;
    private HotkeyCenter _hotkeys = null!;
    private MainWindow? _main;
    private WelcomeWindow? _welcome;
    private SettingsWindow? _settings;
    private NotifyIcon? _tray;

    private readonly string[] _args;

    /// <summary>
    /// Read once; if the variable is unset or empty this stays null and Diag does nothing.
    /// </summary>
    private static readonly string? DiagFile =
        Environment.GetEnvironmentVariable("SOLRODOR_WIN_DIAG_FILE") is { Length: > 0 } path
            ? path : null;

    public App(string[] args)
    {
        _args = args;
        // Closing the last window does not end the process, which keeps the tray and hotkey
        // working; the process only ends through Shutdown, here called by Quit.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Model = new AppModel();
        Updates = new UpdateCenter(Model);
        // Records unexpected failures and keeps the app alive: one bad event
        // handler must not take the whole surface down.
        DispatcherUnhandledException += (_, e) =>
        {
            Diag("unhandled: " + e.Exception.GetType().Name + ": " + e.Exception.Message);
            Trace.TraceError(e.Exception.ToString());
            // Marking the exception handled stops WPF from ending the application once this
            // handler returns.
            e.Handled = true;
        };
    }

    /// <summary>Reports start-up progress to the file named by SOLRODOR_WIN_DIAG_FILE, if set.</summary>
    public void Diag(string line)
    {
        if (DiagFile is null) return;
        try
        {
            // Each line starts with a round-trip UTC timestamp; an IOException while appending is
            // swallowed so diagnostics cannot stop startup.
            File.AppendAllText(DiagFile, $"{DateTimeOffset.UtcNow:O} {line}\n");
        }
        catch (IOException) { }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Theme.Apply(this, Model.Settings.Theme);
        Diag($"launched {Brand.Version} pid {Environment.ProcessId}");

        Bar = new BarWindow(Model);
        // Assistant needs the bar and IslandWindow needs both, so these three must be constructed
        // in this order.
        Assistant = new Assistant(Model) { Bar = Bar };
        Island = new IslandWindow(Model, Bar, Assistant);

        // Any command string other than the three handled below is ignored by this handler.
        _hotkeys = new HotkeyCenter(() => Bar.Toggle());
        RegisterHotkey();
        Model.SettingsChanged += () =>
        {
            RegisterHotkey();
            Theme.Apply(this, Model.Settings.Theme);
            RefreshTray();
        };
        Model.PropertyChanged += (_, ev) =>
        {
            if (ev.PropertyName == nameof(AppModel.Auth)) RefreshTray();
        };
        Model.Command += c =>
        {
            if (c is "settings" or "main" or "welcome")
            {
                if (c == "settings") ShowSettings(null);
                else if (c == "main") ShowMain();
                else ShowWelcome();
            }
        };
        Protocol.Register();
        MakeTray();
        var env = Environment.GetEnvironmentVariables();
        // Quiet start comes from --quiet or the variable set to exactly "1", and it only
        // suppresses the main window in the last branch below.
        var quietStart = _args.Contains("--quiet") || env["SOLRODOR_WIN_QUIET_START"] as string == "1";
        var startupLink = _args.FirstOrDefault(a =>
            a.StartsWith("solrodor://", StringComparison.OrdinalIgnoreCase));
        // Only one branch runs, in this priority: the bar variable, then a startup link, then
        // onboarding, then the main window. For example, a first launch with no link that has not
        // been onboarded shows Welcome even with --quiet.
        if (env["SOLRODOR_WIN_SHOW_BAR"] as string == "1")
        {
            Bar.ShowBar();
            if (env["SOLRODOR_WIN_AUTO_ASK"] is string ask && ask.Length > 0) AutoAsk(ask);
        }
        else if (startupLink is not null) HandleArgs([startupLink]);
        else if (!Model.Settings.Onboarded) ShowWelcome();
        else if (!quietStart) ShowMain();
        Model.Activity.Track("app_started");
        if (_args.Contains("--updated"))
            IslandCenter.Shared.Post(new IslandEvent.Notice($"Updated to {Brand.Version}", "\uE73E"));
        Updates.Start();
        if (env["SOLRODOR_WIN_ISLAND_DEMO"] as string == "1")
            IslandCenter.Shared.Post(new IslandEvent.Notice("FendaRex is ready", "\uE9F5"));
        // Let a verification run end without killing the process externally.
        if (env["SOLRODOR_WIN_EXIT_AFTER_MS"] is string wait && int.TryParse(wait, out var delay))
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(delay) };
            timer.Tick += (_, _) => { timer.Stop(); Diag("exiting on SOLRODOR_WIN_EXIT_AFTER_MS"); Quit(); };
            timer.Start();
        }
    }

    /// <summary>
    /// Lets a verification run drive the ask-path end to end: sends the text, then logs
    /// how the answer resolved once streaming has finished.
    /// </summary>
    void AutoAsk(string text)
    {
        var session = Bar.Session;
        // Ignores changes while an answer is still streaming. It unsubscribes after the first
        // settled answer that carries a routing decision, or after the first error. An answer with
        // no decision and no error leaves it subscribed.
        void Check()
        {
            if (session.Streaming) return;
            if (session.LastAnswer is { } answer && answer.Decision is { } route)
            {
                Diag($"answered by {route.Target} request {route.RequestId} chars {answer.Content.Length}");
                session.Changed -= Check;
            }
            else if (session.Error is { } failure)
            {
                Diag($"answer failed: {failure.Code} {failure.Message}");
                session.Changed -= Check;
            }
        }
        // The handler subscribes before the draft is set and Send is called, so it sees every
        // change the send raises.
        session.Changed += Check;
        session.Draft = text;
        Bar.Send();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Flush takes up to 200 queued records and hands them to a background task before the tray
        // and hotkeys are released.
        Model.Activity.Flush();
        _tray?.Dispose();
        _hotkeys.Dispose();
        base.OnExit(e);
    }

    public void Quit()
    {
        _tray?.Dispose();
        // Clearing the field makes RefreshTray return early and keeps the later Dispose in OnExit
        // from acting on this icon again.
        _tray = null;
        Shutdown();
    }

    private void RegisterHotkey()
    {
        // The result and FellBack are only logged here; a null result leaves the app running
        // without a hotkey.
        var placed = _hotkeys.Register(Model.Settings.Shortcut);
        if (placed is null) Diag("hotkey: none could be registered");
        else if (_hotkeys.FellBack) Diag("hotkey: fell back to " + placed.Label);
    }

    /// <summary>Entry point for launch arguments and forwarded instance launches.</summary>
    public void HandleArgs(string[] args)
    {
        // --quit anywhere in the arguments ends the app, and no other argument is handled.
        if (args.Contains("--quit")) { Diag("quit requested"); Quit(); return; }
        foreach (var raw in args)
        {
            // Anything that is not an absolute solrodor URI, such as --quiet or a file path, is
            // skipped without a message.
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var url)
                || !url.Scheme.Equals("solrodor", StringComparison.OrdinalIgnoreCase)) continue;
            switch (url.Host.ToLowerInvariant())
            {
                case "ask":
                    var q = HttpUtility.ParseQueryString(url.Query);
                    var text = q["text"];
                    Bar.ShowBar(text);
                    if (q["send"] == "1" && !string.IsNullOrWhiteSpace(text)) Bar.Send();
                    break;
                case "settings": ShowSettings(null); break;
                case "welcome": ShowWelcome(); break;
                default: ShowMain(); break;
            }
        }
    }

    public void OpenBar() => Bar.ShowBar();

    public void ShowMain()
    {
        // The window is created once and reused; a minimized window is restored before it is
        // activated.
        _main ??= new MainWindow(Model);
        _main.Show();
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Activate();
    }

    public void ShowWelcome()
    {
        // When Welcome finishes, the callback hides it and opens the main window.
        _welcome ??= new WelcomeWindow(Model, () => { _welcome?.Hide(); ShowMain(); });
        _welcome.Show();
        _welcome.Activate();
    }

    public void ShowSettings(string? tab)
    {
        _settings ??= new SettingsWindow(Model, Assistant, _hotkeys);
        // The tab is chosen before Show; every caller here passes null.
        _settings.Select(tab);
        _settings.Show();
        _settings.Activate();
    }

    // MARK: tray

    private void MakeTray()
    {
        try
        {
            _tray = new NotifyIcon { Visible = true };
            RefreshTray();
            _tray.DoubleClick += (_, _) => Dispatcher.Invoke(ShowMain);
            // The context menu must reflect state at open time, not at build time.
            var menu = new ContextMenuStrip();
            // An empty ContextMenuStrip cancels its own opening, and this menu is built empty.
            // Clearing Cancel after filling the menu lets it open.
            menu.Opening += (_, e) => { FillTray(menu); e.Cancel = false; };
            _tray.ContextMenuStrip = menu;
            // Winforms' NotifyIcon does not follow a taskbar palette switch on its
            // own. Re-derive the mark when the personalisation setting changes so
            // the glyph never goes blind against a newly-light bar.
            SystemEvents.UserPreferenceChanged += (_, _) =>
                Dispatcher.InvokeAsync(RefreshTray);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Diag("tray: " + ex.Message);
        }
    }

    private void RefreshTray()
    {
        if (_tray is null) return;
        _tray.Icon = BrandMark.TrayIcon(dark: TaskbarIsDark());
        var state = "FendaRex · " + Model.RouterLabel;
        // NotifyIcon rejects tooltip text over 127 characters, so a 140-character label keeps only
        // its first 127.
        _tray.Text = state.Length > 127 ? state[..127] : state;
    }

    /// <summary>
    /// Whether the taskbar is dark, read from the shell's own personalisation key.
    /// Defaults to dark - the common configuration, and the side that keeps the
    /// white-on-dark mark legible - when the value cannot be read at all.
    /// </summary>
    private static bool TaskbarIsDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key, a missing value or a value that is not an int counts as dark; only a
            // nonzero int means a light taskbar.
            return key?.GetValue("SystemUsesLightTheme") is not int light || light == 0;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException)
        {
            return true;
        }
    }

    private void FillTray(ContextMenuStrip menu)
    {
        menu.Items.Clear();
        // The tray menu raises WinForms events, and each handler passes its work through
        // Dispatcher.Invoke so windows and the model are touched on the WPF dispatcher.
        menu.Items.Add("Open command bar", null, (_, _) => Dispatcher.Invoke(() => Bar.Toggle()));
        menu.Items.Add("Open FendaRex", null, (_, _) => Dispatcher.Invoke(ShowMain));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("New conversation", null, (_, _) => Dispatcher.Invoke(() =>
        { ShowMain(); _main?.Command("new-chat"); }));
        var assist = new ToolStripMenuItem("Writing assistant")
        {
            Checked = Model.Settings.Assist.Enabled,
            CheckOnClick = true,
        };
        // CheckOnClick has already flipped Checked when Click fires, so the new state is what gets
        // saved.
        assist.Click += (_, _) => Dispatcher.Invoke(() =>
            Model.Update(s => s.Assist.Enabled = assist.Checked));
        menu.Items.Add(assist);
        menu.Items.Add("Settings…", null, (_, _) => Dispatcher.Invoke(() => ShowSettings(null)));
        menu.Items.Add(new ToolStripSeparator());
        // This disabled item only shows the router status at the moment the menu opens.
        var state = new ToolStripMenuItem(Model.RouterLabel) { Enabled = false };
        menu.Items.Add(state);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit FendaRex", null, (_, _) => Dispatcher.Invoke(Quit));
    }
}
