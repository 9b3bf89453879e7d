using System.Text.Json.Nodes;

namespace AlviDex;

/// <summary>
/// A model registry entry as the device reports it — one row of
/// <c>GET /v1/models</c>, or the slice of <c>GET /v1/config</c> for one id.
/// </summary>
/// <remarks>
/// <para>
/// Built from a <b>single</b> entry so the tile and the detail sheet can never
/// disagree: both draw from the one <see cref="From"/> over the same <c>/v1/models</c>
/// fetch.
/// </para>
/// <para>
/// Several envelopes collapse into one reader. The registry row nests its fields in
/// <c>model</c> + <c>capabilities</c> + <c>stats</c> + <c>pricing</c>, and
/// <c>/v1/config</c> annotates the entry with <c>vendor_name</c> instead of
/// <c>vendor</c>. <see cref="From"/> reads across all of that, so neither envelope
/// leaks past this type.
/// </para>
/// </remarks>
/// <param name="Id">The model id — for example <c>openai/gpt-4o-mini</c>.</param>
/// <param name="Name">Human name; equals the id when the entry carries none.</param>
/// <param name="Kind">
/// <c>llm</c> / <c>tts</c> / <c>stt</c> / <c>rerank</c> / <c>reason</c> / <c>embed</c> /
/// <c>multimodal</c>, by taxonomy.
/// </param>
/// <param name="Vendor">Provider — openai, groq, openrouter, custom, elevenlabs, google, …</param>
/// <param name="Enabled">False makes dispatch skip it (disable in place).</param>
/// <param name="Reasoning">The reasoning switch the provider advertised.</param>
/// <param name="InputUsdPerM">
/// Dollars per million input tokens, or null when unpriced — an enrichment gap the UI
/// surfaces rather than a fake zero.
/// </param>
/// <param name="OutputUsdPerM">Dollars per million output tokens; null when unpriced.</param>
/// <param name="ContextWindow">Context window in tokens; null when unknown.</param>
/// <param name="LatencyMs">Static vendor latency prior. A <b>prior</b>, not a measurement.</param>
/// <param name="Quality">Vendor quality prior. Null = "the device does not know", not zero.</param>
/// <param name="Intelligence">Intelligence index; null when unbenchmarked.</param>
/// <param name="Modalities">e.g. <c>["text"]</c>.</param>
/// <param name="Requests">Live request count — 0 until something has really called it.</param>
/// <param name="SuccessRate">Live success rate 0..1; null until the first request.</param>
/// <param name="CostUsd">Dollars spent on this id in the usage window.</param>
public sealed record ModelCard(
    string Id,
    string Name,
    string Kind,
    string Vendor,
    bool Enabled,
    bool Reasoning,
    double? InputUsdPerM,
    double? OutputUsdPerM,
    int? ContextWindow,
    double? LatencyMs,
    double? Quality,
    double? Intelligence,
    IReadOnlyList<string> Modalities,
    int Requests,
    double? SuccessRate,
    double CostUsd
)
{
    /// <summary>Reads one registry entry across every envelope the device emits.</summary>
    /// <param name="t">A single <c>models[]</c> element or <c>/v1/config</c> model entry.</param>
    /// <returns>The flat card.</returns>
    public static ModelCard From(JsonObject t)
    {
        // Each nested section is looked up once here. The fields below read from whichever section
        // carries them, so the caller never sees the nesting.
        var m = Json.Obj(t["model"]);
        var cap = Json.Obj(t["capabilities"]);
        var stats = Json.Obj(t["stats"]);
        var price = Json.Obj(t["pricing"]);
        // A missing id becomes an empty string, not null, so the Name fallback below always has a
        // string to copy.
        var id = Json.Str(t, "id") ?? "";
        // Fallbacks: vendor_name is tried first, so the /v1/config spelling wins when both are
        // present. The input price prefers the model's own figure and falls back to the flat
        // pricing rate. The output price has no fallback and stays null. An absent kind reads as
        // llm, and an absent enabled flag reads as true. Null modality entries become empty
        // strings, so the list keeps the array's length. The int casts truncate: a context_window
        // of 8191.9 becomes 8191.
        return new ModelCard(
            Id: id,
            Name: Json.Str(t, "name") ?? id,
            Kind: Json.Str(t, "kind") ?? "llm",
            Vendor: Json.Str(t, "vendor_name") ?? Json.Str(t, "vendor"),
            Enabled: Json.Bool(t, "enabled") ?? true,
            Reasoning: Json.Bool(m, "reasoning") ?? false,
            InputUsdPerM: Json.Num(m, "input_usd_per_1m") ?? Json.Num(price, "usd_per_1m_tokens"),
            OutputUsdPerM: Json.Num(m, "output_usd_per_1m"),
            ContextWindow: (int?)Json.Num(cap, "context_window"),
            LatencyMs: Json.Num(t, "latency_ms"),
            Quality: Json.Num(t, "quality_prior"),
            Intelligence: Json.Num(Json.Obj(m["benchmarks"]), "intelligence_index"),
            Modalities: (cap["modalities"] as JsonArray)?
                .Select(n => n?.ToString() ?? "").ToList() ?? [],
            Requests: (int)(Json.Num(stats, "requests") ?? 0),
            SuccessRate: Json.Num(stats, "success_rate"),
            CostUsd: Json.Num(stats, "cost_usd") ?? 0
        );
    }
}
