using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlviDex;

/// <summary>
/// The writing assistant's configuration.
///
/// Merging is field-wise and forward-compatible: known keys override, unknown ones are ignored, and
/// a document that is not an object yields the defaults. The <see cref="Apps"/> map starts from
/// <see cref="DefaultApps"/> and is merged key-by-key, so a file written by an older build (fewer
/// tags) still keeps the default for every newly-added app.
/// </summary>
public sealed record AssistSettings
{
    public bool Enabled { get; set; } = true;
    public bool Spelling { get; set; } = true;
    public bool Grammar { get; set; } = true;
    public bool Style { get; set; } = true;
    public int PauseMs { get; set; } = 1200;

    /// <summary>app tag → enabled.</summary>
    public Dictionary<string, bool> Apps { get; set; } = DefaultApps();

    /// <summary>host → enabled|disabled.</summary>
    public Dictionary<string, bool> AppRules { get; set; } = new();

    public string Autopilot { get; set; } = "off"; // off | spelling | all
    public bool PasteFallback { get; set; } = true;
    public List<string> Ignore { get; set; } = new();
    public string Language { get; set; } = "";

    public static Dictionary<string, bool> DefaultApps() => new()
    {
        // A browser is where nobody notices a wrong word, so reading defaults on.
        ["browser"] = true,
        // A compiler is the proofreader in an editor.
        ["editor"] = false,
        ["mail"] = true, ["chat"] = true, ["office"] = true,
        ["notes"] = true, ["ai"] = true, ["other"] = true,
    };

    public static AssistSettings Default => new();

    public AssistSettings Copy() =>
        this with { Apps = new(Apps), AppRules = new(AppRules), Ignore = new(Ignore) };

    // Dictionaries do not compare equal by content under record semantics
    // (a Dictionary has reference identity), so equality is written out.
    public bool Equals(AssistSettings? other) =>
        other is not null &&
        Enabled == other.Enabled && Spelling == other.Spelling && Grammar == other.Grammar &&
        Style == other.Style && PauseMs == other.PauseMs && Autopilot == other.Autopilot &&
        PasteFallback == other.PasteFallback && Language == other.Language &&
        Apps.OrderBy(k => k.Key).SequenceEqual(other.Apps.OrderBy(k => k.Key)) &&
        AppRules.OrderBy(k => k.Key).SequenceEqual(other.AppRules.OrderBy(k => k.Key)) &&
        Ignore.SequenceEqual(other.Ignore);

    public override int GetHashCode() =>
        HashCode.Combine(Enabled, Spelling, Grammar, Style, PauseMs, Autopilot, PasteFallback, Language);

    // ---- Merge ------------------------------------------------------------------------------

    public static AssistSettings Merge(JsonNode document)
    {
        var settings = Default;
        if (document is not JsonObject o) return settings;

        if (Json.Bool(o, "enabled") is bool e) settings.Enabled = e;
        if (Json.Bool(o, "spelling") is bool sp) settings.Spelling = sp;
        if (Json.Bool(o, "grammar") is bool g) settings.Grammar = g;
        if (Json.Bool(o, "style") is bool st) settings.Style = st;
        // Out-of-range values are ignored so a hand-edited file can't turn the debounce into "never check".
        if (Json.Num(o, "pauseMs") is double p && p is >= 300 and <= 10000) settings.PauseMs = (int)p;

        if (o["apps"] is JsonObject apps)
            foreach (var kv in apps)
                if (settings.Apps.ContainsKey(kv.Key) && kv.Value?.GetValueKind() is JsonValueKind.True or JsonValueKind.False)
                    settings.Apps[kv.Key] = kv.Value.GetValue<bool>();

        if (o["appRules"] is JsonObject rules)
            foreach (var kv in rules)
                if (kv.Value?.GetValueKind() is JsonValueKind.True or JsonValueKind.False)
                    settings.AppRules[kv.Key] = kv.Value.GetValue<bool>();

        if (Json.Str(o, "autopilot") is string ap && ap is "off" or "spelling" or "all")
            settings.Autopilot = ap;
        if (Json.Bool(o, "pasteFallback") is bool pf) settings.PasteFallback = pf;
        if (o["ignore"] is JsonArray ign) settings.Ignore = ign.Select(n => n?.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : null).OfType<string>().ToList();
        if (Json.Str(o, "language") is string lang) settings.Language = lang;
        return settings;
    }
}
