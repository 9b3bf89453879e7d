/*
 * Holds the app's on-disk state and the helpers around it: a fixed menu of global hotkey presets,
 * a Store for personal settings and chat history as JSON files in a per-user folder, the history
 * records, and lenient JSON accessors. Store.Current reads the managed document and the personal
 * file, then lets Settings.ManagedOverlay put governed values on top. Save re-reads both so that
 * governed keys keep their on-disk personal value, then writes through a temporary file. Settings
 * and history reads and writes share one lock, and reads that fail come back empty instead of
 * throwing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace AlviDex;

/// <summary>The global assist hotkey, chosen from a small fixed menu.</summary>
public sealed record Hotkey(string Preset, string Label, uint VirtualKey, uint Modifiers)
{
    /// <summary>
    /// Modifier flags are combined with bitwise OR; for example ModControl | ModShift gives 0x0006.
    /// </summary>
    public const uint ModAlt = 0x0001;
    public const uint ModControl = 0x0002;
    public const uint ModShift = 0x0004;
    public const uint ModWin = 0x0008;
    public const uint VkSpace = 0x20, VkJ = 0x4A, VkK = 0x4B, VkO = 0x4F;

    /// The supported hotkey combinations; the first is the default.
    public static readonly IReadOnlyList<Hotkey> Presets =
    [
        new("ctrl-shift-space", "Ctrl+Shift+Space", VkSpace, ModControl | ModShift),
        new("ctrl-alt-space", "Ctrl+Alt+Space", VkSpace, ModControl | ModAlt),
        new("ctrl-space", "Ctrl+Space", VkSpace, ModControl),
        new("ctrl-shift-k", "Ctrl+Shift+K", VkK, ModControl | ModShift),
        new("ctrl-shift-o", "Ctrl+Shift+O", VkO, ModControl | ModShift),
        new("ctrl-shift-j", "Ctrl+Shift+J", VkJ, ModControl | ModShift),
    ];

    /// <summary>
    /// Same id as Presets[0], the preset that Named falls back to.
    /// </summary>
    public const string DefaultPreset = "ctrl-shift-space";
    public const string FallbackPreset = "ctrl-alt-space";

    /// <summary>
    /// An unknown name such as "ctrl-f" gives Presets[0] (Ctrl+Shift+Space) rather than null.
    /// </summary>
    public static Hotkey Named(string name) =>
        Presets.FirstOrDefault(p => p.Preset == name) ?? Presets[0];

    /// <summary>
    /// Maps both the long accelerator form and the short "cmd-" form to a preset id; an
    /// unrecognised string gives null so the caller chooses the fallback.
    /// </summary>
    public static string? FromElectron(string accelerator) => accelerator switch
    {
        "CommandOrControl+Shift+Space" or "cmd-shift-space" => DefaultPreset,
        "CommandOrControl+Alt+Space" or "cmd-option-space" => FallbackPreset,
        "Control+Space" => "ctrl-space",
        "CommandOrControl+Shift+K" or "cmd-shift-k" => "ctrl-shift-k",
        "CommandOrControl+Shift+O" or "cmd-shift-o" => "ctrl-shift-o",
        "CommandOrControl+Shift+J" or "cmd-shift-j" => "ctrl-shift-j",
        _ => null,
    };
}

/// Personal settings and local history on disk.
public sealed class Store
{
    /// <summary>
    /// Serialises this instance's reads and writes of the settings and history files;
    /// ManagedDocument reads outside it.
    /// </summary>
    readonly object _gate = new();
    public string Folder { get; }
    public string ManagedPath { get; }

    /// `folder`, `managedPath` and `environment` override the defaults, which
    /// otherwise come from the process environment and the user profile.
    public Store(string? folder = null, string? managedPath = null,
                 IDictionary<string, string>? environment = null)
    {
        var env = environment ?? Env.All();
        // A set but empty environment value counts as unset, so the default folder under the
        // user's roaming application data is used.
        Folder = folder ?? (env.TryGetValue("SOLRODOR_WIN_SUPPORT_DIR", out var o) && o.Length > 0
            ? o
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "FendaRex", "win"));
        ManagedPath = managedPath ?? (env.TryGetValue("SOLRODOR_DESKTOP_MANAGED_SETTINGS", out var p) && p.Length > 0
            ? p
            : Brand.ManagedSettingsPath);
        // Makes sure the folder exists before any write; it does nothing if the folder is already
        // there.
        Directory.CreateDirectory(Folder);
    }

    string SettingsFile => Path.Combine(Folder, "settings.json");
    string HistoryFile => Path.Combine(Folder, "threads.json");

    internal static JsonNode? ReadJson(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var text = File.ReadAllText(path);
            // Drops a leading byte order mark so that a file saved with one still parses.
            if (text.Length > 0 && text[0] == '\uFEFF') text = text[1..];
            return JsonNode.Parse(text);
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable or malformed file reads as an absent document.
            return null;
        }
    }

    internal static void WriteJson(JsonNode node, string path)
    {
        // The text goes to a sibling ".tmp" file and is then moved over the target, so a failed
        // write leaves the previous file whole; unlike ReadJson, errors reach the caller.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, node.ToJsonString(Json.Pretty));
        File.Move(tmp, path, overwrite: true);
    }

    public Settings PersonalSettings()
    {
        // Merge receives null when the file is missing or unreadable.
        lock (_gate) return Settings.Merge(ReadJson(SettingsFile));
    }

    /// The managed document as written to disk; absent or malformed reads as emptiness.
    public JsonNode? ManagedDocument() => ReadJson(ManagedPath);

    /// Personal settings with managed governance applied, plus the governed keys.
    public (Settings Merged, List<string> Managed) Current() =>
        Settings.ManagedOverlay(ManagedDocument(), PersonalSettings());

    public void Save(Settings settings)
    {
        // Managed keys keep their personal values; only unmanaged ones are overwritten.
        var managedKeys = Settings.ManagedOverlay(ManagedDocument(), Settings.Default).Applied;
        var toWrite = settings.Copy();
        var personal = PersonalSettings();
        if (managedKeys.Contains("platformUrl")) toWrite.PlatformUrl = personal.PlatformUrl;
        if (managedKeys.Contains("apiPrefix")) toWrite.ApiPrefix = personal.ApiPrefix;
        if (managedKeys.Contains("tenant")) toWrite.Tenant = personal.Tenant;
        if (managedKeys.Contains("policy")) toWrite.Policy = personal.Policy;
        if (managedKeys.Contains("logActivity")) toWrite.LogActivity = personal.LogActivity;
        if (managedKeys.Contains("readSelection")) toWrite.ReadSelection = personal.ReadSelection;
        if (managedKeys.Contains("attachClipboard")) toWrite.AttachClipboard = personal.AttachClipboard;
        if (managedKeys.Contains("assistEnabled")) toWrite.Assist.Enabled = personal.Assist.Enabled;
        if (managedKeys.Contains("autoUpdate")) toWrite.AutoUpdate = personal.AutoUpdate;
        // Every save stamps the current schema version, whatever version the caller's copy
        // carried.
        toWrite.SchemaVersion = Settings.CurrentSchemaVersion;
        lock (_gate) WriteJson(toWrite.ToJson(), SettingsFile);
    }

    public List<LocalThread> History()
    {
        lock (_gate)
        {
            try
            {
                // A missing file, a literal JSON null, or an I/O or JSON error all give an empty
                // list.
                if (!File.Exists(HistoryFile)) return [];
                return JsonSerializer.Deserialize(File.ReadAllText(HistoryFile),
                           Json.Context.ListLocalThread) ?? [];
            }
            catch (Exception e) when (e is IOException or JsonException)
            {
                return [];
            }
        }
    }

    public void SaveHistory(IEnumerable<LocalThread> threads, int keep = 50)
    {
        // A negative keep is clamped to zero and writes an empty list; otherwise the first items
        // in caller order survive, so 60 threads with keep 50 store the first 50.
        var trimmed = threads.Take(Math.Max(0, keep)).ToList();
        lock (_gate) File.WriteAllText(HistoryFile,
            JsonSerializer.Serialize(trimmed, Json.Context.ListLocalThread));
    }
}

/// <summary>
/// A new instance gets a fresh GUID id and the current UTC time; deserialisation overwrites both
/// with the stored values.
/// </summary>
public sealed record LocalThread
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Title { get; set; } = "";
    public string? ConversationId { get; set; }
    public List<Message> Messages { get; set; } = [];
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Decision is left out of the written JSON when null, because the context ignores nulls on write.
/// </summary>
public sealed record Message
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Role { get; set; } = "user";
    public string Content { get; set; } = "";
    public Decision? Decision { get; set; }
}

/// Tolerant JSON access helpers.
public static class Json
{
    /// <summary>
    /// Used by WriteJson for node trees, which already carry their own key names, so no naming
    /// policy is set.
    /// </summary>
    public static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true };

    /// <summary>
    /// Camel-case naming turns UpdatedAt into "updatedAt" in threads.json.
    /// </summary>
    public static JsonContext Context { get; } = new(new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    });

    /// <summary>
    /// Only real JSON strings count; a number such as 5 gives null, not "5".
    /// </summary>
    public static string? Str(JsonObject o, string key) =>
        o[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>
    /// Only JSON true or false count; the string "true" gives null.
    /// </summary>
    public static bool? Bool(JsonObject o, string key) =>
        o[key]?.GetValueKind() is JsonValueKind.True ? true
            : o[key]?.GetValueKind() is JsonValueKind.False ? false : null;

    /// <summary>
    /// A value that is not a finite double gives null.
    /// </summary>
    public static double? Num(JsonObject o, string key) =>
        o[key] is JsonValue v && v.GetValueKind() == JsonValueKind.Number && v.TryGetValue<double>(out var d)
            && double.IsFinite(d) ? d : null;

    public static double? Num(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == JsonValueKind.Number && v.TryGetValue<double>(out var d)
            && double.IsFinite(d) ? d : null;

    /// <summary>
    /// Never returns null; a non-object gives a new empty object that is not attached to n, so
    /// writes to it are lost.
    /// </summary>
    public static JsonObject Obj(JsonNode? n) => n as JsonObject ?? new JsonObject();

    /// <summary>
    /// Entries in "items" that are not objects are skipped, so {"items":[{},3]} gives one object.
    /// </summary>
    public static List<JsonObject> Items(JsonNode? n) =>
        Obj(n)["items"] is JsonArray a ? [.. a.OfType<JsonObject>()] : [];

    /// <summary>
    /// Same filtering as Items, but applied to a top-level array.
    /// </summary>
    public static List<JsonObject> Rows(JsonNode? n) =>
        n is JsonArray a ? [.. a.OfType<JsonObject>()] : [];
}
