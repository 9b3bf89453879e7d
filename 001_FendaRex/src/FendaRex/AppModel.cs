/*
 * Holds the app's settings, sign-in, licence and fetched platform data as observable properties,
 * and raises change notifications for derived properties whenever their inputs change. The
 * constructor loads merged settings, managed keys and stored secrets, and moves a router the
 * licence blocks back to the hosted defaults before anything reads it. Settings changes go through
 * Update or Save, which check the licence, persist through Store, reload the merged view and
 * reconfigure the activity log. Both sign-in paths, a pasted token and a polled device code, end
 * in UseAuth, which stores the auth, derives the licence on the hosted router and starts
 * RefreshAll. Shell opens only http and https URLs in the user's handler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AlviDex;

namespace FendaRex;

/// <summary>
/// Everything the UI observes, and the only thing that talks to <see cref="PlatformClient"/>.
/// </summary>
internal sealed class AppModel : Observable
{
    public Store Store { get; }
    public SecretStore Secrets { get; }
    public Bridge Bridge { get; } = new();
    public ActivityLog Activity { get; } = new();

    private Settings _settings;
    public Settings Settings { get => _settings; private set => Set(ref _settings, value); }
    private List<string> _managedKeys;
    public IReadOnlyList<string> ManagedKeys => _managedKeys;

    private AuthState? _auth;
    /// <summary>
    /// IsSignedIn and RouterLabel are computed from Auth and have no setters, so this setter raises
    /// their notifications itself.
    /// </summary>
    public AuthState? Auth { get => _auth; private set { Set(ref _auth, value); Raise(nameof(IsSignedIn)); Raise(nameof(RouterLabel)); } }
    public bool IsSignedIn => Auth is not null;

    /// <summary>
    /// True when a licence exists, when platformUrl is fixed by the managed file, or when the
    /// router is already not the hosted one. It is re-raised when License changes and in
    /// ReloadSettings.
    /// </summary>
    public bool CanOfferOnPrem => License is not null || _managedKeys.Contains("platformUrl") || !Settings.IsHostedRouter;

    private License? _license;
    public License? License { get => _license; private set { Set(ref _license, value); Raise(nameof(CanOfferOnPrem)); } }
    public string? Plan => Auth?.Workspace?.Plan.ToLowerInvariant();
    /// <summary>
    /// Returns a message when the licence forbids the current router, and null otherwise; callers
    /// test it for null and use the text as the error message.
    /// </summary>
    public string? OnPremBlocked => License.OnPremBlocked(Settings, License, _managedKeys);

    /// <summary>
    /// Builds a new client on every read from the current Settings and API key. Async work that
    /// must keep one router across awaits captures it once, as StartDeviceFlow and RefreshAll do.
    /// </summary>
    public PlatformClient Client => new(Settings, Auth?.ApiKey);

    // MARK: Device flow

    private DeviceCodeStart? _deviceFlow;
    public DeviceCodeStart? DeviceFlow { get => _deviceFlow; private set => Set(ref _deviceFlow, value); }
    private string? _deviceFlowStatus;
    public string? DeviceFlowStatus { get => _deviceFlowStatus; private set => Set(ref _deviceFlowStatus, value); }
    /// <summary>
    /// Cancellation source of the running device flow; StartDeviceFlow replaces it and cancels the
    /// old one first.
    /// </summary>
    private CancellationTokenSource? _devicePoll;

    // MARK: Data

    private List<ModelCard> _models = new();
    public List<ModelCard> Models { get => _models; private set => Set(ref _models, value); }
    private UsageReport? _usage;
    public UsageReport? Usage { get => _usage; private set => Set(ref _usage, value); }
    public void SetUsage(UsageReport u) => Usage = u;
    private List<ActivityRow> _activityRows = new();
    public List<ActivityRow> ActivityRows { get => _activityRows; private set => Set(ref _activityRows, value); }
    private List<RemoteConversation> _conversations = new();
    public List<RemoteConversation> Conversations { get => _conversations; private set => Set(ref _conversations, value); }
    private MemoryState? _memory;
    public MemoryState? Memory { get => _memory; private set => Set(ref _memory, value); }
    private PlatformError? _loadError;
    public PlatformError? LoadError { get => _loadError; private set => Set(ref _loadError, value); }
    private List<LocalThread> _history;
    public List<LocalThread> History { get => _history; private set => Set(ref _history, value); }

    // MARK: Wiring

    public event Action<string>? Command;
    public event Action? SettingsChanged;

    public AppModel(Store? store = null, SecretStore? secrets = null)
    {
        Store = store ?? new Store();
        Secrets = secrets ?? new SecretStore(Store.Folder);
        var current = Store.Current();
        var settings = current.Merged;
        var managed = current.Managed;
        var auth = Secrets.ReadAuth();
        var license = Secrets.ReadLicense();
        // When the licence blocks the configured router, rewrite to the canonical values and
        // let the managed file (if any) still win.
        if (License.OnPremBlocked(settings, license, managed) is not null)
        {
            settings.PlatformUrl = Brand.HostedUrl;
            settings.ApiPrefix = Brand.DefaultApiPrefix;
            settings.Tenant = "";
            try { Store.Save(settings); } catch (IOException) { }
            // Re-reading after the save lets managed keys override the rewritten values.
            current = Store.Current();
            settings = current.Merged;
            managed = current.Managed;
        }
        // Fields are assigned directly rather than through Set, because nothing can be observing
        // during construction.
        _settings = settings;
        _managedKeys = managed;
        _auth = auth;
        _license = license;
        _history = Store.History();
        Activity.Configure(settings, _auth?.ApiKey);
    }

    /// <summary>Names the router, and says on-premises when it is one.</summary>
    public string RouterLabel =>
        Auth is not { } a ? (Settings.IsHostedRouter ? "Not signed in" : "Router on this machine")
        : Settings.IsHostedRouter ? a.Label
        : $"{a.Label} · on-premises";

    /// <summary>
    /// The change runs on a copy, so the current Settings object stays untouched if Save rejects or
    /// fails.
    /// </summary>
    public void Update(Action<Settings> change)
    {
        var next = Settings.Copy();
        change(next);
        Save(next);
    }

    public PlatformError? Save(Settings settings)
    {
        var blocked = License.OnPremBlocked(settings, License, _managedKeys);
        // Rejects only when three things hold: the licence blocks, the new router is not hosted,
        // and the URL or prefix differs from the current one. Switching back to hosted always
        // passes, and so does saving other fields on an unchanged router.
        if (blocked is not null && !settings.IsHostedRouter &&
            (settings.PlatformUrl != Settings.PlatformUrl || settings.ApiPrefix != Settings.ApiPrefix))
            return new PlatformError(PlatformError.ErrorCode.OnPremRequired, blocked);
        // Storage failures come back as a PlatformError return value instead of being thrown.
        try { Store.Save(settings); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return new PlatformError(PlatformError.ErrorCode.Storage, $"Settings could not be saved: {ex.Message}"); }
        // Reloading rather than assigning the argument picks up managed keys, which may override
        // what was just saved.
        ReloadSettings();
        Activity.Configure(Settings, Auth?.ApiKey);
        // SettingsChanged fires only after a successful write and reload.
        if (SettingsChanged is not null) SettingsChanged();
        return null;
    }

    public void ReloadSettings()
    {
        var c = Store.Current();
        _managedKeys = c.Managed;
        Settings = c.Merged;
        // ManagedKeys and the derived properties have no setters of their own, so they are raised
        // by hand after the reload.
        Raise(nameof(ManagedKeys));
        Raise(nameof(CanOfferOnPrem));
        Raise(nameof(RouterLabel));
    }

    public void Send(string command) => Command?.Invoke(command);

    /// <summary>
    /// Accept a sign-in. On the hosted router the licence arrives carried by the platform.
    /// </summary>
    public void UseAuth(AuthState auth)
    {
        // The auth is persisted before it becomes the in-memory state.
        Secrets.WriteAuth(auth);
        Auth = auth;
        // On a non-hosted router the stored licence is left as it is; only the hosted router
        // replaces or deletes it.
        if (Settings.IsHostedRouter)
        {
            var licence = AlviDex.License.From(Settings, auth);
            if (licence is not null) { Secrets.WriteLicense(licence); License = licence; }
            else { Secrets.Delete(SecretStore.Item.License); License = null; }
        }
        Activity.Configure(Settings, auth.ApiKey);
        IslandCenter.Shared.Post(new IslandEvent.SignedIn(auth.Label));
        // Runs without being awaited; its failures land in LoadError rather than reaching the
        // caller.
        _ = RefreshAll();
    }

    public void SignOut()
    {
        // Only the auth secret is deleted; the licence, History and LoadError are kept.
        Secrets.Delete(SecretStore.Item.Auth);
        Auth = null;
        Models = new();
        Usage = null;
        ActivityRows = new();
        Conversations = new();
        Memory = null;
        Activity.Configure(Settings, null);
    }

    public async Task UseToken(string token)
    {
        // A blocked router refuses token sign-in before any network call. Errors from
        // DescribeToken propagate to the caller.
        var blocked = OnPremBlocked;
        if (blocked is not null)
            throw new PlatformError(PlatformError.ErrorCode.OnPremRequired, blocked);
        var auth = await Client.DescribeToken(token.Trim());
        UseAuth(auth);
    }

    // MARK: Device flow: platform-issued code, approved in the browser, polled politely.

    /// <summary>
    /// Start a device code, open its approval page in the browser, and sign in when the user
    /// approves.
    /// </summary>
    public void StartDeviceFlow()
    {
        // Cancelling the previous source stops any earlier polling loop before a new one starts.
        _devicePoll?.Cancel();
        var cts = _devicePoll = new CancellationTokenSource();
        DeviceFlow = null;
        DeviceFlowStatus = $"Contacting {(Settings.IsHostedRouter ? "FendaRex" : Settings.BaseUrl)}…";
        // Captured once, so a settings change during polling does not switch routers mid-flow.
        var client = Client;
        // Running on the WPF dispatcher keeps the property updates and UseAuth on the UI thread
        // across the awaits below.
        _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                var start = await client.StartDeviceFlow(
                    $"FendaRex for Windows on {Environment.MachineName}", cts.Token);
                DeviceFlow = start;
                DeviceFlowStatus = $"Approve code {start.UserCode} in the browser.";
                IslandCenter.Shared.Post(new IslandEvent.DeviceCode(start.UserCode));
                Shell.Open(start.VerificationUrl);
                var interval = start.IntervalS;
                // Polls until cancelled or until the code's expiry time passes.
                while (!cts.IsCancellationRequested && DateTimeOffset.UtcNow < start.ExpiresAt)
                {
                    // A cancel during the delay throws OperationCanceledException, which is caught
                    // silently below.
                    await Task.Delay(TimeSpan.FromSeconds(interval), cts.Token);
                    switch (await client.PollDeviceFlow(start.DeviceCode, cts.Token))
                    {
                        case DevicePoll.Pending: break;
                        // Each slow-down adds 5 seconds, and the increase is kept for later polls:
                        // an interval of 5 becomes 10, then 15.
                        case DevicePoll.SlowDown: interval += 5; break;
                        case DevicePoll.Denied d:
                            DeviceFlowStatus = $"Sign-in did not complete: {d.Why}.";
                            DeviceFlow = null; return;
                        case DevicePoll.Expired e:
                            DeviceFlowStatus = $"Sign-in did not complete: {e.Why}.";
                            DeviceFlow = null; return;
                        case DevicePoll.Approved ap:
                            UseAuth(ap.Auth);
                            DeviceFlow = null; DeviceFlowStatus = null;
                            return;
                    }
                }
                // A cancelled loop leaves the status alone, so this expiry message cannot
                // overwrite the state CancelDeviceFlow cleared.
                if (!cts.IsCancellationRequested)
                {
                    DeviceFlowStatus = "The code expired. Start again.";
                    DeviceFlow = null;
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is PlatformError or HttpRequestException or IOException)
            { DeviceFlowStatus = PlatformError.Explain(ex).Message; DeviceFlow = null; }
        });
    }

    public void CancelDeviceFlow()
    {
        // Cancelling ends the dispatched loop at its next delay or poll.
        _devicePoll?.Cancel();
        _devicePoll = null;
        DeviceFlow = null;
        DeviceFlowStatus = null;
        // Release the surface only if a device code is what it currently shows.
        if (IslandCenter.Shared.Current is IslandEvent.DeviceCode) IslandCenter.Shared.Clear();
    }

    // MARK: Loading

    /// <summary>Every signed-in fetch, concurrent, one shared outcome.</summary>
    public async Task RefreshAll()
    {
        // Signed out, nothing is fetched and LoadError keeps its value.
        if (Auth is null) return;
        LoadError = null;
        var client = Client;
        try
        {
            // All five requests start before any await, so they run concurrently.
            var models = client.Models();
            var usage = client.Usage(30);
            var activity = client.Activity(50);
            var conversations = client.Conversations(100);
            var memory = client.Memory();
            // If any request fails, WhenAll throws and none of the results are assigned. Earlier
            // data stays in place and LoadError explains the failure.
            await Task.WhenAll(models, usage, activity, conversations, memory);
            // Result does not block here, because WhenAll has already completed every task.
            Models = models.Result;
            Usage = usage.Result;
            ActivityRows = activity.Result;
            Conversations = conversations.Result;
            Memory = memory.Result;
        }
        catch (Exception ex) when (ex is PlatformError or HttpRequestException or OperationCanceledException)
        { LoadError = PlatformError.Explain(ex); }
    }

    public async Task RefreshConversations()
    {
        if (Auth is null) return;
        // Failures are swallowed without touching LoadError, so a background conversation refresh
        // does not replace the main load error.
        try { Conversations = await Client.Conversations(100); }
        catch (Exception ex) when (ex is PlatformError or HttpRequestException or OperationCanceledException) { }
    }

    // MARK: Conversations

    public void Remember(LocalThread thread)
    {
        // Moves the thread to the front, dropping any entry with the same Id, then caps the list
        // at 50. Example: [B, A] with A remembered becomes [A, B].
        var list = History.Where(t => t.Id != thread.Id).ToList();
        list.Insert(0, thread);
        History = list.Take(50).ToList();
        try { Store.SaveHistory(History, 50); } catch (IOException) { }
    }

    public void ClearHistory()
    {
        History = new();
        // Writing the empty list makes the clear persist across restarts.
        try { Store.SaveHistory(History, 50); } catch (IOException) { }
    }

    // MARK: Diagnostics

    public string Diagnostics()
    {
        // A 64-bit process reports its actual architecture; a 32-bit process always reports x86.
        var lines = new List<string>
        {
            $"FendaRex for Windows {Brand.Version}",
            $"Windows {Environment.OSVersion.Version} ({(Environment.Is64BitProcess ? System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant() : "x86")})",
            $"router: {Settings.BaseUrl}{Settings.ApiPrefix} ({(Settings.IsHostedRouter ? "hosted" : "on-premises")})",
            $"signed in: {(Auth is { } a ? $"{a.Label} · {a.Workspace?.Plan ?? "-"}" : "no")}",
            $"licence: {(License is { } l ? $"{l.Workspace.Name} ({l.Workspace.Plan})" : "none")}",
            $"secrets: {Secrets.Backend}",
            $"rendering: {(Glass.Flat ? "flat" : Glass.BackdropAvailable ? "mica" : "solid")}",
            $"shortcut: {Hotkey.Named(Settings.Shortcut).Label}",
            $"settings: {Store.Folder}",
        };
        // How updates would be applied here, so wrong-channel reports arrive diagnosable (no URLs).
        if (App.Current?.Updates is { } u) lines.Add("updates: " + (!u.Enabled ? "off" : $"{u.Kind.ToString().ToLowerInvariant()} install, {u.Phase.ToString().ToLowerInvariant()}{(u.Update is { } up ? $" {up.Version}" : "")}, automatic {(Settings.AutoUpdate ? "on" : "off")}"));
        // The managed line appears only when the managed file fixes at least one key.
        if (_managedKeys.Count > 0)
            lines.Add($"managed ({Store.ManagedPath}): {string.Join(", ", _managedKeys)}");
        return string.Join(Environment.NewLine, lines);
    }
}

/// <summary>
/// Hands a URL off to the user's handler through the shell.
/// </summary>
internal static class Shell
{
    public static void Open(Uri url)
    {
        // Uri.Scheme is lower-case, so this comparison matches HTTP and https URLs whatever their
        // original casing.
        if (url.Scheme is not ("https" or "http")) return; // never hand off exotic handlers
        // UseShellExecute is required on .NET to open a URL through its registered handler.
        // Win32Exception, raised when no handler can start, is ignored.
        try { Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { }
    }
}
