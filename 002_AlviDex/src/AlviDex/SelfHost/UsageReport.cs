using System.Text.Json.Nodes;

namespace AlviDex;

/// <summary>
/// What the device really did over a recent window — the local counterpart to a
/// vendor console's spend chart.
/// </summary>
/// <remarks>
/// There is deliberately <b>no latency series</b>: each row of
/// <see cref="Daily"/> carries its own <c>mean_latency_ms</c> instead.
/// </remarks>
/// <param name="Days">Echoes the window the device reports.</param>
/// <param name="Total">All requests the device reports.</param>
/// <param name="Today">Today's request count.</param>
/// <param name="Daily">One row per day the device reports in the window.</param>
/// <param name="ByApp">Ledger split by caller <c>app</c>.</param>
/// <param name="ByTarget">Ledger split by model id.</param>
public sealed record UsageReport(
    int Days,
    int Total,
    int Today,
    IReadOnlyList<UsageDay> Daily,
    IReadOnlyList<UsageSlice> ByApp,
    IReadOnlyList<UsageSlice> ByTarget
)
{
    /// <summary>The window's total spend, summed from <see cref="Daily"/>.</summary>
    public double CostUsd => Daily.Sum(d => d.CostUsd);

    /// <summary>
    /// Reads the envelope the one <c>GET /v1/usage</c> answers with — a <b>single</b>
    /// request, never ten daily ones.
    /// </summary>
    /// <param name="b">The full envelope.</param>
    /// <param name="days">A fallback for the echoed window when the field is absent.</param>
    /// <returns>The report.</returns>
    public static UsageReport From(JsonObject b, int days) =>
        new(
            Days: (int)(Json.Num(b, "days") ?? days),
            Total: (int)(Json.Num(b, "total") ?? 0),
            Today: (int)(Json.Num(b, "today") ?? 0),
            Daily: Json.Rows(b["daily"]).Select(r => new UsageDay(
                Day: Json.Str(r, "day") ?? "",
                Requests: (int)(Json.Num(r, "requests") ?? 0),
                Ok: (int)(Json.Num(r, "ok") ?? 0),
                Tokens: (int)(Json.Num(r, "tokens") ?? 0),
                CostUsd: Json.Num(r, "cost_usd") ?? 0,
                MeanLatencyMs: Json.Num(r, "mean_latency_ms") ?? 0
            )).ToList(),
            ByApp: Json.Rows(b["by_app"]).Select(r => Slice(r, "app", "api")).ToList(),
            ByTarget: Json.Rows(b["by_target"]).Select(r => Slice(r, "target_id", "")).ToList()
        );

    /// <summary>
    /// Shared by both ledger splits; only the id key and its fallback differ. Rows without an app
    /// are attributed to "api", while target rows without an id get an empty string. Missing
    /// counters read as 0 rather than null, so slices always add up. Counts are truncated by the
    /// int cast, so 12.9 requests becomes 12.
    /// </summary>
    internal static UsageSlice Slice(JsonObject r, string key, string fallback) =>
        new(
            Id: Json.Str(r, key) ?? fallback,
            Requests: (int)(Json.Num(r, "requests") ?? 0),
            Ok: (int)(Json.Num(r, "ok") ?? 0),
            Tokens: (int)(Json.Num(r, "tokens") ?? 0),
            CostUsd: Json.Num(r, "cost_usd") ?? 0
        );
}
