using System.Text.Json.Nodes;

namespace AlviDex;

/// <summary>One day of the bucketed series.</summary>
public sealed record UsageDay(string Day, int Requests, int Ok, int Tokens, double CostUsd, double MeanLatencyMs);

/// <summary>A grouped slice of the usage rollup. <see cref="Ok"/> is the success count.</summary>
public sealed record UsageSlice(string Id, int Requests, int Ok, int Tokens, double CostUsd);

/// <summary>One stored request as a typed record.</summary>
public sealed record ActivityRow(int Id, DateTimeOffset Ts, string Endpoint, string? TargetId,
    bool Ok, int Status, double LatencyMs, int Tokens, double CostUsd, string? RequestId,
    string? App, ActivityOutcome? Outcome)
{
    /// <summary>Builds a typed row from a raw activity entry (numeric fields defaulted).</summary>
    public static ActivityRow From(JsonObject r) => new(
        (int?)Json.Num(r, "id") ?? 0,
        Format.Epoch(Json.Num(r, "ts")),
        Json.Str(r, "endpoint") ?? "",
        Json.Str(r, "target_id"),
        Json.Bool(r, "ok") ?? true,
        (int?)Json.Num(r, "status") ?? 0,
        Json.Num(r, "latency_ms") ?? 0d,
        (int?)Json.Num(r, "tokens") ?? 0,
        Json.Num(r, "cost_usd") ?? 0d,
        Json.Str(r, "request_id"),
        Json.Str(r, "app"),
        (r["outcome"] as JsonObject) is { } o
            ? new ActivityOutcome((int?)Json.Num(o, "reports") ?? 0, Json.Bool(o, "success"), Json.Num(o, "quality"))
            : null);
}

/// <summary>Quality signal; fields may be null when unreported.</summary>
public sealed record ActivityOutcome(int Reports, bool? Success, double? Quality);
