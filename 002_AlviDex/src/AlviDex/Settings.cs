using System.Text.Json.Nodes;

namespace AlviDex;

/// <summary>
/// User-facing settings for the client, read from and written to JSON.
/// </summary>
public sealed record Settings
{
    public string PlatformUrl { get; set; } = Brand.HostedUrl;
    public string ApiPrefix { get; set; } = Brand.DefaultApiPrefix;
    public string Tenant { get; set; } = "";

    /// <summary><c>local</c> or <c>quote</c>.</summary>
    public string Policy { get; set; } = "local";

    public Objective Objective { get; set; } = Objective.Balanced;

    /// <summary>Canonical hotkey name.</summary>
    public string Shortcut { get; set; } = Hotkey.DefaultPreset;

    /// <summary>Offer the clipboard as optional context.</summary>
    public bool AttachClipboard { get; set; }

    /// <summary>Copy the source app's selection.</summary>
    public bool ReadSelection { get; set; } = true;

    public bool KeepOpen { get; set; }
    public bool Onboarded { get; set; }
    public string Theme { get; set; } = "system";
    public bool LogActivity { get; set; } = true;
    public AssistSettings Assist { get; set; } = AssistSettings.Default;
    public bool Island { get; set; } = true;

    /// <summary>
    /// Check for a new release while the Router is open. Off means never check on
    /// launch.
    /// </summary>
    public bool AutoUpdate { get; set; } = true;

    /// <summary>When the update feed was last read (this run only).</summary>
    public DateTimeOffset? LastUpdateCheck { get; set; }

    public int SchemaVersion { get; set; } = 1;

    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// A fresh instance on every access, so callers can mutate it without touching a shared
    /// default.
    /// </summary>
    public static Settings Default => new();

    /// <summary>
    /// A deep copy, so callers hand over a settings value that cannot reach
    /// back into the original (the simple members already copy on
    /// <c>with</c>; only the nested <see cref="Assist"/> needs this).
    /// </summary>
    public Settings Copy() => this with { Assist = Assist.Copy() };

    public string BaseUrl => PlatformUrl.TrimEnd('/');

    /// <summary>
    /// Whether the configured router is the hosted FendaRex service
    /// under its managed root.
    /// </summary>
    public bool IsHostedRouter => License.IsHostedRouter(PlatformUrl, ApiPrefix);

    /// <summary>
    /// A human-readable warning when the configured router would carry the
    /// key and every request over a channel an on-path observer can read —
    /// plain http to anything but loopback — else null.
    ///
    /// Computed, never stored. The loopback carve-out lives in exactly one
    /// place: <see cref="InsecureWarningFor"/>.
    /// </summary>
    public string? InsecureWarning => InsecureWarningFor(PlatformUrl);

    /// <summary>
    /// A human-readable warning when <paramref name="platformUrl"/> would
    /// carry the key and every request over a channel an on-path observer
    /// can read — plain http anywhere but loopback — else null.
    /// </summary>
    public static string? InsecureWarningFor(string platformUrl)
    {
        if (!Uri.TryCreate(platformUrl, UriKind.Absolute, out var url) || string.IsNullOrEmpty(url.Host))
            return "The router address is not a valid URL.";
        // Any https host passes, before the host is ever looked at.
        if (url.Scheme == Uri.UriSchemeHttps) return null;
        var host = url.Host;
        if (host == "localhost" || host == "127.0.0.1" || host == "::1" || host == "[::1]") return null;
        return "The router address uses plain http: the key and every request " +
            "travel unencrypted. Use https unless the router runs on this machine.";
    }

    /// <summary>Deep link to one request's trace.</summary>
    public Uri? TraceUrl(string requestId)
    {
        // No link when there is no request id or when ApiPrefix is empty, even though the link
        // itself does not include ApiPrefix.
        if (string.IsNullOrEmpty(requestId) || ApiPrefix == "") return null;
        // The id is escaped, so characters like '&' or '#' cannot add query parameters or cut the
        // URL short.
        return new Uri($"{BaseUrl}/platform/dashboard/activity?request_id={Uri.EscapeDataString(requestId)}");
    }

    /// <summary>Keys the organization policy may define.</summary>
    public static readonly IReadOnlyList<string> ManagedKeys =
        ["platformUrl", "apiPrefix", "tenant", "policy", "logActivity", "readSelection", "attachClipboard", "assistEnabled", "autoUpdate"];

    /// <summary>
    /// <paramref name="base"/> with only the organization's policy applied,
    /// plus which keys it actually defined.
    ///
    /// Policy OVERLAYS the user's settings — it is never a defaults layer.
    ///
    /// Unknown keys, enum violations, and type mismatches are skipped whole:
    /// one bad value never damages another. <c>onboarded</c> cannot be managed.
    /// </summary>
    public static (Settings Settings, List<string> Applied) ManagedOverlay(JsonNode document, Settings @base)
    {
        var s = @base.Copy();
        var applied = new List<string>();
        if (document is not JsonObject obj) return (s, applied);
        // Iterates ManagedKeys rather than the document, so unknown keys are never read. Applied
        // follows ManagedKeys order, not document order.
        foreach (var key in ManagedKeys)
        {
            if (obj[key] is null) continue; // absent, or explicitly null
            switch (key)
            {
                case "platformUrl":
                    // A key is recorded in Applied only when its value was actually taken. A value
                    // of the wrong type leaves the base value and is not reported.
                    if (Json.Str(obj, key) is { } ss) { s.PlatformUrl = ss; applied.Add(key); }
                    break;
                case "apiPrefix":
                    if (Json.Str(obj, key) is { } sa) { s.ApiPrefix = sa; applied.Add(key); }
                    break;
                case "tenant":
                    if (Json.Str(obj, key) is { } sn) { s.Tenant = sn; applied.Add(key); }
                    break;
                case "policy":
                    // Anything but "local" or "quote" is skipped whole, and the user's policy
                    // stays.
                    if (Json.Str(obj, key) is { } sp && (sp == "local" || sp == "quote"))
                    { s.Policy = sp; applied.Add(key); }
                    break;
                case "logActivity":
                    if (Json.Bool(obj, key) is { } b7) { s.LogActivity = b7; applied.Add(key); }
                    break;
                case "readSelection":
                    if (Json.Bool(obj, key) is { } b1) { s.ReadSelection = b1; applied.Add(key); }
                    break;
                case "attachClipboard":
                    if (Json.Bool(obj, key) is { } b2) { s.AttachClipboard = b2; applied.Add(key); }
                    break;
                case "assistEnabled":
                    // Mutates the nested object in place, which is safe only because of the Copy
                    // at 253.
                    if (Json.Bool(obj, key) is { } b3) { s.Assist.Enabled = b3; applied.Add(key); }
                    break;
                case "autoUpdate":
                    if (Json.Bool(obj, key) is { } b5) { s.AutoUpdate = b5; applied.Add(key); }
                    break;
            }
        }
        return (s, applied);
    }

    public static Settings Merge(JsonNode document)
    {
        // Starts from defaults, not from existing settings, so absent or invalid keys reset to
        // default values.
        var s = Default;
        if (document is not JsonObject obj) return s;
        // An empty platformUrl is ignored and keeps the hosted default. apiPrefix and tenant, by
        // contrast, accept an empty string.
        if (Json.Str(obj, "platformUrl") is { Length: > 0 } u) s.PlatformUrl = u;
        if (Json.Str(obj, "apiPrefix") is { } a) s.ApiPrefix = a;
        if (Json.Str(obj, "tenant") is { } n) s.Tenant = n;
        if (Json.Str(obj, "policy") is { } p && (p == "local" || p == "quote")) s.Policy = p;
        // All three weights must be present and numeric. A partial objective keeps Balanced rather
        // than mixing defaults in.
        if (obj["objective"] is JsonObject o &&
            Json.Num(o, "quality") is { } q && Json.Num(o, "cost") is { } c && Json.Num(o, "latency") is { } l)
            s.Objective = new Objective(q, c, l);
        // An Electron-style name is converted when FromElectron recognizes it, otherwise the raw
        // string is passed on. Only the canonical Preset is stored.
        if (Json.Str(obj, "shortcut") is { } h)
            s.Shortcut = Hotkey.Named(Hotkey.FromElectron(h) ?? h).Preset;
        if (Json.Bool(obj, "attachClipboard") is { } b1) s.AttachClipboard = b1;
        if (Json.Bool(obj, "readSelection") is { } b2) s.ReadSelection = b2;
        if (Json.Bool(obj, "keepOpen") is { } b3) s.KeepOpen = b3;
        if (Json.Bool(obj, "onboarded") is { } b4) s.Onboarded = b4;
        // Unknown themes are dropped and "system" stays.
        if (Json.Str(obj, "theme") is { } hm && (hm == "system" || hm == "light" || hm == "dark")) s.Theme = hm;
        if (Json.Bool(obj, "logActivity") is { } b6) s.LogActivity = b6;
        if (obj["assist"] is { } assist) s.Assist = AssistSettings.Merge(assist);
        if (Json.Bool(obj, "island") is { } b7) s.Island = b7;
        if (Json.Bool(obj, "autoUpdate") is { } b8) s.AutoUpdate = b8;
        // The stored schemaVersion is never read. Every merged document is stamped with the
        // current version.
        s.SchemaVersion = CurrentSchemaVersion;
        return s;
    }

    /// <summary>
    /// LastUpdateCheck is not written, so it never outlives the run. Keys are in alphabetical
    /// order, and the two maps are sorted, so the output is stable across writes.
    /// </summary>
    public JsonObject ToJson()
    {
        var writes = Assist.AppRules.OrderBy(k => k.Key)
            .Select(k => KeyValuePair.Create(k.Key, (JsonNode)k.Value));
        var apps = Assist.Apps.OrderBy(k => k.Key)
            .Select(k => KeyValuePair.Create(k.Key, (JsonNode)k.Value));
        return new JsonObject
        {
            ["apiPrefix"] = ApiPrefix,
            ["assist"] = new JsonObject
            {
                ["appRules"] = new JsonObject(writes),
                ["apps"] = new JsonObject(apps),
                ["autopilot"] = Assist.Autopilot,
                ["enabled"] = Assist.Enabled,
                ["grammar"] = Assist.Grammar,
                ["ignore"] = new JsonArray(Assist.Ignore.Select(i => (JsonNode)i).ToArray()),
                ["language"] = Assist.Language,
                ["pasteFallback"] = Assist.PasteFallback,
                ["pauseMs"] = Assist.PauseMs,
                ["spelling"] = Assist.Spelling,
                ["style"] = Assist.Style,
            },
            ["attachClipboard"] = AttachClipboard,
            ["autoUpdate"] = AutoUpdate,
            ["island"] = Island,
            ["keepOpen"] = KeepOpen,
            ["logActivity"] = LogActivity,
            ["objective"] = new JsonObject
            {
                ["cost"] = Objective.Cost,
                ["latency"] = Objective.Latency,
                ["quality"] = Objective.Quality,
            },
            ["onboarded"] = Onboarded,
            ["platformUrl"] = PlatformUrl,
            ["policy"] = Policy,
            ["readSelection"] = ReadSelection,
            ["schemaVersion"] = SchemaVersion,
            ["shortcut"] = Shortcut,
            ["tenant"] = Tenant,
            ["theme"] = Theme,
        };
    }
}
