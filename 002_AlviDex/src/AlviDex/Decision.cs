using System.Text.Json.Nodes;

namespace AlviDex;

/// <summary>
/// Metadata describing how a request was routed.
/// </summary>
public sealed record Decision
{
    /// <summary>request identifier.</summary>
    public string RequestId { get; init; } = "";

    /// <summary>mesh trace identifier.</summary>
    public string? TraceId { get; init; }

    /// <summary>resolved model target.</summary>
    public string Target { get; init; } = "auto";

    /// <summary>router decision confidence, 0–1.</summary>
    public double Confidence { get; init; }

    /// <summary>routed request cost in USD, or null if not reported.</summary>
    public double? CostUsd { get; init; }

    /// <summary>routed latency in ms, or null if not reported.</summary>
    public double? LatencyMs { get; init; }

    /// <summary>true when the request was degraded down the chain.</summary>
    public bool Fallback { get; init; }

    /// <summary>downstream provider that served the request.</summary>
    public string? Provider { get; init; }

    /// <summary>
    /// tokens saved on the request, when reported and positive; otherwise null.
    /// </summary>
    public int? TokensSaved { get; init; }

    /// <summary>
    /// What the router carried across this turn — the conversation envelope.
    /// Null when no conversation block was reported.
    /// </summary>
    public ConversationInfo? Conversation { get; init; }

    /// <summary>Builds a Decision from a decision-meta event.</summary>
    /// <param name="m">the <c>decision-meta</c> event's meta object.</param>
    /// <param name="streamRequestId">request_id from the SSE envelope, if present.</param>
    /// <param name="streamTarget">target from the SSE envelope, if present.</param>
    /// <param name="traceId">mesh trace identifier from the traceparent response header.</param>
    /// <returns>the decision.</returns>
    public static Decision FromMeta(
        JsonObject m, string? streamRequestId, string? streamTarget, string? traceId)
    {
        // A non-empty fallback_from list marks the decision as a fallback even when the fallback
        // flag is false or missing.
        var fb = m["fallback_from"] as JsonArray;
        // Meta fields take precedence over the SSE envelope values. A missing request id becomes
        // empty, and a missing target becomes "auto". An empty provider string reads as null. A
        // tokens_saved of zero or less reads as null, and a fractional value is truncated by the
        // cast.
        return new Decision
        {
            RequestId = Json.Str(m, "request_id") ?? streamRequestId ?? "",
            TraceId = traceId,
            Target = Json.Str(m, "target") ?? streamTarget ?? "auto",
            Confidence = Json.Num(m, "confidence") ?? 0,
            CostUsd = Json.Num(m, "cost_usd"),
            LatencyMs = Json.Num(m, "latency_ms"),
            Fallback = Json.Bool(m, "fallback") == true || (fb is not null && fb.Count > 0),
            Provider = Json.Str(m, "provider") is { Length: > 0 } p ? p : null,
            TokensSaved = Json.Num(m, "tokens_saved") is { } ts && ts > 0 ? (int)ts : null,
            Conversation = ConversationInfo.From(m["conversation"])
        };
    }

    /// <summary>Terse human-readable summary: target · confidence · cost · latency · fallback.</summary>
    public string Summary
    {
        get
        {
            // Target and confidence always appear, with confidence as a whole percentage; for
            // example, 0.874 shows as "87%". Math.Round rounds halves to even by default, so 0.125
            // shows as "12%".
            var parts = new List<string>
            {
                Target,
                $"{Math.Round(Confidence * 100)}%"
            };
            // Unreported cost and latency are left out entirely rather than shown as zero.
            if (CostUsd is { } c)
            {
                parts.Add(Format.Usd(c));
            }
            if (LatencyMs is { } l)
            {
                parts.Add(Format.Ms(l));
            }
            if (Fallback)
            {
                parts.Add("fallback");
            }
            // Parts keep a fixed order (target, confidence, cost, latency, fallback), so summaries
            // line up across requests.
            return string.Join(" · ", parts);
        }
    }
}
