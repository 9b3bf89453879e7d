/*
 * Walks an update through a chain of phases: Check fetches the feed and asks Updates.Decide for a
 * newer build, Download streams it to disk and verifies it, and Install runs it or reveals it.
 * Act, the single button handler, picks the next step from the current Phase, so the methods run
 * in that order. Each method also checks Phase itself and returns early when called out of turn.
 * _file, _problem and _cts carry state between these methods, and Line and Action are recomputed
 * from Phase whenever it changes.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Threading;
using Microsoft.Win32;
using AlviDex;

namespace FendaRex;

/// <summary>
/// Checks the update feed and downloads a published build. An installation then runs the downloaded
/// installer and restarts; a portable copy only shows the downloaded file.
///
/// Install routing (Kind): an installation recorded for the whole machine runs the installer elevated;
/// an installation recorded for this user runs it as is; anything else is portable and replaces nothing.
/// </summary>
internal sealed class UpdateCenter : Observable
{
    private readonly AppModel _model;
    private readonly string _feed;
    /// <summary>
    /// Repeats the automatic check once a day; it is only started by Start, and only when updates
    /// are enabled.
    /// </summary>
    private readonly DispatcherTimer _daily = new() { Interval = TimeSpan.FromHours(24) };
    /// <summary>
    /// Holds the source for the running download only; Act cancels it, and Download clears it once
    /// that download ends.
    /// </summary>
    private CancellationTokenSource? _cts;
    private UpdatePhase _phase;
    private AvailableUpdate? _update;
    // The verified installer while Phase is Ready.
    private string? _file;
    /// <summary>
    /// Shown by Line when Phase is Failed, and for installations when Phase is Ready; the Phase
    /// setter wipes it on any other phase.
    /// </summary>
    private string? _problem;
    private double _progress;
    private DateTimeOffset? _checkedAt;

    public UpdatePhase Phase
    {
        get => _phase;
        // Because _problem is cleared here, callers must assign _problem after moving to a
        // non-Failed phase, and before moving to Failed. Line and Action are computed from Phase,
        // so their change notices are raised by hand.
        private set { if (value != UpdatePhase.Failed) _problem = null; Set(ref _phase, value); Raise(nameof(Line)); Raise(nameof(Action)); }
    }

    public AvailableUpdate? Update
    {
        get => _update;
        private set => Set(ref _update, value);
    }

    public double Progress
    {
        get => _progress;
        // The Downloading text embeds the percentage, so Line is refreshed on every progress step.
        private set { Set(ref _progress, value); Raise(nameof(Line)); }
    }

    public DateTimeOffset? CheckedAt => _checkedAt;

    public InstallKind Kind { get; }

    public static string Arch => Updates.Arch(RuntimeInformation.ProcessArchitecture);

    /// Off when the feed is "off", and for a development build on the default site.
    public bool Enabled => _feed != "off" && (Brand.Version != "dev" || _feed != Updates.DefaultFeed);

    public UpdateCenter(AppModel model, string? feed = null)
    {
        _model = model;
        var set = Environment.GetEnvironmentVariable("SOLRODOR_WIN_UPDATE_URL");
        // The feed comes from the constructor argument first, then the trimmed environment
        // variable, then the default; a blank or whitespace-only variable falls back to the
        // default.
        _feed = feed ?? (string.IsNullOrWhiteSpace(set) ? Updates.DefaultFeed : set.Trim());
        // The install kind is read once here and never refreshed, so Line, Action, Check and
        // Download all see the same routing.
        Kind = DetectKind();
        // Honors the AutoUpdate setting at each tick; Check itself still declines when disabled or
        // busy.
        _daily.Tick += (_, _) => { if (_model.Settings.AutoUpdate) _ = Check(); };
    }

    /// Called once the window is up. A short delay keeps the first probe off the launch path.
    public void Start()
    {
        if (!Enabled) return;
        // An unparsable or negative value gives the 30-second default; "0" becomes 1 ms through
        // the Math.Max below.
        var ms = int.TryParse(Environment.GetEnvironmentVariable("SOLRODOR_WIN_UPDATE_DELAY_MS"), out var d) && d >= 0 ? d : 30_000;
        var first = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Max(1, ms)) };
        first.Tick += (_, _) =>
        {
            // Stopping on the first tick makes this a one-shot delay, separate from the daily
            // timer.
            first.Stop();
            if (_model.Settings.AutoUpdate) _ = Check();
        };
        first.Start();
        _daily.Start();
    }

    // MARK: the line the window shows

    public string Line => Phase switch
    {
        UpdatePhase.Idle => Enabled ? "Not checked yet." : _feed == "off" ? "Update checks are off for this run." : "A development build never updates.",
        UpdatePhase.Checking => "Looking for a newer build…",
        UpdatePhase.UpToDate => "You have the latest build (" + Brand.Version + ")." + (_checkedAt is { } t ? $" Checked {t.ToLocalTime():t}." : ""),
        UpdatePhase.Available => $"Version {Update!.Version} is available ({Update.SizeLabel}).",
        UpdatePhase.Downloading => $"Downloading version {Update!.Version}… {Math.Round(Progress * 100)}%",
        UpdatePhase.Ready => Kind switch
        {
            InstallKind.Portable => $"Version {Update!.Version} is downloaded beside this exe. Quit, replace the old file with the new one and start it.",
            _ => _problem ?? $"Version {Update!.Version} is ready. Installing closes the app for a few seconds and starts it again; your settings and key stay.",
        },
        UpdatePhase.Installing => "Installing… the app will close and come back.",
        UpdatePhase.Failed => _problem ?? "The update did not complete.",
        _ => "",
    };

    /// <summary>
    /// Checking and Installing return an empty label, which Act matches by ignoring clicks in those
    /// phases.
    /// </summary>
    public string Action => Phase switch
    {
        UpdatePhase.Available => "Download " + Update!.SizeLabel,
        UpdatePhase.Downloading => "Cancel",
        UpdatePhase.Ready => Kind switch
        {
            InstallKind.Portable => "Show the file",
            InstallKind.Machine => "Install for every account",
            _ => "Install and restart",
        },
        UpdatePhase.Checking or UpdatePhase.Installing => "",
        _ => "Check for updates",
    };

    public void Act()
    {
        switch (Phase)
        {
            case UpdatePhase.Available: _ = Download(); break;
            // Cancelling makes Download catch OperationCanceledException, which puts the phase
            // back to Available.
            case UpdatePhase.Downloading: _cts?.Cancel(); break;
            case UpdatePhase.Ready: Install(); break;
            case UpdatePhase.Checking or UpdatePhase.Installing: break;
            default: _ = Check(); break;
        }
    }

    // MARK: check

    public async Task Check()
    {
        // Refuses to overlap a running check, download or install.
        if (!Enabled || Phase is UpdatePhase.Checking or UpdatePhase.Downloading or UpdatePhase.Installing) return;

        Phase = UpdatePhase.Checking;
        using var http = Updates.NewClient();
        try
        {
            var body = await http.GetStringAsync(Updates.FeedUrl(_feed));
            _checkedAt = DateTimeOffset.UtcNow;
            // The portable flag is passed so Decide can choose a build that suits a portable copy;
            // a null result means nothing newer.
            var newer = Updates.Decide(Brand.Version, body, null, Arch, Kind == InstallKind.Portable)?.Update;
            _model.Settings.LastUpdateCheck = _checkedAt;
            if (newer is null)
            {
                Update = null;
                _file = null;
                Phase = UpdatePhase.UpToDate;
                return;
            }
            // A new version invalidates any earlier downloaded file and posts one island notice. A
            // repeat of the same version keeps _file, so the phase below goes straight to Ready.
            if (Update is null || Update.Version != newer.Version)
            {
                _file = null;
                IslandCenter.Shared.Post(new IslandEvent.Update(newer.Version));
            }
            Update = newer;
            Phase = _file is not null ? UpdatePhase.Ready : UpdatePhase.Available;
        }
        catch (Exception e)
        {
            // A failed check also forgets the update and file, so the next Act falls to the
            // default branch and checks again.
            _checkedAt = DateTimeOffset.UtcNow;
            Update = null;
            _file = null;
            Fail("FendaRex could not look for an update: " + e.Message);
        }
    }

    // MARK: download

    public async Task Download()
    {
        if (Phase != UpdatePhase.Available || Update is not { } u) return;

        // A portable copy gets the file next to the program; an installation downloads into the
        // per-user app data folder, which needs no elevation.
        var dir = Kind == InstallKind.Portable
            ? Path.GetDirectoryName(Environment.ProcessPath) ?? Path.GetTempPath()
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FendaRex", "updates");
        // The file name comes from the feed entry, so repeated downloads of the same build land on
        // the same path and can be reused.
        var destination = Path.Combine(dir, u.File.Name);

        // An earlier download that still matches the checksum is used as is.
        if (Updates.Verify(destination, u.File))
        {
            _file = destination;
            Phase = UpdatePhase.Ready;
            return;
        }

        _cts = new CancellationTokenSource();
        // A local copy lets the finally block tell whether _cts still belongs to this download.
        var cts = _cts;
        Phase = UpdatePhase.Downloading;
        Progress = 0;
        // Bytes are written under a .part name, so the destination name only ever holds a file
        // that passed verification.
        var part = destination + ".part";

        try
        {
            Directory.CreateDirectory(dir);
            // Uses its own client with a 30-minute timeout rather than the feed client, since a
            // build is much larger than the feed.
            using var http = new HttpClient();
            http.Timeout = TimeSpan.FromMinutes(30);
            http.DefaultRequestHeaders.UserAgent.ParseAdd(Brand.ClientApp + "/" + Brand.Version);

            // ResponseHeadersRead returns once headers arrive, so the body is streamed in chunks
            // and progress can be reported.
            using var response = await http.GetAsync(u.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            response.EnsureSuccessStatusCode();
            await using (var stream = await response.Content.ReadAsStreamAsync(cts.Token))
            await using (var file = File.Create(part))
            {
                // 1 << 17 is a 128 KiB buffer.
                var buffer = new byte[1 << 17];
                long received = 0;
                int n;
                while ((n = await stream.ReadAsync(buffer, cts.Token)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, n), cts.Token);
                    received += n;
                    // Stops as soon as the stream exceeds the advertised size. For a size of 1000
                    // bytes, a first chunk of 1024 throws here, and the IOException handler
                    // deletes the part file and fails.
                    if (received > u.File.Size) throw new IOException("The download is larger than the build list says.");
                    // For a 2000-byte build, 500 bytes received gives 0.25, which Line shows as
                    // 25%.
                    Progress = Math.Min(1, (double)received / u.File.Size);
                }
            }

            if (!Updates.Verify(part, u.File))
            {
                File.Delete(part);
                Fail("The downloaded file did not match the published checksum, so it was discarded. Try again later.");
                return;
            }

            // Overwrites any older file at the destination, such as one that failed verification
            // earlier.
            File.Move(part, destination, true);
            _file = destination;
            Phase = UpdatePhase.Ready;
            App.Current?.Diag("update: downloaded " + destination);
        }
        catch (OperationCanceledException)
        {
            TryDelete(part);
            Phase = UpdatePhase.Available;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or UnauthorizedAccessException)
        {
            TryDelete(part);
            Fail("The download did not complete: " + e.Message);
        }
        finally
        {
            // Clears the field only if no newer download has replaced it.
            if (ReferenceEquals(_cts, cts)) _cts = null;
        }
    }

    // MARK: install

    public void Install()
    {
        if (Phase != UpdatePhase.Ready || _file is not { } file || Update is not { } u) return;
        // Verifies again because the file may have changed on disk since it was downloaded.
        if (!Updates.Verify(file, u.File))
        {
            _file = null;
            Fail("The downloaded file changed on disk; download it again.");
            return;
        }

        if (Kind == InstallKind.Portable)
        {
            // A portable copy only opens Explorer with the file selected; Phase stays Ready, so
            // the button keeps offering this.
            try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + file + "\"") { UseShellExecute = true }); }
            catch (System.ComponentModel.Win32Exception) { /* Explorer missing or blocked. */ }
            return;
        }

        // Entering Installing first blocks Act and Check, and activity is flushed because the app
        // is about to be closed.
        Phase = UpdatePhase.Installing;
        _model.Activity.Flush();

        try
        {
            var psi = new ProcessStartInfo(file, Updates.InstallerArguments(Kind)) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(file) ?? "" };
            if (Kind == InstallKind.Machine) psi.Verb = "runas";   // Machine-wide files are admin-owned.
            var installer = Process.Start(psi);
            App.Current?.Diag("update: installer started " + file);

            // Once the installer runs, a hidden helper waits for it and starts this exe again.
            if (installer is not null && Environment.ProcessPath is { } ours)
            {
                Process.Start(new ProcessStartInfo(
                    "powershell.exe",
                    "-NoProfile -NonInteractive -WindowStyle Hidden -Command \"" + Updates.RelaunchScript(installer.Id, ours) + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
            }
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            // Phase is restored before _problem is set, because the setter would otherwise clear
            // the message. Line is raised again since _problem has no notification of its own.
            Phase = UpdatePhase.Ready;
            // 1223: the user declined the elevation prompt; every other failure is reported as-is.
            _problem = e.NativeErrorCode == 1223
                ? "The update needs an administrator's approval to install for every account."
                : "The installer could not start: " + e.Message;
            Raise(nameof(Line));
        }
    }

    private void Fail(string why)
    {
        // Set before Phase, so the Failed text is already in place when Line is raised.
        _problem = why;
        Phase = UpdatePhase.Failed;
        App.Current?.Diag("update: " + why);
    }

    private static void TryDelete(string? path)
    {
        // Best-effort removal: a missing path, a locked file or a denied delete are all ignored.
        try { if (path is not null && File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    // MARK: install kind

    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FendaRex-native";

    /// Compares the running exe's folder with the install location recorded under UninstallKey,
    /// machine-wide first, then for this user; a folder recorded in neither is portable.
    internal static InstallKind DetectKind(string? exePath = null)
    {
        var dir = Path.GetDirectoryName(exePath ?? Environment.ProcessPath ?? "") ?? "";
        // An exe path that cannot be found is treated as portable.
        if (dir.Length == 0) return InstallKind.Portable;
        // The machine entry is tried first, so if both hives record this folder, Machine wins.
        if (Same(ReadLocation(Registry.LocalMachine), dir)) return InstallKind.Machine;
        if (Same(ReadLocation(Registry.CurrentUser), dir)) return InstallKind.User;
        return InstallKind.Portable;
    }

    private static string? ReadLocation(RegistryKey hive)
    {
        try
        {
            using var key = hive.OpenSubKey(UninstallKey);
            return key?.GetValue("InstallLocation") as string;
        }
        catch (Exception e) when (e is SecurityException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Compares full paths with any trailing separator removed and case ignored. For example,
    /// "C:\Apps\FendaRex\" matches "c:\apps\fendarex", while an empty or missing location never
    /// matches.
    /// </summary>
    private static bool Same(string? location, string dir)
        => location is not null && location.Length > 0
            && string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(location)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)),
                StringComparison.OrdinalIgnoreCase);
}
